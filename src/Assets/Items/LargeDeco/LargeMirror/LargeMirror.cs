/*
 * Mirror furniture that opens the character creator on interaction and shows its keybinding hint
 * only while the player stands below it.
 */
using Godot;

public partial class LargeMirror : LargeDeco, IInteractable
{

	/// <summary>
	/// Godot's Y axis grows downward, so this is true when the player is lower on screen than the
	/// mirror.
	/// </summary>
	public bool CanInteract => GlobalPosition.Y < Global.Player.GlobalPosition.Y;

    public override void Interact(Player player)
	{
		// Any active UI state blocks opening, so the creator does not stack over another open UI.
		if (UiStateManager.CurrentState != UiStateManager.State.None)
		{
			return;
		}
	
		Global.Player.CharacterCreator.Open(true);
	}


	public void HideInteractability(Player player)
	{
		player.Keybindings.HideOpenCharacterCreator();
	}

	public void ShowInteractability(Player player)
	{
		if (!CanInteract)
		{
			return;
		}

		player.Keybindings.ShowOpenCharacterCreator();
	}
}
