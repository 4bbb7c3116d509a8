/*
 * Lets the player buy two one-time voomba upgrades for 500 each, or reset the voomba, and reports
 * these to listeners through signals. Button presses go to the handlers. A paid purchase emits its
 * signal, takes the money and locks the button as "Upgraded". Load replays saved unlocks through
 * the same handlers with isFromLoad set, which locks the buttons without charging or emitting.
 * Open registers with UiStateManager only while no other UI state is active.
 */
using Godot;

public partial class VoombaStationMenu : BControl, IUiContext
{
	[Signal]
	public delegate void UpgradedMovementSpeedEventHandler();
	[Signal]
	public delegate void UpgradedCleanUpSpeedEventHandler();
	[Signal]
	public delegate void ResetVoombaEventHandler();

	[Export]
	private Button _upgradeMovementSpeedButton = null;
	[Export]
	private Button _upgradeCleanUpSpeedButton = null;
	[Export]
    private Button _closeButton = null;
	[Export]
    private Button _resetButton = null;

	public override void _Ready()
    {
    	_upgradeMovementSpeedButton.ButtonDown += HandleUpgradeMovementSpeed;
        _upgradeCleanUpSpeedButton.ButtonDown += HandleUpgradeCleanUpSpeed;
        _closeButton.ButtonDown += CloseContext;
		_resetButton.ButtonDown += HandleReset;
	    Visible = false;
	}

	private void HandleReset()
	{
		EmitSignal(SignalName.ResetVoomba);
	}

    private void HandleUpgradeCleanUpSpeed()
    {
    	// Matches the argument-less ButtonDown event, so a real press is always treated as a paid
    	// purchase.
    	HandleUpgradeCleanUpSpeed(false);
    }

	private void HandleUpgradeCleanUpSpeed(bool isFromLoad = false)
	{
		int upgradeCost = 500;
		// isFromLoad skips the money check, so saved upgrades are restored even when the balance
		// is below 500.
		if (Global.Player.HasEnoughMoneyToBuy(upgradeCost) || isFromLoad)
		{
			if (!isFromLoad)
			{
				EmitSignal(SignalName.UpgradedCleanUpSpeed);
				Global.Player.ReduceMoney(upgradeCost);
			}
			_upgradeCleanUpSpeedButton.Disabled = true;
			_upgradeCleanUpSpeedButton.Text = "Upgraded";
		}
		else
		{
			// Without enough money, the balance-changed event fires with both flags false, and a
			// failure sound plays.
			Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
			SoundPlayer.Failure();
		}
	}

	private void HandleUpgradeMovementSpeed()
    {
        HandleUpgradeMovementSpeed(false);
    }

    private void HandleUpgradeMovementSpeed(bool isFromLoad = false)
	{
		int upgradeCost = 500;
		if (Global.Player.HasEnoughMoneyToBuy(upgradeCost) || isFromLoad)
		{
			if (!isFromLoad)
			{
				EmitSignal(SignalName.UpgradedMovementSpeed);
				Global.Player.ReduceMoney(upgradeCost);
			}
			_upgradeMovementSpeedButton.Disabled = true;
			_upgradeMovementSpeedButton.Text = "Upgraded";
		}
		else
		{
			Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
			SoundPlayer.Failure();
		}
	}

	internal void Open()
	{
		if (UiStateManager.CurrentState != UiStateManager.State.None)
		{
			return;
		}
		UiStateManager.OpenMenu(this, UiStateManager.State.VoombaMenu, true);
		Visible = true;
		_upgradeMovementSpeedButton.GrabFocus();
	}

	public async void CloseContext()
	{
		Visible = false;
		// UiStateManager is released one frame after the menu is hidden.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		UiStateManager.ClosedMenu();
	}

	internal void Load(bool upgradedCleanUpUnlocked, bool upgradedMovementUnlocked)
	{
		if (upgradedMovementUnlocked)
		{
			HandleUpgradeMovementSpeed(true);
		}
		if (upgradedCleanUpUnlocked)
		{
			HandleUpgradeCleanUpSpeed(true);
		}
	}
}
