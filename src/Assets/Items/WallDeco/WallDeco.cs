public partial class WallDeco : Furniture
{
	/// <summary>
	/// Wall decorations ignore interaction, so calling this has no effect.
	/// </summary>
	public override void Interact(Player player)
	{
		// Do nothing
	}
}
