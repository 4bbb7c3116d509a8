/*
 * A management panel that opens only when no other UI state is active. It registers itself with
 * UiStateManager and opens the order menu. Closing hides it at once and reports the close one
 * frame later.
 */
using Godot;

public partial class ManagementMenu : BControl, IUiContext
{
	#region Branched

	[Export]
	private Button _closeButton;

	[Export]
	private OrderBookMenu _orderBookMenu;

	[Export]
	private Button _placeOrderButton;

	public bool IsActive;

	public override void _Ready()
	{
		Visible = false;

		_closeButton.ButtonUp += CloseContext;
		_placeOrderButton.ButtonDown += CloseContext;
	}

	public override void _Process(double delta)
    {
		if (Input.IsActionPressed("gamepad_cancel_action") && UiStateManager.CurrentState == UiStateManager.State.ManagementMenu)
		{
			CloseContext();
		}
    }

	public void Open()
	{
		if (IsActive || UiStateManager.CurrentState != UiStateManager.State.None)
		{
			return;
		}
		UiStateManager.OpenMenu(this, UiStateManager.State.ManagementMenu, true);

        IsActive = true;
		Visible = true;

        _orderBookMenu.Open();
    }

	public async void CloseContext()
	{
		Visible = false;
		IsActive = false;

		// ClosedMenu is deferred to the next process frame, so UiStateManager hears of the close
		// only after the current frame ends.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        UiStateManager.ClosedMenu();
    }
	#endregion
}
