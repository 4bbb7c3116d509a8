/*
 * Fills in the shop and main-level scenes after their exported nodes exist; SceneLayouts registers
 * both builders as Configure callbacks. ShopLayout gives the shop's room its navigation polygon,
 * walls and entrances, at x 1000..1320 in level space. LevelLayout lays out the street and its
 * spawn points, then adds the player, the interface layer, the furniture placer, the postman, the
 * two linked doors and other characters and items. Private exports are reached by name through
 * Field and Set, so renaming one of those fields makes Field throw MissingMemberException.
 */
using System.Linq;
using Godot;
using static ProjectPinocchio.Host.SceneBuilder;
using static ProjectPinocchio.Host.SceneLayouts;

namespace ProjectPinocchio.Host;

/// <summary>The shop: its room at x 1000..1320, y 0..200 (the shop node stays at the origin).</summary>
public static class ShopLayout
{
    public static void Build(Shop shop, SceneBuilder builder)
    {
        // The indoor entrance is at y 205, just below the room's lower edge at y 200.
        shop.OutdoorEntranceLocation.Position = new Vector2(0, 50);
        shop.IndoorEntranceLocation.Position = new Vector2(1160, 205);
        var navigation = new NavigationPolygon();
        // Rect(320, 215, 1160, 107) spans x 1000..1320 and y -0.5..214.5, so the walkable area
        // reaches the indoor entrance at y 205.
        navigation.AddOutline(Rect(320, 215, 1160, 107));
        Field<NavigationRegion2D>(shop, "_navRegion").NavigationPolygon = navigation;
        shop.WallArea.AddToGroup("Wall");
        // A strip 40 high, y 0..40, along the top of the room, in the Wall group.
        RectPoly(shop.WallArea, 320, 40, 1160, 20);
        RectPoly(Field<Area2D>(shop, "_area"), 320, 200, 1160, 100);
        RectPoly(Field<Area2D>(shop.RubbishManager, "_shopArea"), 320, 200, 1160, 100);
        // Side walls 10 wide, centred at x 995 and 1325: they span 990..1000 and 1320..1330, just
        // outside the room.
        foreach (var (side, x) in new[] { ("left", 995), ("right", 1325) })
        {
            var wall = Field<TileMapLayer>(shop, $"_{side}Wall");
            wall.AddChild(new CollisionPolygon2D { Name = "CollisionPolygon2D", Polygon = Rect(10, 200, x, 100) });
            var area = Field<Area2D>(shop, $"_{side}WallArea");
            // Not monitorable, so other areas don't detect it, though it can still detect them.
            area.Monitorable = false;
            area.AddToGroup("Wall");
            RectPoly(area, 10, 200, x, 100);
            // Both expansion nodes stay hidden.
            Field<Node2D>(shop, $"_{side}Expansion").Visible = false;
        }
        Field<Sprite2D>(shop, "_shopOpenClosedSprite").Position = new Vector2(20, 10);
        Field<CpuParticles2D>(shop, "_shopOpenClosedParticles").OneShot = true;
    }
}

/// <summary>The level: the street with the park and the shop's door, the shop's room, the characters and the interface.</summary>
public static class LevelLayout
{
    /// <summary>
    /// Upgrade items; the loop that fills the build menu's item list leaves them out.
    /// </summary>
    private static readonly string[] UpgradeItems = { "Workstation", "Self Checkout", "Voomba Station", "Direction Sign", "Storage", "Duck" };

