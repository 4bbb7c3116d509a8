/*
 * Maps the game's resource paths to scenes and item resources built in code, so that loading a
 * path yields a generated object. Register first attaches a scene factory to each fixed path. It
 * then registers two paths for every furniture entry in Items: a .tscn path that builds the
 * entry's type, and a .tres path holding an ItemResource that loads that .tscn. Next it binds
 * named scene and item fields to those paths through SceneBuilder, and it calls
 * SceneLayouts.Register last. Items is the one table read by both the registration loop and
 * ItemPath.
 */
using System;
using System.Linq;
using Godot;

namespace ProjectPinocchio.Host;

/// <summary>
/// The scenes and resources that the game's .tscn and .tres files would hold, registered under their res://
/// paths. Art is blank placeholder textures. A plain layout: a street (x -600..600, y 0..300) with the park at
/// its west end and the shop's door at (0, 30); the shop's room (x 1000..1320, y 0..200) with its door at the
/// bottom.
/// </summary>
public static class Scenes
{
    /// <summary>
    /// Each constant is both the key registered in Register and the value later passed to
    /// SceneField, so the two always refer to the same string.
    /// </summary>
    public const string MainMenu = "res://Assets/MainMenu/MainMenu.tscn";
    public const string MainLevel = "res://Assets/MainLevel/MainLevel.tscn";
    public const string Player = "res://Project-Pinocchio/Assets/Character/CharacterPlayer/Player.tscn";
    public const string Stefan = "res://Assets/Characters/Stefan/Stefan.tscn";
    public const string Postman = "res://Assets/Characters/Postman/Postman.tscn";
    public const string RandomNpc = "res://Assets/Characters/RandomNpc/RandomNpc.tscn";
    public const string ScriptedNpc = "res://Assets/Characters/ScriptedNpc/ScriptedNpc.tscn";
    public const string Voomba = "res://Assets/Characters/Voomba/Voomba.tscn";
    public const string BookStack = "res://BookStack.tscn";
    public const string Rubbish = "res://Assets/MainLevel/ShopIndoor/RubbishManager/Rubbish/Rubbish.tscn";
    public const string InspirationLetter = "res://Assets/Inspiration/InspirationLetter/InspirationLetter.tscn";
    public const string Coin = "res://Assets/Misc/SaleCoin/Coin.tscn";
    public const string DustParticles = "res://Assets/Misc/DustParticles/DustParticles.tscn";
    public const string CornerBridge = "res://Assets/Items/InvisibleNavigationCornerBridge/InvisibleNavigationCornerBridge.tscn";
    public const string BookMenuItem = "res://Assets/Items/CashRegister/ManagementMenu/BookMenuItem.tscn";
    public const string ShelfBookSlot = "res://Assets/Items/Shelves/ShelfMenu/ShelfBookSlot.tscn";
    public const string ChapterEntry = "res://Assets/Items/Workstation/ChapterEntry.tscn";
    public const string EndOfDayReportEntry = "res://Assets/MainLevel/ShopIndoor/EndOfDayReportEntry.tscn";
    public const string FurnitureMenuItem = "res://Project_Pinocchio/Assets/Misc/FurniturePlacer/FurniturePlacerMenu/FurnitureMenuItem.tscn";
    public const string UnlockedFurniture = "res://Assets/Misc/FurniturePlacer/FurniturePlacerMenu/UnlockingFurnitureMenu/UnlockedFurniture.tscn";
    public const string ChatKey = "res://Assets/Player/CustomerChat/ChatKey.tscn";

