/*
 * Plant furniture whose interaction does nothing; behaviour comes from Furniture.
 */
using Godot;

public partial class Plant : Furniture
{

	public override void Interact(Player player)
	{
	}

}
