/*
 * Restores and saves the main level's placed furniture and book stacks. On ready it joins the
 * "Persist" group and loads. Without an existing save, only the shop's initial books are loaded.
 * Otherwise, the book loader and shop load first, and then each furniture piece and book stack is
 * rebuilt from the "level" entry of the global save data. Save writes the same "Furnitures" and
 * "BookStacks" arrays that LoadSaveData reads back.
 */
using Godot;

public partial class MainLevel : BNode, ISaveAble
{
	[Export] private NavigationRegion2D _navRegion;
	[Export] public Area2D OutdoorArea;
	[Export] public Area2D ParkArea;
	[Export] public Shop Shop;
	[Export] public Stefan Stefan;
	[Export] public NpcSpawner NpcSpawner;
	[Export] public TimeManager TimeManager;

	public NavigationRegion2D NavRegion => _navRegion;

	public override void _Ready()
	{
		AddToGroup("Persist");
		LoadSaveData();
	}

	internal void AddFurniture(Furniture furniture)
	{
		AddChild(furniture);
	}

	internal void AddBookStack(BookStack stack)
	{
		AddChild(stack);
	}

	public void Save(Godot.Collections.Dictionary globalSaveData)
	{
		var furnitureSaveData = new Godot.Collections.Array<Godot.Collections.Dictionary>();
		var bookStacksSaveData = new Godot.Collections.Array<Godot.Collections.Dictionary>();
		// Only direct children are examined, so furniture or stacks nested under another node are
		// not saved.
		foreach (var child in GetChildren())
		{
			if (child is Furniture furniture)
			{
				var furnitureData = furniture.GetSaveData();
				furnitureSaveData.Add(furnitureData);
			}

			if (child is BookStack bookStack)
			{
				var stackSaveData = bookStack.GetSaveData();
				bookStacksSaveData.Add(stackSaveData);
			}
		}

		// Replaces any earlier "level" entry in the shared dictionary.
		globalSaveData["level"] = new Godot.Collections.Dictionary
		{
			{ "Furnitures", furnitureSaveData },
			{ "BookStacks", bookStacksSaveData }
		};
	}

	public void LoadSaveData()
	{
		if (Global.IsExistingSave == false)
		{
			Shop.LoadInitialBooks();
			return;
		}

		Global.BookLoader.LoadSaveData();
		Shop.LoadSaveData();
		if (Global.GlobalSaveData.TryGetValue("level", out var levelData))
		{
			var levelDict = levelData.AsGodotDictionary();
			if (levelDict.TryGetValue("Furnitures", out var furneturesData))
			{
				foreach (var furnitureData in furneturesData.AsGodotArray<Godot.Collections.Dictionary>())
				{
					// "Filename" is a resource path to an ItemResource, which builds the furniture
					// node.
					var furniture = ResourceLoader.Load<ItemResource>(furnitureData["Filename"].AsString())
						.CreateFurniture();
					// Added to the tree before GlobalPosition is set, so the position resolves
					// against this node's transform.
					AddFurniture(furniture);
					furniture.GlobalPosition = new Vector2((float)furnitureData["x"], (float)furnitureData["y"]);
					// The true flag is passed to listeners. NavigationRegion counts each emission
					// as one pending navigation bake.
					Global.EventBus.EmitSignal(EventBus.SignalName.FurniturePlaced, furniture, true);
					furniture.Load(furnitureData);
				}
			}

			if (levelDict.TryGetValue("BookStacks", out var stackData))
			{
				foreach (var bookstack in stackData.AsGodotArray<Godot.Collections.Dictionary>())
				{
					var stack = ResourceLoader.Load<PackedScene>(bookstack["Filename"].AsString())
						.Instantiate<BookStack>();
					AddBookStack(stack);
					stack.GlobalPosition = new Vector2(bookstack["x"].As<float>(), bookstack["y"].As<float>());
					// Stack contents are stored as an array of strings handed to BookStack.Load.
					var books = bookstack["books"].AsGodotArray<string>();
					stack.Load(books);
				}
			}
		}
	}
}
