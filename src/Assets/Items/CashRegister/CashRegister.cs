/*
 * Runs the cash register, where the player holds an interaction to open the shop and then serves
 * customers. Holding starts a three-second timer, and letting go calls Stop, which cancels it.
 * When the timer runs out, the OpenShop event is raised and Stop resets the UI. While the shop is
 * closed, _Process copies the timer's elapsed time into the progress bar. Once the shop is open,
 * pressing hold_interaction in the serve area opens the sell screen for the current customer, and
 * finishing that checkout clears both customer fields, as the CloseShop event also does.
 */
using Godot;

public partial class CashRegister : Furniture, IHoldInteractable, IInteractable
{
	[Export] private ManagementMenu _managementMenu;
	[Export] private Node2D _servePosition;
	[Export] private Node2D _waitPosition;
	[Export] private SellScreen _sellScreen;
	[Export] private Control _shopOpeningScreen;
	[Export] private ProgressBar _shopOpeningProgressBar;
	[Export] private Area2D _playerServeArea;

	private Shop _shop;
	private Timer _checkoutTimer;
	public RandomNpc CurrentCustomer = null;
	private RandomNpc _nextCustomer;

	#region State

	public bool IsFreeFromNextCustomer => _nextCustomer == null;

	#endregion

	public override void _Ready()
	{
		// Start(3) later sets the wait time to three seconds, so the bar's maximum is 3 during an
		// opening hold.
		_checkoutTimer = new Timer { WaitTime = 3f, Autostart = false };
		_checkoutTimer.Timeout += FinishedCheckout;
		_checkoutTimer.WaitTime = 2f;
		AddChild(_checkoutTimer);

		base._Ready();

		_shopOpeningScreen.Visible = false;
		_shopOpeningProgressBar.Visible = false;

		_shop = Global.Level.Shop;
		_sellScreen.CheckoutFinished += HandleCheckoutFinished;
		Global.EventBus.CloseShop += HandleCloseShop;
	}

	private void HandleCheckoutFinished()
	{
		// This expects CurrentCustomer to be set, which the _Input guard ensures before the sell
		// screen is opened.
		CurrentCustomer.FinishedCheckout();
		CurrentCustomer = null;
		_nextCustomer = null;
	}

	public override void _Process(double delta)
	{
		// Elapsed time: with 1.2 s left of 3, progress is 1.8, and the bar shows 1.8 of 3.
		var progress = _checkoutTimer.WaitTime - _checkoutTimer.TimeLeft;

		if (!Global.Level.Shop.IsShopOpen)
		{
			_shopOpeningProgressBar.MaxValue = _checkoutTimer.WaitTime;
			// A stopped timer has TimeLeft 0, which would make progress equal the full wait time,
			// so the bar is forced back to 0.
			_shopOpeningProgressBar.Value = _checkoutTimer.TimeLeft == 0 ? 0 : progress;
		}
	}

	public override void _PhysicsProcess(double delta)
	{
	}

	public override void _Input(InputEvent @event)
	{
		// Serving needs the shop open, a customer waiting, the player in the serve area, and no
		// other UI open.
		if (@event.IsActionPressed("hold_interaction") &&
		    _shop.IsShopOpen &&
		    CurrentCustomer != null &&
		    _playerServeArea.OverlapsBody(Global.Player) &&
		    UiStateManager.CurrentState == global::UiStateManager.State.None)
		{
			_sellScreen.Open(CurrentCustomer, CurrentCustomer.BookToBuy);
		}
	}

	public bool IsPlayerInServeArea()
	{
		return _playerServeArea.OverlapsBody(Global.Player);
	}

	public override void Interact(Player player)
	{
		HideInteractability(player);
		_managementMenu.Open();
	}

	#region IHoldInteractable

	public bool CanInteract => true;

	#endregion

	#region IInteractable

	public bool CanStart()
	{
		var playerInArea = Global.Player.IsInPlayerInteractArea(this);
		// Opening by holding is only offered while the shop is closed.
		return !_shop.IsShopOpen && playerInArea && UiStateManager.CurrentState == global::UiStateManager.State.None;
	}

	public void Start()
	{
		_shopOpeningProgressBar.Visible = true;
		SoundPlayer.StartThreeSecondAction();
		Global.Player.StartWorking();
		_checkoutTimer.Start(3);
		if (!_shop.IsShopOpen)
			_shopOpeningScreen.Visible = true;
	}

	public void Stop()
	{
		_shopOpeningProgressBar.Visible = false;
		SoundPlayer.StopThreeSecondAction();
		Global.Player.StopWorking();
		_checkoutTimer.Stop();
		if (_shop.IsShopOpen)
			_shopOpeningScreen.Visible = false;
		else
			_shopOpeningScreen.Visible = _shopOpeningScreen.Visible;
	}

	private void HandleCloseShop() => CurrentCustomer = _nextCustomer = null;

	#endregion

	internal Vector2 GetServePosition() => _servePosition.GlobalPosition;
	internal Vector2 GetWaitPosition() => _waitPosition.GlobalPosition;

	internal void NextCustomer(RandomNpc randomNpc)
		=> _nextCustomer = randomNpc;

	private void FinishedCheckout()
	{
		// The check keeps OpenShop from firing again if the shop was opened some other way during
		// the hold.
		if (!_shop.IsShopOpen)
			Global.EventBus.EmitSignal(EventBus.SignalName.OpenShop);
		Stop();
	}

	internal void CustomerArrived(RandomNpc randomNpc)
	{
		CurrentCustomer = randomNpc;
		// Setting both fields keeps IsFreeFromNextCustomer false until the checkout finishes or
		// the shop closes.
		_nextCustomer = randomNpc;
	}

	public void ShowInteractability(Player player)
	{
		player.Keybindings.ShowOpenCashRegister();
		if (Global.Level.Shop.IsShopOpen)
		{
			if (!_managementMenu.IsActive && IsPlacedInLevel)
			{
				player.Keybindings.ShowHoldToServe();
				player.Keybindings.HideOpenShop();
			}
		}
		else
		{
			player.Keybindings.ShowOpenShop();
			player.Keybindings.HideHoldToServe();
			if (!_shopOpeningScreen.Visible)
			{
				// Centring the pivot makes the panel grow out from its middle, with the width
				// going 0 → 1.2 → 1 over 0.2 s.
				_shopOpeningScreen.PivotOffset = _shopOpeningScreen.Size / 2;
				_shopOpeningScreen.Scale = new Vector2(0, 1);
				_shopOpeningScreen.Visible = true;
				var tween = CreateTween();
				tween.Chain().TweenProperty(_shopOpeningScreen, "scale", new Vector2(1.2f, 1), 0.1);
				tween.Chain().TweenProperty(_shopOpeningScreen, "scale", new Vector2(1, 1), 0.1);
			}
		}
	}

	public void HideInteractability(Player player)
	{
		player.Keybindings.HideOpenCashRegister();
		player.Keybindings.HideOpenShop();
		player.Keybindings.HideHoldToServe();
		// While a hold is still running, the opening screen stays visible.
		if (_checkoutTimer.IsStopped())
			_shopOpeningScreen.Visible = false;
	}
}
