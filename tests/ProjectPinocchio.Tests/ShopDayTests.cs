/*
 * Runs a shop through a day, from opening at 10:00 to the end-of-day report, the new-release
 * choice and the automatic save. Report reads the visible report rows, so the expected rows and
 * the profit can be compared with the purchases and the one sale. The other tests check that a
 * short hold does not open the shop, that an unaffordable release is refused and that a day with
 * no trade reports nothing.
 */
using Godot;
using ProjectPinocchio.Host;
using Xunit;

namespace ProjectPinocchio.Tests;

public class ShopDayTests
{
    /// <summary>
    /// Joins each visible entry's _name and _price label texts with a space, in tree pre-order,
    /// which gives rows such as "Bought 1x: Shelf £ -50".
    /// </summary>
    private static List<string> Report(TestGame game) =>
        game.Tree.Root.PreOrderNodes().OfType<EndOfDayReportEntry>().Where(e => e.IsVisibleInTree())
            .Select(e => TestGame.Field<Label>(e, "_name").Text + " " + TestGame.Field<Label>(e, "_price").Text).ToList();

    [Fact]
    public void ADayRunsFromOpeningToTheSavedEndOfDay()
    {
        var game = new TestGame();
        var (register, _) = game.SetUpShop();
        var book = game.Order(4).Book;
        game.CarryOrderToShelf();
        game.OpenShop();
        var shop = game.Global.Level.Shop;
        var time = game.Global.Level.TimeManager;
        Assert.True(shop.IsShopOpen);
        Assert.Same(TestGame.Field<Texture2D>(shop, "_shopOpenTexture"), TestGame.Field<Sprite2D>(shop, "_shopOpenClosedSprite").Texture);
        Assert.Equal("10:00", time.GetCurrentTimeString());
        Assert.Contains("10:00", game.Host.Screen());

        // WaitFor polls every 0.25 s of game time, up to 120 s, for a customer to reach the
        // register.
        Assert.True(game.WaitFor(() => register.CurrentCustomer != null, 120));
        var money = game.Player.AccountBalance;
        game.Serve();
        // The sale is the balance change across Serve.
        var sale = game.Player.AccountBalance - money;
        Assert.True(game.WaitFor(() => time.Hour == 16, 200));
        game.Host.Frames(2);
        Assert.Contains("Shop closing soon!", game.Host.Screen());
        Assert.Contains($"£{game.Player.AccountBalance}", game.Host.Screen());
        Assert.Contains("Day 1", game.Host.Screen());
        // Closing is expected within 25 s of the 16:00 notice.
        Assert.True(game.WaitFor(() => !shop.IsShopOpen, 25));
        game.Host.Seconds(1);

        Assert.Equal(2, time.GetCurrentDay());
        var report = Report(game);
        // Setup bought the register for £100 and the shelf for £50.
        Assert.Equal(new[] { $"Sold 1x: {book.BookName} £ {sale}", $"Bought 4x: {book.BookName} £ {-4 * book.Price}", "Bought 1x: Cash Register £ -100", "Bought 1x: Shelf £ -50" }, report);
        // For example, a £10 book with a £12 sale gives 12 - 40 - 150 = -178, which must show in
        // red.
        var profit = sale - 4 * book.Price - 150;
        Assert.Contains($"£ {profit}", game.Host.Screen());
        Assert.Equal(profit >= 0 ? new Color("21983d") : new Color("cb2a2a"), TestGame.Field<Label>(game.Find<EndOfDayScreen>(), "_profitAmountLabel").Modulate);
        game.Click("Ok");
        game.Host.Seconds(0.5);

        var releases = game.Find<NewBookReleasesMenu>();
        var first = TestGame.Field<NewBookOption>(releases, "_optionOne");
        var second = TestGame.Field<NewBookOption>(releases, "_optionTwo");
        Assert.DoesNotContain(first.BookResource.BookName, shop.AvailableBookTitles);
        // The first release is free, so clicking #2 makes it available at once. The second costs
        // £50.
        game.Click("#2");
        Assert.Contains(first.BookResource.BookName, shop.AvailableBookTitles);
        Assert.Equal("£50 to unlock", TestGame.Field<Button>(second, "_selectButton").Text);
        money = game.Player.AccountBalance;
        game.Click("£50 to unlock");
        Assert.Contains(second.BookResource.BookName, shop.AvailableBookTitles);
        Assert.Equal(money - 50, game.Player.AccountBalance);
        game.Host.Seconds(1);

        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
        // The day-end save must already hold day 2 and an emptied list of today's sales.
        var save = Json.ParseString(File.ReadAllText(game.SavePath("ANN.json"))).AsGodotDictionary();
        Assert.Equal(2, save["DayNightCycle"].AsGodotDictionary()["_day"].AsInt32());
        Assert.Empty(save["Shop"].AsGodotDictionary()["booksSoldToday"].AsGodotArray());
    }

    [Fact]
    public void ReleasingTheHoldEarlyLeavesTheShopClosed()
    {
        var game = new TestGame();
        game.SetUpShop();
        game.WalkTo(new Vector2(1100, 125));
        // Holding for 2 s is shorter than the 3.05 s hold OpenShop uses, so the shop stays closed
        // and the player is not left working.
        game.Host.Hold("hold_interaction", 2);
        game.Host.Seconds(2);

        Assert.False(game.Global.Level.Shop.IsShopOpen);
        Assert.False(game.Player.IsWorking);
    }

    [Fact]
    public void TheSecondReleaseIsRefusedWithoutTheMoneyAndTheNextDayStartsEmpty()
    {
        var game = new TestGame();
        game.SetUpShop();
        game.OpenShop();
        game.EndDay(closeReleases: false);
        game.Click("#2");
        // Leaves £10, which is less than the £50 unlock.
        game.Player.ReduceMoney(game.Player.AccountBalance - 10);
        var shop = game.Global.Level.Shop;
        var titles = shop.AvailableBookTitles.Count;
        game.Click("£50 to unlock");
        Assert.Equal(titles, shop.AvailableBookTitles.Count);
        Assert.Equal(10, game.Player.AccountBalance);
        // The refusal keeps the titles and the money unchanged and plays the failure sound.
        Assert.True(TestGame.Field<AudioStreamPlayer>(game.Find<SoundPlayer>(), "_failure").Playing);
        game.Click("Ok");
        game.Host.Seconds(1);

        game.OpenShop();
        // A day with no sales and no purchases gives no report rows and a profit of £ 0.
        game.EndDay(closeReport: false);
        Assert.Empty(Report(game));
        Assert.Contains("£ 0", game.Host.Screen());
    }
}
