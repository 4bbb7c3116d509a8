/*
 * A rubbish item the player cleans with a held interaction. Start opens the cleaning screen,
 * starts the action sound, marks the player as working and runs a three-second timer, while
 * _Process shows the elapsed time on the progress bar. When the timer fires, FinishedCleaning
 * stops all of this, plays a success sound and frees the node. Stop undoes Start if the hold ends
 * early.
 */
using Godot;


public partial class Rubbish : BArea, IHoldInteractable, IUiContext {
	[Export]
	private ProgressBar _progressBar;
	[Export]
	private Control _cleaningScreen;
	public bool CanInteract => true;
	private Timer _cleaningTimer;
	public override void _Ready()
	{
		_cleaningTimer = new Timer {
			WaitTime = 3,
			Autostart = false
		};
		_cleaningTimer.Timeout += FinishedCleaning;
		_cleaningTimer.WaitTime = 3;
		AddChild(_cleaningTimer);
		base._Ready();
		this._cleaningScreen.Visible = false;
	}


	public override void _Process(double delta)
	{
		// Elapsed time; for example, 1 second left of 3 gives 2.
		double cleaningTime = _cleaningTimer.WaitTime - _cleaningTimer.TimeLeft;
		if (Global.Level.Shop.IsShopOpen)
		{
			this._progressBar.MaxValue = _cleaningTimer.WaitTime;
			this._progressBar.Value = cleaningTime;
		}
		else
		{
			this._progressBar.MaxValue = _cleaningTimer.WaitTime;
			// A stopped timer has TimeLeft 0, so elapsed would read as a full bar; this shows it
			// empty instead.
			this._progressBar.Value = _cleaningTimer.TimeLeft == 0 ? 0 : cleaningTime;
		}
			
	}
	public bool CanStart()
	{
		return true;
	}
	public void Start()
	{
		UiStateManager.OpenMenu(this, UiStateManager.State.CleaningScreen, false);
		SoundPlayer.StartThreeSecondAction();
		Global.Player.StartWorking();
		_cleaningTimer.Start(3);
		this._cleaningScreen.Visible = true;
	}
	public void Stop()
	{
		// Stop can be reached after the node is freed, so it returns early then.
		if (!IsInstanceValid(this))
		{
			return;
		}
		Global.Player.StopWorking();
		SoundPlayer.StopThreeSecondAction();
		UiStateManager.ClosedMenu();
		this._cleaningScreen.Visible = false;
		_cleaningTimer.Stop();
	}
	public void FinishedCleaning()
	{
		FinishedCleaning(true);
	}

	public void FinishedCleaning(bool isPlayer = true)
	{
		if(isPlayer)
		{
			Stop();
			SoundPlayer.Success();
		}
		else
		{
			// When not called for the player, Stop runs only if cleaning is still in progress, but
			// the node is freed either way.
			if(_cleaningTimer.TimeLeft != 0)
			{
				Stop();
			}
		}
		QueueFree();
	}

	public void Interact(Player player)
	{
	}
	public void HandleClick()
	{
	}

	public void ShowInteractability(Player player)
	{
		player.Keybindings.ShowCleanRubbish();
	}
	public void HideInteractability(Player player)
	{
		player.Keybindings.HideCleanRubbish();
	}
	public void CloseContext()
	{
	}
	public Godot.Collections.Dictionary GetSaveData()
	{
		Godot.Collections.Dictionary data = new Godot.Collections.Dictionary();
		data.Add("x", GlobalPosition.X);
		data.Add("y", GlobalPosition.Y);
		return data;
	}
}
