/*
 * Runs a menu where the player spends money on one-time shop upgrades, and keeps which ones are
 * bought across saves. Each button press goes to that upgrade's handler. The handler checks the
 * balance, marks the upgrade as bought and relabels its button. Only on a real purchase does it
 * also emit the unlock signal and take the money. LoadSaveData replays each saved upgrade through
 * the same handlers with isFromLoad true, so the buttons look right without charging again, and
 * Save writes the same six flags under the "UpgradesMenu" key that LoadSaveData reads.
 */
using Godot;

public partial class UpgradesMenu : BControl, ISaveAble, IUiContext
{
	[Export] private Button _leftExpansionButton;
	[Export] private Button _rightExpansionButton;
	[Export] private Button _unlockSelfCheckoutButton;
	[Export] private Button _unlockVoombaButton;
	[Export] private Button _unlockDirectionSignButton;
	[Export] private Button _unlockStorageButton;
	[Export] private Button _closeButton;
	[Export] private Label _descriptionLabel;
	
	/// <summary>
	/// These six flags are what Save stores; only the handlers and LoadSaveData set them, and
	/// nothing in this class clears them back to false.
	/// </summary>
	private bool _leftExpansionUnlocked = false;
	private bool _rightExpansionUnlocked = false;
	private bool _selfCheckoutUnlocked = false;
	private bool _voombaUnlocked = false;
	private bool _directionSignUnlocked = false;
	private bool _storageUnlocked = false;
	



	public override void _Ready()
	{
		AddToGroup("Persist");
		Visible = false;

		// ButtonDown fires on press rather than release, so a purchase happens as soon as the
		// button goes down.
		_leftExpansionButton.ButtonDown += HandleLeftExpansion;
		_rightExpansionButton.ButtonDown += HandleRightExpansion;
		_unlockSelfCheckoutButton.ButtonDown += HandleSelfCheckout;
		_unlockVoombaButton.ButtonDown += HandleVoomba;
		_unlockDirectionSignButton.ButtonDown += HandleDirectionSign;
		_unlockStorageButton.ButtonDown += HandleStorage;
		_closeButton.ButtonDown += CloseContext;

		// Descriptions follow focus rather than clicks, so moving between buttons with keyboard or
		// controller updates the label; the GrabFocus in _Input makes the left expansion text show
		// first.
		_leftExpansionButton.FocusEntered += () => HandleUpgradeDescription("Expands the shop to the left.");
		_rightExpansionButton.FocusEntered += () => HandleUpgradeDescription("Expands the shop to the right.");
		_unlockSelfCheckoutButton.FocusEntered += () => HandleUpgradeDescription("Unlocks the Self Checkout in the Build Menu. Customers will prioritise it. You can continue to check out customers when you stand behind the cash register.");
		_unlockVoombaButton.FocusEntered += () => HandleUpgradeDescription("Unlocks the Voomba Station in the Build Menu. Once placed, it deploys a Voomba to clean anywhere in the shop. Open the Voomba Station to unlock more upgrades.");
		_unlockDirectionSignButton.FocusEntered += () => HandleUpgradeDescription("Unlocks the Direction Sign in the Build Menu. Once placed, customers automatically find the books they are looking for, when they are close to a sign.");
		_unlockStorageButton.FocusEntered += () => HandleUpgradeDescription("Unlocks Storage in the Build Menu. Once placed, it can hold many books for storage.");
		// Loading runs last, after the buttons are wired, because the replayed handlers write to
		// the exported buttons' Text and Disabled.
		LoadSaveData();
	}

	private void HandleUpgradeDescription(string description)
	{
		_descriptionLabel.Text = description;
	}
	
	/// <summary>
	/// Disabled is recomputed every frame, so it overrides what the handlers set: an unbought
	/// upgrade is greyed out while the shop is open and becomes clickable again once it closes.
	/// </summary>
	public override void _Process(double delta)
	{
		_leftExpansionButton.Disabled = _leftExpansionUnlocked || Global.Level.Shop.IsShopOpen;
		_rightExpansionButton.Disabled = _rightExpansionUnlocked || Global.Level.Shop.IsShopOpen;
		_unlockSelfCheckoutButton.Disabled = _selfCheckoutUnlocked || Global.Level.Shop.IsShopOpen;
		_unlockVoombaButton.Disabled = _voombaUnlocked || Global.Level.Shop.IsShopOpen;
		_unlockDirectionSignButton.Disabled = _directionSignUnlocked || Global.Level.Shop.IsShopOpen;
		_unlockStorageButton.Disabled = _storageUnlocked || Global.Level.Shop.IsShopOpen;
	}

