/*
 * Furniture subclass that runs the base ready setup and does nothing on interaction.
 */
using Godot;

public partial class LargeDeco : Furniture
{
	public override void _Ready()
	{
		base._Ready();
	}

	public override void Interact(Player player)
	{
	}
}