    /// <summary>The furniture items: (path, scene type, name, cost, indoor, outdoor, genre, unlocked at %).</summary>
    public static readonly (string path, Type type, string name, int cost, bool indoor, bool outdoor, Book.Genre genre, int unlockAt)[] Items =
    {
        ("res://Assets/Items/CashRegister/CashRegister.tres", typeof(CashRegister), "Cash Register", 100, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/Shelves/Shelf.tres", typeof(Shelf), "Shelf", 50, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/Shelves/FantasyShelf.tres", typeof(Shelf), "Fantasy Shelf", 80, true, false, Book.Genre.Fantasy, 25),
        ("res://Assets/Items/Seating/Chair.tres", typeof(Seat), "Chair", 30, true, true, Book.Genre.None, 0),
        ("res://Assets/Items/Tables/Table.tres", typeof(Table), "Table", 30, true, true, Book.Genre.None, 0),
        ("res://Assets/Items/Plants/Plant.tres", typeof(Plant), "Plant", 20, true, true, Book.Genre.None, 0),
        ("res://Assets/Items/SmallDeco/Vase.tres", typeof(SmallDeco), "Vase", 10, true, true, Book.Genre.None, 0),
        ("res://Assets/Items/WallDeco/Painting.tres", typeof(WallDeco), "Painting", 10, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/Rugs/Rug.tres", typeof(Rug), "Rug", 20, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/LargeDeco/LargeMirror/LargeMirror.tres", typeof(LargeMirror), "Large Mirror", 60, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/Wall/WallSegment.tres", typeof(WallSegment), "Wall", 15, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/Workstation/Workstation.tres", typeof(Workstation), "Workstation", 100, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/SelfCheckout/SelfCheckout.tres", typeof(SelfCheckout), "Self Checkout", 200, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/VoombaStation/VoombaStation.tres", typeof(VoombaStation), "Voomba Station", 300, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/DirectionSign/DirectionSign.tres", typeof(DirectionSign), "Direction Sign", 50, true, false, Book.Genre.None, 0),
        ("res://Assets/Items/Storage/Storage.tres", typeof(Storage), "Storage", 100, true, false, Book.Genre.None, 0),
        ("res://Assets/MainLevel/StreetItems/Duck.tres", typeof(Duck), "Duck", 0, false, true, Book.Genre.None, 0),
    };

    public static string ItemPath(string name) => Items.First(i => i.name == name).path;

    /// <summary>
    /// Registers a factory lambda rather than a built scene, so SceneBuilder.Scene&lt;T&gt;() runs
    /// only when that lambda is invoked.
    /// </summary>
    private static void Scene<T>(string path) where T : Node => ResourceLoader.Register(path, () => SceneBuilder.Scene<T>());

    public static void Register()
    {
        Scene<MainMenu>(MainMenu);
        Scene<MainLevel>(MainLevel);
        Scene<Player>(Player);
        Scene<Stefan>(Stefan);
        Scene<Postman>(Postman);
        Scene<RandomNpc>(RandomNpc);
        Scene<ScriptedNpc>(ScriptedNpc);
        Scene<Voomba>(Voomba);
        Scene<BookStack>(BookStack);
        Scene<Rubbish>(Rubbish);
        Scene<InspirationLetter>(InspirationLetter);
        // Coin, CornerBridge and ChatKey have no dedicated classes here and are registered as the
        // plain engine types AnimatedSprite2D, Node2D and Label.
        Scene<AnimatedSprite2D>(Coin);
        Scene<DustParticles>(DustParticles);
        Scene<Node2D>(CornerBridge);
        Scene<BookMenuItem>(BookMenuItem);
        Scene<ShelfBookSlot>(ShelfBookSlot);
        Scene<ChapterEntry>(ChapterEntry);
        Scene<EndOfDayReportEntry>(EndOfDayReportEntry);
        Scene<FurnitureMenuItem>(FurnitureMenuItem);
        Scene<UnlockedFurniture>(UnlockedFurniture);
        Scene<Label>(ChatKey);

        // Each entry yields two registrations. Shelf and Fantasy Shelf share the Shelf type but
        // get separate paths, and Fantasy Shelf is the only entry with a genre and a nonzero
        // unlock percentage (25).
        foreach (var item in Items)
        {
            // Derives the scene path from the resource path, for example ".../Shelves/Shelf.tres"
            // becomes ".../Shelves/Shelf.tscn".
            var scenePath = item.path.Replace(".tres", ".tscn");
            // The foreach variable is fresh on each iteration, so each lambda builds its own
            // entry's type rather than the last one.
            ResourceLoader.Register(scenePath, () => new PackedScene(() => SceneBuilder.Build(item.type)));
            // The factory loads the .tscn path registered on the line above, so that registration
            // must come first. Cost and BaseSellPrice both take the entry's cost, Description
            // repeats the name, and the icon is a blank 16x16 texture.
            ResourceLoader.Register(item.path, () => new ItemResource
            {
                ItemScene = ResourceLoader.Load<PackedScene>(scenePath),
                DisplayName = item.name,
                Description = item.name,
                IconTexture = new Texture2D(16, 16),
                Cost = item.cost,
                BaseSellPrice = item.cost,
                CanPlaceIndoor = item.indoor,
                CanPlaceOutdoor = item.outdoor,
                Genre = item.genre,
                GenrePercentageUnlockedAt = item.unlockAt,
                IsFunctional = true
            });
        }

        // Ties each field name to a path registered above. The four chat-key fields on the
        // following lines all share the single ChatKey Label scene.
        SceneBuilder.SceneField("_mainLevel", MainLevel);
        SceneBuilder.SceneField("_bookStackScene", BookStack);
        SceneBuilder.SceneField("_randomNpcScene", RandomNpc);
        SceneBuilder.SceneField("_rubbishScene", Rubbish);
        SceneBuilder.SceneField("_inspirationLetterScene", InspirationLetter);
        SceneBuilder.SceneField("_coinScene", Coin);
        SceneBuilder.SceneField("_bookMenuItemScene", BookMenuItem);
        SceneBuilder.SceneField("_shelfBookItemScene", ShelfBookSlot);
        SceneBuilder.SceneField("_chapterEntryScene", ChapterEntry);
        SceneBuilder.SceneField("_endOfDayReportEntryScene", EndOfDayReportEntry);
        SceneBuilder.SceneField("_furnitureMenuItemScene", FurnitureMenuItem);
        SceneBuilder.SceneField("_unlockedFurnitureItemScene", UnlockedFurniture);
        SceneBuilder.SceneField("_voomba", Voomba);
        foreach (var key in new[] { "_oneKeyScene", "_twoKeyScene", "_threeKeyScene", "_fourKeyScene" }) SceneBuilder.SceneField(key, ChatKey);
        // These names must match Items exactly, otherwise ItemPath throws while Register is still
        // running.
        SceneBuilder.ItemField("_workstationItem", ItemPath("Workstation"));
        SceneBuilder.ItemField("_selfCheckoutItem", ItemPath("Self Checkout"));
        SceneBuilder.ItemField("_voombaStationItem", ItemPath("Voomba Station"));
        SceneBuilder.ItemField("_directionSignItem", ItemPath("Direction Sign"));
        SceneBuilder.ItemField("_storageItem", ItemPath("Storage"));

        // Runs only after every scene and item path above has been registered.
        SceneLayouts.Register();
    }
}