	public override void _Input(InputEvent @event)
	{
		// Opens only when no other menu is active; this action never closes the menu, only
		// CloseContext does.
		if (@event.IsActionPressed("open_upgrades") && UiStateManager.CurrentState == UiStateManager.State.None)
		{
			Visible = true;
			UiStateManager.OpenMenu(this, UiStateManager.State.UpgradesMenu);
			_leftExpansionButton.GrabFocus();
			// The menu still opens while the shop is open, and this notification explains why
			// every button is disabled.
			if (Global.Level.Shop.IsShopOpen)
			{
				Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "Can't upgrade whilst shop is open");
			}
		}
	}

	/// <summary>
	/// The call passes false explicitly because a bare HandleStorage() would resolve to this
	/// parameterless overload and recurse forever.
	/// </summary>
	private void HandleStorage()
	{
		HandleStorage(false);
	}
	
	private void HandleStorage(bool isFromLoad = false)
	{
		// On a load the money check is skipped, so a saved unlock is restored whatever the current
		// balance.
		if (Global.Player.HasEnoughMoneyToBuy(500) || isFromLoad)
		{
			_storageUnlocked = true;
			_unlockStorageButton.Disabled = true;
			_unlockStorageButton.Text = "Unlocked";

			// Signal and charge happen only on a real purchase, so loading never charges twice or
			// re-emits the unlock.
			if (!isFromLoad)
			{
				Global.EventBus.EmitSignal(EventBus.SignalName.UnlockStorage);
				Global.Player.ReduceMoney(500);
			}
		}
		else
		{
			// On failure no state or money changes; the balance-changed signal and failure sound
			// are the only feedback.
			Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
			SoundPlayer.Failure();
		}
	}

	private void HandleDirectionSign()
	{
		HandleDirectionSign(false);
	}
	
	private void HandleDirectionSign(bool isFromLoad = false)
	{
		if (Global.Player.HasEnoughMoneyToBuy(1000) || isFromLoad)
		{
			_directionSignUnlocked = true;
			_unlockDirectionSignButton.Disabled = true;
			_unlockDirectionSignButton.Text = "Unlocked";

			if (!isFromLoad)
			{
				Global.EventBus.EmitSignal(EventBus.SignalName.UnlockDirectionSign);
				Global.Player.ReduceMoney(1000);
			}
		}
		else
		{
			Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
			SoundPlayer.Failure();
		}
	}
	
	private void HandleVoomba()
	{
		HandleVoomba(false);
	}

	private void HandleVoomba(bool isFromLoad = false)
	{
		if (Global.Player.HasEnoughMoneyToBuy(1000) || isFromLoad)
		{
			_voombaUnlocked = true;
			_unlockVoombaButton.Disabled = true;
			_unlockVoombaButton.Text = "Unlocked";

			if (!isFromLoad)
			{
				Global.EventBus.EmitSignal(EventBus.SignalName.UnlockVoomba);
				Global.Player.ReduceMoney(1000);
			}
		}
		else
		{
			Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
			SoundPlayer.Failure();
		}
	}

	private void HandleSelfCheckout()
	{
		HandleSelfCheckout(false);
	}
	
	private void HandleSelfCheckout(bool isFromLoad = false)
	{
		if (Global.Player.HasEnoughMoneyToBuy(1000) || isFromLoad)
		{
			_selfCheckoutUnlocked = true;
			_unlockSelfCheckoutButton.Disabled = true;
			_unlockSelfCheckoutButton.Text = "Unlocked";

			if (!isFromLoad)
			{
				Global.EventBus.EmitSignal(EventBus.SignalName.UnlockSelfCheckout);
				Global.Player.ReduceMoney(1000);
			}
		}
		else
		{
			Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
			SoundPlayer.Failure();
		}
	}

	private void HandleLeftExpansion()
	{
		HandleLeftExpansion(false);
	}
	
	private void HandleLeftExpansion(bool isFromLoad = false)
	{
		// Whichever expansion is bought first costs 2000 and the second costs 4000. For example,
		// buying left at 2000 relabels the right button to £4000, and then the right one is
		// charged 4000.
		int price = _rightExpansionUnlocked ? 4000 : 2000;
		if (Global.Player.HasEnoughMoneyToBuy(price) || isFromLoad)
		{
			if (!isFromLoad)
			{
				Global.EventBus.EmitSignal(EventBus.SignalName.LeftShopExpansionUnlocked);
				Global.Player.ReduceMoney(price);
			}
			_leftExpansionButton.Disabled = true;
			_leftExpansionUnlocked = true;
			_leftExpansionButton.Text = "Upgraded";
			// Updates the other side's label to the doubled price it will now charge.
			if (!_rightExpansionUnlocked)
			{
				_rightExpansionButton.Text = "Upgrade (£4000)";
			}
		}
		else
		{
			Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
			SoundPlayer.Failure();
		}
	}

	private void HandleRightExpansion()
	{
		HandleRightExpansion(false);
	}
	
	private void HandleRightExpansion(bool isFromLoad = false)
	{
		int price = _leftExpansionUnlocked ? 4000 : 2000;
		if (Global.Player.HasEnoughMoneyToBuy(price) || isFromLoad)
		{

			if (!isFromLoad)
			{
				Global.EventBus.EmitSignal(EventBus.SignalName.RightShopExpansionUnlocked);
				Global.Player.ReduceMoney(price);
			}
			
			_rightExpansionButton.Disabled = true;
			_rightExpansionUnlocked = true;
			_rightExpansionButton.Text = "Upgraded";
			
			if (!_leftExpansionUnlocked)
			{
				_leftExpansionButton.Text = "Upgrade (£4000)";
			}
		}
		else
		{
			Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
			SoundPlayer.Failure();
		}
	}

	public void LoadSaveData()
	{
		var globalSaveData = Global.GlobalSaveData;
		// With no save data, every flag stays false and all buttons keep their scene labels.
		if (globalSaveData == null)
			return;

		//Load the Upgrades
		if (globalSaveData.ContainsKey("UpgradesMenu"))
		{
			var data = globalSaveData["UpgradesMenu"].AsGodotDictionary();
			// The first four keys are read directly, while the last two are checked with
			// ContainsKey, so a save without them loads those upgrades as locked.
			_leftExpansionUnlocked = data["_leftExpansionUnlocked"].AsBool();
			_rightExpansionUnlocked = data["_rightExpansionUnlocked"].AsBool();
			_selfCheckoutUnlocked = data["_selfCheckoutUnlocked"].AsBool();
			_voombaUnlocked = data["_voombaUnlocked"].AsBool();
			_directionSignUnlocked = data.ContainsKey("_directionSignUnlocked") && data["_directionSignUnlocked"].AsBool();
			_storageUnlocked = data.ContainsKey("_storageUnlocked") && data["_storageUnlocked"].AsBool();

			// Because all flags are set before replay, the left handler sees a saved right unlock
			// and skips relabeling it. With both saved, both buttons end as "Upgraded" and neither
			// is charged.
			if (_leftExpansionUnlocked)
				HandleLeftExpansion(true);
			if (_rightExpansionUnlocked)
				HandleRightExpansion(true);
			if (_selfCheckoutUnlocked)
				HandleSelfCheckout(true);
			if (_voombaUnlocked)
				HandleVoomba(true);
			if (_directionSignUnlocked)
				HandleDirectionSign(true);
			if (_storageUnlocked)
				HandleStorage(true);
		}
	}

    public void Save(Godot.Collections.Dictionary globalSaveData)
    {
        // The whole entry is replaced on each save, and its key names must match the ones
        // LoadSaveData reads.
        globalSaveData["UpgradesMenu"] = new Godot.Collections.Dictionary
		{
			{"_leftExpansionUnlocked", _leftExpansionUnlocked},
			{"_rightExpansionUnlocked", _rightExpansionUnlocked},
			{"_selfCheckoutUnlocked", _selfCheckoutUnlocked},
			{"_voombaUnlocked", _voombaUnlocked},
			{"_directionSignUnlocked", _directionSignUnlocked},
			{"_storageUnlocked", _storageUnlocked}
		};
    }

	/// <summary>
	/// Hides the panel and reports the closure to UiStateManager; this is the only method here that
	/// closes the menu, reached from the close button or any caller of it.
	/// </summary>
	public void CloseContext()
	{
		Visible = false;
		UiStateManager.ClosedMenu();
	}
}
