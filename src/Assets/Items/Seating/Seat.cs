/*
 * Seat furniture that records which random NPC occupies it, using its sitting area's body-entered
 * and body-exited signals. Bodies that are not RandomNpc are ignored. Collision toggling acts on
 * the child named CollisionPolygon2D.
 */
using Godot;

public partial class Seat : Furniture
{

	[Export] public Node2D SittingPosition;
	[Export] private Area2D _sittingArea;

	public RandomNpc CurrentNpc { get; private set; }

	public override void _Ready()
	{
		_sittingArea.BodyEntered += HandleBodyEntered;
		_sittingArea.BodyExited += HandleBodyExited;
		base._Ready();
	}

	private void HandleBodyExited(Node2D body)
	{
		if (body is not RandomNpc randomNpc)
		{
			return;
		}
		// Only the recorded occupant's exit frees the seat; other NPCs leaving do not.
		if (CurrentNpc is not null && CurrentNpc == randomNpc)
		{
			CurrentNpc = null;
		}
	}

	private void HandleBodyEntered(Node2D body)
	{
		if (body is not RandomNpc randomNpc)
		{
			return;
		}
		// The first NPC to enter claims the seat; later arrivals stay unrecorded while it is
		// occupied.
		if (CurrentNpc is null)
		{
			CurrentNpc = randomNpc;
		}
	}

	public override void Interact(Player player)
	{
	}

	protected override void EnableCollision()
	{
		GetNode<CollisionPolygon2D>("CollisionPolygon2D").Disabled = false;
	}

	protected override void DisableCollision()
	{
		GetNode<CollisionPolygon2D>("CollisionPolygon2D").Disabled = true;
	}

}
