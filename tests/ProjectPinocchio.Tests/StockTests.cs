/*
 * Covers buying and handling stock. Orders are placed from the cash register menu and counted
 * through EventBus.OrderPlaced. The postman leaves deliveries outdoors as stacks of at most four,
 * and the player carries and drops books. Books are moved between the carried stack and a shelf
 * through the shelf menu, and each shelf has its genre bonus.
 */
using Godot;
using ProjectPinocchio.Host;
using Xunit;

namespace ProjectPinocchio.Tests;

public class StockTests
{
    [Fact]
    public void OrderingFromTheCashRegisterTakesTheMoney()
    {
        var game = new TestGame();
        game.SetUpShop();
        var orders = 0;
        // Adds up the number of books in each placed order.
        game.Global.EventBus.OrderPlaced += books => orders += books.Count;
        game.WalkTo(new Vector2(1100, 125));
        game.Host.Tap("gamepad_interact");
        game.Host.Frames(2);
        var items = game.Tree.Root.PreOrderNodes().OfType<BookMenuItem>().ToList();
        Assert.Equal(game.Global.Level.Shop.AvailableBookTitles.Count, items.Count);

        var item = items[0];
        // Left click, left click, right click, left click: the right click takes one unit off, so
        // 1 + 1 - 1 + 1 = 2.
        game.Click(item.Text);
        game.Click(item.Text);
        game.Host.Click(item.Text, right: true);
        game.Click(item.Text);
        Assert.Equal(2, item.Units);
        Assert.Contains($"£{2 * item.Book.Price}", game.Host.Screen());
        // The Fantasy filter hides every item of another genre, and All shows them all again.
        game.Click("Fantasy");
        Assert.All(items, i => Assert.Equal(i.Book.Genre == Book.Genre.Fantasy, i.Visible));
        game.Click("All");
        Assert.All(items, i => Assert.True(i.Visible));

        var money = game.Player.AccountBalance;
        game.Click("Place Order");
        game.Host.Frames(2);
        Assert.Equal(2, orders);
        Assert.Equal(money - 2 * item.Book.Price, game.Player.AccountBalance);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
    }

    [Fact]
    public void AnOrderWithTooLittleMoneyChangesNothing()
    {
        var game = new TestGame();
        game.SetUpShop();
        // Leaves £1, too little for any book, so Order(1) must fail.
        game.Player.ReduceMoney(game.Player.AccountBalance - 1);
        var orders = 0;
        game.Global.EventBus.OrderPlaced += _ => orders++;

        // A failed order raises no event, keeps the money, plays the failure sound and leaves the
        // item at 1 unit.
        var item = game.Order(1);

        Assert.Equal(0, orders);
        Assert.Equal(1, game.Player.AccountBalance);
        Assert.True(TestGame.Field<AudioStreamPlayer>(game.Find<SoundPlayer>(), "_failure").Playing);
        Assert.Equal(1, item.Units);
    }

    [Fact]
    public void ThePostmanLeavesNineBooksOutsideInStacksOfFour()
    {
        var game = new TestGame();
        game.SetUpShop();
        var postman = game.Find<Postman>();
        var start = postman.GlobalPosition;
        game.Order(9);
        game.Host.Seconds(20);

        // Nine books become stacks of 4, 4 and 1, which sort to {1, 4, 4}. Every stack must lie
        // inside the outdoor area.
        Assert.Equal(new[] { 1, 4, 4 }, game.Stacks.Select(s => s.Books.Count(b => b.Book != null)).OrderBy(n => n));
        Assert.All(game.Stacks, s => Assert.True(game.Global.Level.OutdoorArea.OverlapsBody(s)));
        // After another 20 s the postman must be back within 15 units of where he started.
        game.Host.Seconds(20);
        Assert.True(postman.GlobalPosition.DistanceTo(start) < 15);
    }

