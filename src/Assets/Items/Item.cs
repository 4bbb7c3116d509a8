/*
 * Declares an item node type, implementing IItem, with an Initiate method.
 */
using Godot;

public partial class Item : BNode, IItem
{

	public void Initiate(ItemResource itemResource, Texture2D iconTexture)
	{

	}
}