    public static void Build(MainLevel level, SceneBuilder builder)
    {
        // Rect(1200, 300, 0, 150) spans x -600..600 and y 0..300; the street's navigation polygon
        // uses the same rectangle.
        RectPoly(level.OutdoorArea, 1200, 300, 0, 150);
        var street = new NavigationPolygon();
        street.AddOutline(Rect(1200, 300, 0, 150));
        level.NavRegion.NavigationPolygon = street;
        level.ParkArea.Position = new Vector2(-450, 150);
        RectShape(level.ParkArea, 300, 300);
        level.Stefan.Position = new Vector2(1100, 100);

        var spawner = level.NpcSpawner;
        // Adds plain Node2D markers under one of the spawner's parent nodes; the positions are
        // relative to that parent.
        void Points(string field, params (float x, float y)[] points)
        {
            var parent = Field<Node2D>(spawner, field);
            foreach (var (x, y) in points) parent.AddChild(new Node2D { Position = new Vector2(x, y) });
        }
        // Spawn points at ±580 and disappear points at ±590, both inside the street's x -600..600.
        Points("_spawnLocationParent", (-580, 250), (580, 250));
        Points("_disappearLocationParent", (-590, 280), (590, 280));
        Points("_shopLocationParent", (-150, 120), (150, 120));
        Points("_mapLocationParent", (-300, 200), (-100, 250), (100, 250), (300, 200));

        var player = builder.Instance<Player>(level, Scenes.Player, "Player");
        player.Position = new Vector2(0, 150);
        // Interface controls go on their own CanvasLayer, each named after its class.
        var ui = new CanvasLayer { Name = "Interface" };
        level.AddChild(ui);
        foreach (var control in new Control[] { builder.Add<Hud>(ui), builder.Add<UpgradesMenu>(ui), builder.Add<DialogManager>(ui), builder.Add<InGameMenu>(ui) })
            control.Name = control.GetType().Name;
        var demoNote = builder.Add<DemoNote>(ui);
        demoNote.Visible = false;
        AddLabel(demoNote, "Thank you for playing the demo!");
        // Move keeps a 2D node's global position only if the level is already in the tree;
        // otherwise the node keeps its local position.
        foreach (var node in new Node[] { level.Shop, level.Stefan, spawner, level.TimeManager }) Move(node, level);

        var placer = builder.Add<FurniturePlacer>(level);
        // With ProcessMode Always, the placer keeps working while the tree is paused.
        placer.ProcessMode = Node.ProcessModeEnum.Always;
        RectShape(Field<Area2D>(placer, "_demolitionArea"), 4, 4);
        var menu = Field<FurniturePlacerMenu>(placer, "_menu");
        var items = Field<Godot.Collections.Array<ItemResource>>(menu, "_items");
        // Every registered item except the upgrade items is loaded into the build menu's list.
        foreach (var item in Scenes.Items.Where(i => !UpgradeItems.Contains(i.name)))
            items.Add(ResourceLoader.Load<ItemResource>(item.path));
        Move(Field<UnlockingFurnitureMenu>(menu, "_unlockingFurnitureMenu"), menu.GetParent());
        Text(menu, "_moveButton", "Move");
        Text(menu, "_demolishButton", "Demolish");
        Text(menu, "_closeButton", "Close Build Menu");

        var characters = new Node2D { Name = "Characters" };
        level.AddChild(characters);
        var postman = builder.Instance<Postman>(characters, Scenes.Postman, "Postman");
        postman.Position = new Vector2(600, 60);
        // Sets the export that the builder skips for Postman, so the postman refers to this level.
        postman.Set("_mainLevel", level);
        // The drop-off marker moves under the level and sits at (80, 60) there.
        Move(Field<Node2D>(postman, "_dropOffLocation"), level, "DropOffLocation").Position = new Vector2(80, 60);

        var outdoor = builder.Add<DoorTeleporter>(level, "OutdoorDoor");
        var indoor = builder.Add<DoorTeleporter>(level, "IndoorDoor");
        outdoor.Position = new Vector2(0, 30);
        indoor.Position = new Vector2(1160, 195);
        RectShape(outdoor, 24, 10);
        RectShape(indoor, 24, 10);
        // The enum goes in through Set as its int value.
        outdoor.Set("_location", (int)DoorTeleporter.Location.Outdoor);
        indoor.Set("_location", (int)DoorTeleporter.Location.Indoor);
        Field<Node2D>(outdoor, "_receiveLocation").Position = new Vector2(0, 40);
        Field<Node2D>(indoor, "_receiveLocation").Position = new Vector2(0, -30);
        // Each door points at the other; the builder leaves _destination unset for these doors, so
        // it is filled in here.
        outdoor.Set("_destination", indoor);
        indoor.Set("_destination", outdoor);
        // A fully transparent modulate hides each door's panel.
        foreach (var door in new[] { outdoor, indoor }) Field<ColorRect>(door, "_panel").Modulate = new Color("00000000");
        // Links the outdoor door at (0, 30) to (1160, 165), which lies inside the shop's walkable
        // area, so navigation can cross from the street into the room.
        level.AddChild(new NavigationLink2D { Name = "ShopDoorLink", StartPosition = outdoor.Position, EndPosition = new Vector2(1160, 165) });

        var hideArea = builder.Add<HideArea>(level);
        // Placed at (590, 280), the same spot as the right-hand disappear point.
        hideArea.Position = new Vector2(590, 280);
        RectShape(hideArea, 20, 20);

        var streetItems = new Node2D { Name = "StreetItems" };
        level.AddChild(streetItems);
        // The duck's scene path is its item path with .tres swapped for .tscn.
        var duck = builder.Instance<Duck>(streetItems, Scenes.ItemPath("Duck").Replace(".tres", ".tscn"), "Duck");
        duck.Position = new Vector2(300, 250);

        var letters = builder.Add<InspirationSpawner>(level);
        // Each spot becomes a child of the spawner and is also appended to _letterNodes.
        foreach (var (x, y) in new[] { (-400, 100), (-200, 200), (200, 150), (400, 100) })
        {
            var spot = new Node2D { Position = new Vector2(x, y) };
            letters.AddChild(spot);
            Field<Godot.Collections.Array<Node2D>>(letters, "_letterNodes").Add(spot);
        }

        var alice = builder.Instance<ScriptedNpc>(level, Scenes.ScriptedNpc, "Alice");
        alice.Set("CharacterName", "Alice");
        alice.Position = new Vector2(600, 250);
        // Alice's two wait markers move under the level, at (100, 100) and (600, 250).
        Move(Field<Node2D>(alice, "_onScreenWait"), level, "AliceWait").Position = new Vector2(100, 100);
        Move(Field<Node2D>(alice, "_offScreenWait"), level, "AliceAway").Position = new Vector2(600, 250);

        builder.Add<PointerIndicator>(level).Position = new Vector2(0, 20);
        builder.Add<SaleCoin>(level);
        builder.Add<ProximitySensor>(level);
        builder.Add<GameMenus.UpdateNotes>(level);
    }
}
