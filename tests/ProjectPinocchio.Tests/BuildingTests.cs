/*
 * Drives the build, move, demolish and upgrade flows with simulated input, then checks player
 * money, event-bus signals and private node fields. Each test starts a fresh TestGame, usually
 * calls SetUpShop to get the register and shelf, and steps the engine with Frames or Seconds after
 * each input so the UI and physics can react before asserting. Blueprint leaves the
 * FurniturePlacer holding an unplaced piece whose overlay tint shows whether the cursor spot is
 * accepted. Private fields are read by name through TestGame.Field, so renaming those fields
 * breaks these tests.
 */
using Godot;
using Xunit;

namespace ProjectPinocchio.Tests;

public class BuildingTests
{
    /// <summary>
    /// Tint expected where accepting places the item. It is compared by exact Color equality, so
    /// the channels and alpha must match what the game sets.
    /// </summary>
    private static readonly Color Green = new("64b63bc5");
    /// <summary>
    /// Tint expected where accepting is refused, as the empty placed list after an accept on a red
    /// spot shows.
    /// </summary>
    private static readonly Color Red = new("e63f38c5");

    /// <summary>
    /// Opens the build menu, picks the item and moves the cursor, then waits three frames so the
    /// placer follows the mouse and recolours its overlay. The result is the placer's private
    /// _furniture preview, not yet in the level.
    /// </summary>
    private static Furniture Blueprint(TestGame game, string item, Vector2 at)
    {
        game.Host.Tap("open_build_menu");
        game.Click(item);
        game.Host.MoveMouse(at);
        game.Host.Frames(3);
        return TestGame.Field<Furniture>(game.Find<FurniturePlacer>(), "_furniture");
    }

    [Fact]
    public void TheBuildMenuPlacesFurnitureAndOffersItAgain()
    {
        var game = new TestGame();
        game.SetUpShop();
        var placed = new List<Furniture>();
        // Records every FurniturePlaced emission, so the refused accept can be shown to add
        // nothing and the accepted one to add exactly the table.
        game.Global.EventBus.FurniturePlaced += (f, _) => placed.Add(f);
        var money = game.Player.AccountBalance;

        var table = Blueprint(game, "Table", new Vector2(1060, 150));
        Assert.Equal(Green, table.BuildAreaOverlay.Modulate);
        // Moving to another spot turns the overlay red, and accepting there must leave placed
        // empty: a refused placement is not queued.
        game.Host.MoveMouse(new Vector2(1100, 100));
        game.Host.Frames(2);
        Assert.Equal(Red, table.BuildAreaOverlay.Modulate);
        game.Host.Tap("furniture_placer_accept");
        Assert.Empty(placed);
        game.Host.MoveMouse(new Vector2(1060, 150));
        game.Host.Frames(2);
        game.Host.Tap("furniture_placer_accept");
        // Half a second lets placement finish, which the dust particle and cost checks rely on.
        game.Host.Seconds(0.5);

        Assert.Equal(new[] { table }, placed);
        // The table costs 30 and is charged once, for the one accepted placement.
        Assert.Equal(money - 30, game.Player.AccountBalance);
        Assert.True(table.IsPlacedInLevel);
        Assert.True(TestGame.Field<DustParticles>(table, "_dustParticles").Emitting);
        // The placed table may sit in the shop's furniture list or be a direct level child, so
        // both are searched.
        Assert.Contains(table, game.Global.Level.Shop.Furnitures.Concat(game.Global.Level.GetChildren().OfType<Furniture>()));
        var placer = game.Find<FurniturePlacer>();
        // After a placement the placer stays active with a new preview, so the same item is
        // offered again.
        Assert.True(placer.IsActive);
        Assert.NotSame(table, TestGame.Field<Furniture>(placer, "_furniture"));
        // Cancelling drops that fresh preview without charging: the balance stays at money - 30
        // and the UI returns to None.
        game.Host.Tap("furniture_placer_cancel");
        game.Host.Frames(3);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
        Assert.Equal(money - 30, game.Player.AccountBalance);
        var bakes = 0;
        // Counts nav mesh bakes after placement has settled; at most one more bake is tolerated in
        // the following second.
        game.Global.Level.NavRegion.BakeFinished += () => bakes++;
        game.Host.Seconds(1);
        Assert.InRange(bakes, 0, 1);
    }

