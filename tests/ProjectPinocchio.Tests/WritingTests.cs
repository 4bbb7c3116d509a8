/*
 * End-to-end tests that drive a TestGame harness through the shop's writing features: genre sales
 * statistics and background activation, inspiration letters filling the meter and unlocking the
 * workstation, writing and publishing a player book, and refusing a duplicate title. Between
 * actions the tests advance frames or seconds so that handlers, dialogs and animations finish
 * before any assertion. AtTheWorkstation builds the shared starting state for the last two tests.
 * Sell counts a sale without any customer.
 */
using Godot;
using Xunit;

namespace ProjectPinocchio.Tests;

public class WritingTests
{
    /// <summary>
    /// Emits BookSold directly with the book's own sell price, so sales register without a customer
    /// purchase.
    /// </summary>
    private static void Sell(TestGame game, BookResource book) =>
        game.Global.EventBus.EmitSignal(EventBus.SignalName.BookSold, book, book.GetSellPrice());

    [Fact]
    public void TheGenreOverviewShowsSalesAndACompletedGenreSetsTheBackground()
    {
        var game = new TestGame();
        game.SetUpShop();
        var fantasy = game.Global.BookLoader.AllBookResources.Where(b => b.Genre == Book.Genre.Fantasy).ToList();
        Sell(game, fantasy[0]);
        Sell(game, fantasy[0]);
        game.Host.Frames(2);
        game.Host.Tap("open_genre_overview");
        Assert.Equal(UiStateManager.State.GenreOverview, game.Ui.CurrentState);
        Assert.Contains("5.00%", game.Host.Screen());
        Assert.True(game.Button("Activate Fantasy").Disabled);
        Assert.Equal(1, game.Find<SteamIntegration>().Stats["fantasy_completion"].AsInt32());
        game.Click("Close");
        game.Host.Frames(2);

        // This sells every fantasy book, including fantasy[0] a third time, which brings the
        // overview to 100%.
        foreach (var book in fantasy) Sell(game, book);
        game.Host.Frames(2);
        // Click returns true while a Close button exists, so the loop dismisses popups opened by
        // the sales until none remains.
        while (game.Host.Click("Close")) { }
        game.Host.Tap("open_genre_overview");
        Assert.Contains("100.00%", game.Host.Screen());
        var effects = new List<int>();
        // The handler is subscribed only after completion, so the list records just the effect
        // raised by activation.
        game.Global.EventBus.UpdateBackgroundEffect += effects.Add;
        game.Click("Activate Fantasy");
        Assert.Equal(new[] { (int)Book.Genre.Fantasy }, effects);
        Assert.Equal(20, game.Find<SteamIntegration>().Stats["fantasy_completion"].AsInt32());
        game.Click("Close");
        game.Host.Frames(2);
        game.Host.Tap("escape");
        game.Click("Save Game");
        // The save file is named after the author name ANN, which the publishing test also expects
        // as AuthorName.
        var save = Json.ParseString(File.ReadAllText(game.SavePath("ANN.json"))).AsGodotDictionary();
        Assert.Equal((int)Book.Genre.Fantasy, save["GenreOverview"].AsGodotDictionary()["currentGenre"].AsInt32());
    }

    [Fact]
    public void LettersAfterClosingFillTheMeterAndAFullMeterUnlocksTheWorkstation()
    {
        var game = new TestGame();
        game.SetUpShop();
        game.OpenShop();
        game.EndDay();
        var letters = game.Find<InspirationSpawner>().GetChildren().OfType<InspirationLetter>().ToList();
        // The number of letters spawned after closing varies, so only a range is checked.
        Assert.InRange(letters.Count, 2, 4);

        game.WalkTo(new Vector2(1160, 200));
        game.Host.Seconds(1);
        // The player stands 20 px below the letter and steps up onto it.
        game.WalkTo(letters[0].GlobalPosition + new Vector2(0, 20));
        game.Host.Hold("player_step_up", 0.3);
        game.Host.Seconds(3);
        Assert.Contains("You found a letter!", game.Host.Screen());
        game.FinishDialog();
        var meter = game.Player.InspirationMeter;
        Assert.Equal(10, meter.InspirationAmount);

        // Ten gains of 10 starting from 10 would total 110, so expecting 100 shows that the meter
        // stops at 100.
        for (var i = 0; i < 10; i++)
        {
            meter.GainInspiration(10);
            game.Host.Seconds(1);
        }
        Assert.Equal(100, meter.InspirationAmount);
        Assert.Contains("Workstation", game.Host.Screen());
        Assert.Equal(UiStateManager.State.UnlockingFurnitureMenu, game.Ui.CurrentState);
    }

