/*
 * Controls panel that starts hidden, opens with focus on its return button, and on that button's
 * press hides itself and emits OnClosed.
 */
using Godot;

public partial class ControlsMenu : PanelContainer
{
    [Signal]
    public delegate void OnClosedEventHandler();

    [Export] private Button _returnButton;
    

    public override void _Ready()
    {
        _returnButton.ButtonDown += CloseContext;

        Visible = false;
    }

    public void CloseContext()
    {
        Visible = false;

        EmitSignal(SignalName.OnClosed);
    }

    public void OpenMenu()
    {
        Visible = true;
        _returnButton.GrabFocus();
    }
}