    [Fact]
    public void PlacementRules()
    {
        var game = new TestGame();
        var (register, shelf) = game.SetUpShop();
        // The table placed first gives the vase a surface to go on.
        var table = game.Place("Table", new Vector2(1060, 150));

        // On bare floor the vase is red. Over the table's position it turns green, and once
        // accepted it becomes a child of the table.
        var vase = Blueprint(game, "Vase", new Vector2(1030, 150));
        Assert.Equal(Red, vase.BuildAreaOverlay.Modulate);
        game.Host.MoveMouse(table.GlobalPosition);
        game.Host.Frames(2);
        Assert.Equal(Green, vase.BuildAreaOverlay.Modulate);
        game.Host.Tap("furniture_placer_accept");
        game.Host.Seconds(0.5);
        Assert.Same(table, vase.GetParent());
        game.Host.Tap("furniture_placer_cancel");
        game.Host.Frames(3);

        // The painting is red on the floor spot used for the table and green at the same x with y
        // 20.
        var painting = Blueprint(game, "Painting", new Vector2(1060, 150));
        Assert.Equal(Red, painting.BuildAreaOverlay.Modulate);
        game.Host.MoveMouse(new Vector2(1060, 20));
        game.Host.Frames(2);
        Assert.Equal(Green, painting.BuildAreaOverlay.Modulate);
        game.Host.Tap("furniture_placer_cancel");
        game.Host.Frames(3);

        // A rug over the register's position still shows green.
        var rug = Blueprint(game, "Rug", register.GlobalPosition);
        Assert.Equal(Green, rug.BuildAreaOverlay.Modulate);
        game.Host.Tap("furniture_placer_cancel");
        game.Host.Frames(3);

        // Two walls 16 px apart (1056 - 1040) join: each shows the connector facing the other,
        // while the left wall's outer connector stays hidden.
        var left = game.Place("Wall", new Vector2(1040, 100));
        var right = game.Place("Wall", new Vector2(1056, 100));
        game.Host.Frames(2);
        Assert.True(TestGame.Field<Sprite2D>(left, "_rightConnector").Visible);
        Assert.True(TestGame.Field<Sprite2D>(right, "_leftConnector").Visible);
        Assert.False(TestGame.Field<Sprite2D>(left, "_leftConnector").Visible);
        var money = game.Player.AccountBalance;
        // A painting placed against the walls is placed in the level and costs 10.
        var onWall = game.Place("Painting", new Vector2(1043, 102));
        Assert.True(onWall.IsPlacedInLevel);
        Assert.Equal(money - 10, game.Player.AccountBalance);

        // After the player walks away to (1160, 200), a chair blueprint at (100, 150) is red; it
        // is not placed.
        game.WalkTo(new Vector2(1160, 200));
        game.Host.Seconds(1);
        var chair = Blueprint(game, "Chair", new Vector2(100, 150));
        Assert.Equal(Red, chair.BuildAreaOverlay.Modulate);
    }

    [Fact]
    public void MovingAndDemolishingRefundTheCost()
    {
        var game = new TestGame();
        var (_, shelf) = game.SetUpShop();
        var table = game.Place("Table", new Vector2(1060, 150));
        // The vase sits on the table, so demolishing at the table's spot later has two pieces to
        // remove.
        var vase = Blueprint(game, "Vase", table.GlobalPosition);
        game.Host.Tap("furniture_placer_accept");
        game.Host.Seconds(0.5);
        game.Host.Tap("furniture_placer_cancel");
        game.Host.Frames(3);
        var moved = new List<Furniture>();
        game.Global.EventBus.FurnitureMoved += f => moved.Add(f);

        // In Move mode, clicking at (1220, 60) picks up the shelf. Accepting at (1260, 150) puts
        // it there and raises FurnitureMoved once, for the shelf only.
        game.Host.Tap("open_build_menu");
        game.Click("Move");
        game.Host.MoveMouse(new Vector2(1220, 60));
        game.Host.Frames(2);
        game.Host.MouseClick();
        game.Host.MoveMouse(new Vector2(1260, 150));
        game.Host.Frames(3);
        game.Host.Tap("furniture_placer_accept");
        game.Host.Seconds(0.5);
        Assert.Equal(new Furniture[] { shelf }, moved);
        Assert.Equal(new Vector2(1260, 150), shelf.GlobalPosition);
        // Picking up the table and then cancelling returns it to its original (1060, 150). The
        // second cancel leaves Move mode.
        game.Host.MoveMouse(table.GlobalPosition);
        game.Host.Frames(2);
        game.Host.MouseClick();
        game.Host.MoveMouse(new Vector2(1000, 100));
        game.Host.Frames(2);
        game.Host.Tap("furniture_placer_cancel");
        game.Host.Frames(3);
        Assert.Equal(new Vector2(1060, 150), table.GlobalPosition);
        game.Host.Tap("furniture_placer_cancel");
        game.Host.Frames(3);

        // A book in the shelf's first slot gives the later shelf demolition a book to drop.
        shelf.BookSlots[0].Book = game.Global.BookLoader.AllBookResources[0];
        var money = game.Player.AccountBalance;
        game.Host.Tap("open_build_menu");
        game.Click("Demolish");
        // Two clicks on the table's spot refund 10 and then 30, money + 40 in all, and afterwards
        // neither the table nor the vase is a valid instance.
        game.Host.MoveMouse(new Vector2(1060, 150));
        game.Host.Frames(2);
        game.Host.MouseClick();
        game.Host.Frames(2);
        Assert.Equal(money + 10, game.Player.AccountBalance);
        game.Host.MouseClick();
        game.Host.Frames(2);
        Assert.Equal(money + 40, game.Player.AccountBalance);
        Assert.False(GodotObject.IsInstanceValid(table));
        Assert.False(GodotObject.IsInstanceValid(vase));

        // With the shop opened by emitting OpenShop directly, demolishing the moved shelf still
        // refunds 37, and its book shows up as the first book of a floor stack.
        game.Global.EventBus.EmitSignal(EventBus.SignalName.OpenShop);
        game.Host.MoveMouse(new Vector2(1260, 150));
        game.Host.Frames(2);
        game.Host.MouseClick();
        game.Host.Frames(2);
        Assert.Equal(money + 40 + 37, game.Player.AccountBalance);
        Assert.Contains(game.Stacks, s => s.Books[0].Book == game.Global.BookLoader.AllBookResources[0]);
    }

