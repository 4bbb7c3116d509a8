/*
 * Button that shows an item's name, cost and icon, and remembers that item.
 */
using Godot;

public partial class FurnitureMenuItem : Button
{
	public ItemResource Item { get; private set; }
	
	internal void Instantiate(ItemResource item)
	{
		Text = $"{item.DisplayName}\n£{item.Cost}";
		Icon = item.IconTexture;
		Item = item;
	}
}
