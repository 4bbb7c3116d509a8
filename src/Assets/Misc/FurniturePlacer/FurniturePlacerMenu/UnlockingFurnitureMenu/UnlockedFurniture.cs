/*
 * Displays one unlocked item as an entry showing the item's display name and icon texture.
 */
using Godot;
using Godot.Collections;

public partial class UnlockedFurniture : VBoxContainer
{
	[Export] private Label _furnitureName;
	[Export] private TextureRect _textureRect;

	public void Instantiate(ItemResource itemResource)
	{	
		_furnitureName.Text = itemResource.DisplayName;
		_textureRect.Texture = itemResource.IconTexture;
	}
}