    [Fact]
    public void GenreSalesAndUpgradesUnlockFurniture()
    {
        var game = new TestGame();
        game.SetUpShop();
        // Five fantasy sales at price 10 are emitted straight on the event bus. That is enough to
        // open the unlock screen naming the Fantasy Shelf.
        var fantasy = game.Global.BookLoader.AllBookResources.Where(b => b.Genre == Book.Genre.Fantasy).Take(5).ToList();
        foreach (var book in fantasy) game.Global.EventBus.EmitSignal(EventBus.SignalName.BookSold, book, 10);
        game.Host.Frames(3);
        Assert.Equal(UiStateManager.State.UnlockingFurnitureMenu, game.Ui.CurrentState);
        Assert.Contains("Fantasy Shelf", game.Host.Screen());
        game.Click("Close");
        game.Host.Frames(2);
        game.Host.Tap("open_build_menu");
        // The build menu now offers the Fantasy Shelf but not Storage yet. The second tap closes
        // the menu.
        Assert.NotNull(game.Button("Fantasy Shelf"));
        Assert.Null(game.Button("Storage"));
        game.Host.Tap("open_build_menu");

        game.Host.Tap("open_upgrades");
        var money = game.Player.AccountBalance;
        // Unlocking Storage costs 500. Closing the upgrades menu shows an unlock screen mentioning
        // Storage, which needs its own Close before Storage appears in the build menu.
        game.Click("Unlock Storage");
        Assert.Equal(money - 500, game.Player.AccountBalance);
        game.Click("Close");
        game.Host.Frames(2);
        Assert.Contains("Storage", game.Host.Screen());
        game.Click("Close");
        game.Host.Frames(2);
        game.Host.Tap("open_build_menu");
        Assert.NotNull(game.Button("Storage"));
    }

    [Fact]
    public void UpgradeRules()
    {
        var game = new TestGame();
        game.SetUpShop();
        // The extra 7000 leaves room for the expansion purchases.
        game.Player.AddMoney(7000);
        game.Host.Tap("open_upgrades");
        // After Left Expansion, the right expansion button reads Upgrade (£4000), and clicking
        // that label charges exactly 4000.
        game.Click("Left Expansion");
        Assert.Equal("Upgrade (£4000)", TestGame.Field<Button>(game.Find<UpgradesMenu>(), "_rightExpansionButton").Text);
        var money = game.Player.AccountBalance;
        game.Click("Upgrade (£4000)");
        Assert.Equal(money - 4000, game.Player.AccountBalance);

        money = game.Player.AccountBalance;
        // Cuts the balance to exactly 100, so Unlock Voomba leaves the balance unchanged and plays
        // the failure sound.
        game.Player.ReduceMoney(money - 100);
        game.Click("Unlock Voomba");
        Assert.Equal(100, game.Player.AccountBalance);
        Assert.True(TestGame.Field<AudioStreamPlayer>(game.Find<SoundPlayer>(), "_failure").Playing);
        game.Click("Close");

        // While the shop is open, the upgrades menu shows a warning and Unlock Self Checkout is
        // disabled.
        game.OpenShop();
        game.Host.Tap("open_upgrades");
        Assert.Contains("Can't upgrade whilst shop is open", game.Host.Screen());
        Assert.True(game.Button("Unlock Self Checkout").Disabled);
    }
}
