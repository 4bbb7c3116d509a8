/*
 * A yes/no panel: Open shows it with "no" focused, and either button hides it and emits ChoiceMade
 * with the answer.
 */
using Godot;

public partial class Verification : PanelContainer
{
    [Signal]
    public delegate void ChoiceMadeEventHandler(bool isConfirmed);

    [Export] private Button _yesButton;
    [Export] private Button _noButton;

    public override void _Ready()
    {
        Visible = false;
        _yesButton.ButtonDown += () => MakeChoice(true);
        _noButton.ButtonDown += () => MakeChoice(false);
    }

    /// <summary>
    /// Shows the yes/no question with "no" focused.
    /// </summary>
    public void Open()
    {
        Visible = true;
        _noButton.GrabFocus();
    }

    private void MakeChoice(bool isConfirmed)
    {
        Visible = false;
        EmitSignal(SignalName.ChoiceMade, isConfirmed);
    }
}
