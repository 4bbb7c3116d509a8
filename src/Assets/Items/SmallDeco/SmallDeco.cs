/*
 * Decoration furniture that keeps the base setup and ignores interaction.
 */
using Godot;

public partial class SmallDeco : Furniture
{
    public override void _Ready()
    {
        base._Ready();
    }

    public override void Interact(Player player)
    {
    }
}
