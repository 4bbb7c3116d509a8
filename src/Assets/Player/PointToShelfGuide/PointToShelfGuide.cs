/*
 * Godot Control whose ready and per-frame hooks currently do nothing.
 */
using Godot;

public partial class PointToShelfGuide : Control
{
    public override void _Ready()
    {
    }

    public override void _Process(double delta)
    {
    }
}
