/*
 * A piece of furniture that opens the workstation menu on interaction. It shows the player's
 * open-workstation key hint only while the workstation sits above the player.
 */
using Godot;

public partial class Workstation : Furniture, IInteractable
{
    [Export]
    private WorkstationMenu _workstationMenu;

    /// <summary>
    /// Godot's y axis grows downward, so a smaller Y means the workstation is above the player.
    /// </summary>
    public bool CanInteract => GlobalPosition.Y < Global.Player.GlobalPosition.Y;

    public override void _Ready()
    {
        base._Ready();
    }

    public override void Interact(Player player)
    {
        _workstationMenu.Open();
    }

    public void ShowInteractability(Player player)
    {
        if (!CanInteract)
        {
            return;
        }
        player.Keybindings.ShowOpenWorkstation();
    }

    public void HideInteractability(Player player)
    {
        // The hint is hidden without checking CanInteract, so a hint shown earlier is always
        // cleared.
        player.Keybindings.HideOpenWorkstation();
    }
}
