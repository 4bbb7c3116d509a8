/*
 * Shows this node only while the current level's Stefan has no next tutorial, rechecked every
 * frame.
 */
using Godot;

[Godot.ScriptPathAttribute("res://Assets/Misc/PointerIndicator/PointerIndicator.cs")]
public partial class PointerIndicator : BNode{
	public override void _Process(double delta)
	{
		Visible = Global.Level.Stefan.NextTutorial == Stefan.Tutorial.None;
	}
}
