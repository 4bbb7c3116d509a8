/*
 * Hides each RandomNpc while its body is inside this area and shows it again when it leaves.
 */
using Godot;

public partial class HideArea : Area2D
{
	public override void _Ready()
	{
		BodyEntered += HandleBodyEntered;
		BodyExited += HandleBodyExited;
	}

	private void HandleBodyExited(Node2D body)
	{
		if (body is RandomNpc npc)
		{
			npc.Show();
		}
	}

	private void HandleBodyEntered(Node2D body)
	{
		if (body is RandomNpc npc)
		{
			npc.Hide();
		}
	}
}
