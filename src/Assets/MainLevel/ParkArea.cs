/*
 * Starts the park ambience when a Player enters this area and stops it when one leaves. Other
 * bodies are ignored.
 */
using Godot;


public partial class ParkArea : BArea
{
	public override void _Ready()
	{
		BodyEntered += HandleBodyEntered;
		BodyExited += HandleBodyExited;
	}

	private void HandleBodyExited(Node2D body)
	{
		if (body is Player)
		{
			SoundPlayer.StopParkAmbience();
		}
	}

	private void HandleBodyEntered(Node2D body)
	{
		if (body is Player)
		{
			SoundPlayer.StartParkAmbience();
		}
	}
}