    /// <summary>A shop with the first letter found, the workstation unlocked and placed, and its menu open.</summary>
    private static TestGame AtTheWorkstation()
    {
        var game = new TestGame();
        game.SetUpShop();
        // Grants the first letter's 10 inspiration directly, then waits for the dialog that
        // follows and dismisses it.
        game.Player.InspirationMeter.GainInspiration(10, true);
        game.Host.Seconds(3);
        game.FinishDialog();
        // Unlocks the workstation by signal instead of filling the meter; the Close click
        // dismisses the unlocking menu.
        game.Global.EventBus.EmitSignal(EventBus.SignalName.UnlockWorkstation);
        game.Host.Frames(2);
        game.Click("Close");
        game.Host.Frames(2);
        game.Place("Workstation", new Vector2(1040, 60));
        game.Host.Seconds(2);
        Assert.Contains("A workstation! Now you can write your own books.", game.Host.Screen());
        game.FinishDialog();
        // The player stands 20 px below the placed workstation so that the interact tap reaches
        // it.
        game.WalkTo(new Vector2(1040, 80));
        game.Host.Tap("gamepad_interact");
        Assert.Equal(UiStateManager.State.WorkstationMenu, game.Ui.CurrentState);
        return game;
    }

    [Fact]
    public void TheWorkstationWritesAndPublishesABook()
    {
        var game = AtTheWorkstation();
        var meter = game.Player.InspirationMeter;
        game.Click("New Book");
        game.Click("Title");
        // Climbs five directories from the test output folder to the source assets; every offered
        // word button must come from this list.
        var words = File.ReadAllLines(Path.Combine("..", "..", "..", "..", "..", "src", "Assets", "Items", "Workstation", "AdjectivesNouns.txt"));
        // Only visible buttons count, because the container can hold hidden ones.
        var offered = TestGame.Field<Control>(game.Find<TitleSelector>(), "_randomWordContainer").GetChildren().OfType<Button>().Where(b => b.IsVisibleInTree()).ToList();
        Assert.Equal(8, offered.Count);
        Assert.All(offered, b => Assert.Contains(b.Text, words));
        game.Host.Type("The Shelf Life");
        game.Click("Save Title");
        Assert.Contains("The Shelf Life", game.Host.Screen());
        // With only the 10 inspiration from setup, adding a chapter opens no title editor.
        game.Click("Add Chapter");
        Assert.Null(game.Button("Save Title"));

        // With the meter at 100, each chapter costs 50: 100 becomes 50, then 0.
        meter.GainInspiration(100);
        game.Host.Seconds(2);
        game.Click("Add Chapter");
        game.Host.Type("Opening Time");
        game.Click("Save Title");
        game.Host.Seconds(1);
        Assert.Equal(50, meter.InspirationAmount);
        game.Click("Add Chapter");
        game.Host.Type("Closing Time");
        game.Click("Save Title");
        game.Host.Seconds(1);
        var book = game.Global.BookLoader.PlayerBooks.Single();
        Assert.Equal(new[] { "Opening Time", "Closing Time" }, book.Chapters);
        // Pre-order traversal yields entries in display order, so moving the second one up swaps
        // the two chapters.
        var entries = game.Tree.Root.PreOrderNodes().OfType<ChapterEntry>().Where(e => e.IsVisibleInTree()).ToList();
        ((BaseButton)TestGame.Field<Button>(entries[1], "_moveUpButton")).Click();
        game.Host.Frames(1);
        Assert.Equal(new[] { "Closing Time", "Opening Time" }, book.Chapters);

        var background = book.CoverData["Background"];
        game.Click("Cover");
        // Index 3 steps down and any other index steps up, so the saved value always differs from
        // the start.
        game.Click(background == 3 ? "Background <" : "Background >");
        game.Click("Save Cover");
        Assert.Equal(background == 3 ? 2 : background + 1, book.CoverData["Background"]);
        game.Click("Publish");
        game.Click("Fantasy");
        game.Click("Publish Book");
        game.Click("Publish Book");
        game.Host.Seconds(1.5);
        Assert.Single(game.Global.BookLoader.AllBookResources, b => b.BookName == "The Shelf Life");
        Assert.Single(game.Global.Level.Shop.AvailableBookTitles, t => t == "The Shelf Life");

        var published = game.Global.BookLoader.GetBook("The Shelf Life");
        Assert.Equal(Book.Genre.SciFi, published.Genre);
        // Expected as 4 plus 2 times the two chapters, which is 8.
        Assert.Equal(4 + 2 * 2, published.Price);
        Assert.Equal("ANN", published.AuthorName);
        Assert.Contains("The Shelf Life", game.Global.Level.Shop.AvailableBookTitles);
        Assert.True(book.IsPublished);
        Assert.DoesNotContain("The Shelf Life", game.Host.Screen());
    }

    [Fact]
    public void ATitleThatAnotherBookHasIsRefused()
    {
        var game = AtTheWorkstation();
        var selector = game.Find<TitleSelector>();
        var notes = new List<string>();
        game.Global.EventBus.FireNotification += notes.Add;
        game.Click("New Book");
        game.Click("Title");
        // Uses the first loaded book's name, so the title is certain to collide.
        game.Host.Type(game.Global.BookLoader.AllBookResources[0].BookName);
        game.Click("Save Title");

        Assert.Contains("Book with this name already exists", notes);
        Assert.True(selector.Visible);
        game.Host.Type(" and more letters than fit");
        // The appended text would exceed the limit; the field stops at 24 characters, and the
        // selector stays open for another try.
        Assert.Equal(24, TestGame.Field<TextEdit>(selector, "_titleTextEdit").Text.Length);
    }
}
