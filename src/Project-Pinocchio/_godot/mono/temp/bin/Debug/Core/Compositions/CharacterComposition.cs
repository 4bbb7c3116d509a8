/*
 * Plays a character's step and pick-up sounds, picking the step sound by whether the parent body
 * is inside the level's park area.
 */
using Godot;
using Godot.Collections;
using ExportAttribute = Godot.ExportAttribute;
using SignalAttribute = Godot.SignalAttribute;
using ToolAttribute = Godot.ToolAttribute;

[ScriptPath("res://Core/Compositions/CharacterComposition.cs")]
public partial class CharacterComposition : BNode {
	[Export]
	private AudioStreamPlayer2D _stepAudio;
	[Export]
	private AudioStreamPlayer2D _parkStepAudio;
	[Export]
	private AudioStreamPlayer2D _pickUpAudio;
	public void PlayStepSound()
	{
		// The overlap test uses the parent node, not this composition.
		if (Global.Level.ParkArea.OverlapsBody(GetParent()))
		{
			 _parkStepAudio.Play();
		} else {
			_stepAudio.Play();
		}
		
	}

	public void PlayPickUpSound()
	{
		 _pickUpAudio.Play();
	}
}