    [Fact]
    public void CarryingTakesUpToFourBooksAndDropsThemAsStacks()
    {
        var game = new TestGame();
        game.SetUpShop();
        game.Order(6);
        game.Host.Seconds(20);
        game.WalkTo(new Vector2(1160, 200));
        game.Host.Seconds(1);
        // Six books arrive as one full stack of four and one stack of two.
        var full = game.Stacks.Single(s => s.Books.Count(b => b.Book != null) == 4);
        var other = game.Stacks.Single(s => s != full);

        game.WalkTo(full.GlobalPosition + new Vector2(0, 14));
        // Four taps take all four books, and the emptied stack is freed.
        for (var i = 0; i < 4; i++) game.Host.Tap("gamepad_interact");
        Assert.Equal(4, game.Carried);
        Assert.False(GodotObject.IsInstanceValid(full));

        game.WalkTo(other.GlobalPosition + new Vector2(0, 14));
        // With four books carried the tap takes nothing. A drop puts one back onto this stack, so
        // it holds 2 + 1 = 3.
        game.Host.Tap("gamepad_interact");
        Assert.Equal(4, game.Carried);
        game.Host.Tap("gamepad_drop");
        Assert.Equal(3, game.Carried);
        Assert.Equal(3, other.Books.Count(b => b.Book != null));

        // Moving 60 left and 40 down before dropping makes a new floor stack, so two stacks
        // remain.
        game.WalkTo(new Vector2(game.Player.GlobalPosition.X - 60, game.Player.GlobalPosition.Y + 40));
        game.Host.Tap("gamepad_drop");
        Assert.Equal(2, game.Carried);
        Assert.Equal(2, game.Stacks.Count);
    }

    [Fact]
    public void TheShelfMenuMovesSwapsAndQuickMovesBooks()
    {
        var game = new TestGame();
        var (_, shelf) = game.SetUpShop();
        game.Order(2);
        game.Host.Seconds(20);
        game.WalkTo(new Vector2(1160, 200));
        game.Host.Seconds(1);
        var stack = game.Stacks.Single();
        game.WalkTo(stack.GlobalPosition + new Vector2(0, 14));
        game.Host.Tap("gamepad_interact");
        game.Host.Tap("gamepad_interact");
        game.WalkTo(new Vector2(0, 30));
        game.Host.Seconds(1);
        game.WalkTo(new Vector2(1220, 80));
        game.Host.Tap("gamepad_interact");
        Assert.Equal(UiStateManager.State.ShelfMenu, game.Ui.CurrentState);
        var book = game.Player.BookStack.Books[1].Book;

        // The "#n" buttons are slots of the shelf menu. Each step moves or swaps the tracked book
        // and checks where it is now.
        game.Host.Click("#2", right: true);
        Assert.Same(book, shelf.BookSlots[0].Book);
        game.Click("#1");
        game.Click("#6");
        Assert.Null(game.Player.BookStack.Books[0].Book);
        Assert.Same(book, shelf.BookSlots[1].Book);
        game.Click("#5");
        game.Click("#1");
        Assert.Same(book, game.Player.BookStack.Books[0].Book);
        Assert.Null(shelf.BookSlots[0].Book);

        // Selecting a slot and pressing escape first clears the selection but stays in the menu. A
        // second escape closes the menu.
        game.Click("#6");
        game.Host.Tap("escape");
        Assert.Equal(UiStateManager.State.ShelfMenu, game.Ui.CurrentState);
        Assert.Null(TestGame.Field<ShelfBookDetails>(game.Find<ShelfMenu>(), "_shelfBookDetailsMenu").SourceBookSlot);
        game.Host.Tap("escape");
        game.Host.Frames(1);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
        // Once the menu closes, the shelf's world sprite for slot 1 shows the tracked book's small
        // cover.
        Assert.Same(book.CoverSmallTexture, TestGame.Field<Godot.Collections.Array<Sprite2D>>(shelf, "_worldBookSlotsTextures")[1].Texture);
    }

    [Fact]
    public void AShelfOfOneGenreGivesItsBonus()
    {
        var game = new TestGame();
        var (_, shelf) = game.SetUpShop();
        var loader = game.Global.BookLoader;
        var fantasy = loader.AllBookResources.Where(b => b.Genre == Book.Genre.Fantasy).Take(2).ToList();
        var romance = loader.AllBookResources.First(b => b.Genre == Book.Genre.Romance);

        shelf.BookSlots[0].Book = fantasy[0];
        shelf.BookSlots[1].Book = fantasy[1];
        // Two fantasy books give a multiplier of 2. Adding a romance book mixes the genres and
        // drops it to 1.
        Assert.Equal(2, shelf.GetGenreBonusMultiplier());
        shelf.BookSlots[2].Book = romance;
        Assert.Equal(1, shelf.GetGenreBonusMultiplier());

        var fantasyShelf = (Shelf)ResourceLoader.Load<ItemResource>("res://Assets/Items/Shelves/FantasyShelf.tres").CreateFurniture();
        game.Global.Level.AddFurniture(fantasyShelf);
        fantasyShelf.BookSlots[0].Book = fantasy[0];
        fantasyShelf.BookSlots[1].Book = fantasy[1];
        // Two fantasy books on the fantasy shelf give 2.5 rather than the plain shelf's 2.
        Assert.Equal(2.5, fantasyShelf.GetGenreBonusMultiplier());
    }
}
