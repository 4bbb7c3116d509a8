/*
 * Empty Node2D script whose ready and per-frame hooks do nothing.
 */
using Godot;

public partial class Dust : Node2D
{
    public override void _Ready()
    {
    }

    public override void _Process(double delta)
    {
    }
}
