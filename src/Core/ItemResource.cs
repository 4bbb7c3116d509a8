/*
 * Editor-configured data asset for a purchasable item: its scene, display text, icon, prices,
 * placement flags and genre settings. Both factory methods instantiate ItemScene and hand this
 * resource and its icon to Initiate, so the scene's root node must match the requested type.
 */
using Godot;

[GlobalClass]
public partial class ItemResource : Resource
{
	[Export] public PackedScene ItemScene;
	[Export] public string DisplayName;
	[Export] public string Description;
	[Export] public Texture2D IconTexture;
	[Export] public int Cost;
	[Export] public int BaseSellPrice;
	[Export] public int Units = 1;
	[Export] public int ItemLevel = 1;

	[Export] public bool CanPlaceOutdoor;
	[Export] public bool CanPlaceIndoor;
	[Export] public Book.Genre Genre;
	[Export] public int GenrePercentageUnlockedAt;
	[Export] public bool IsFunctional;

	// Optional helper to create an instance
	public Item CreateItem()
    {
		Item item = ItemScene.Instantiate<Item>();
		item.Initiate(this, IconTexture);
		return item;
    }

	/// <summary>
	/// Same as CreateItem but typed for Furniture, so ItemScene's root must be a Furniture node.
	/// </summary>
	public Furniture CreateFurniture()
    {
		Furniture item = ItemScene.Instantiate<Furniture>();
		item.Initiate(this, IconTexture);
		return item;
    }
}
