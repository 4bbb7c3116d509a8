/*
 * Covers the open-shop customer loop: NPCs named from the names file walk in, pick books, ask for
 * help, pay at the register or a self checkout, and leave when the day ends or no shelf remains.
 * Intention reads the private _intention field as text, so tests can wait for states such as
 * WalkToShelf, WaitForHelp, WalkToLocation, WalkToShop and LeaveShop. OpenShopWithBooks builds the
 * standard shop, orders and shelves books, and opens it. Most checks poll with WaitFor under a
 * time limit, so a timeout fails an assertion instead of hanging.
 */
using Godot;
using Xunit;

namespace ProjectPinocchio.Tests;

public class CustomerTests
{
    /// <summary>
    /// Comparing the ToString text means the tests need no access to the type of _intention.
    /// </summary>
    private static string Intention(RandomNpc npc) => TestGame.Field<object>(npc, "_intention").ToString();
    private static RandomNpc[] Npcs(TestGame game) => game.Global.Level.NpcSpawner.GetAllNpcs().ToArray();

    /// <summary>
    /// books is the order size; the help and chat tests use 2.
    /// </summary>
    private static (TestGame game, CashRegister register, Shelf shelf) OpenShopWithBooks(int books = 4)
    {
        var game = new TestGame();
        var (register, shelf) = game.SetUpShop();
        game.Order(books);
        game.CarryOrderToShelf();
        game.OpenShop();
        return (game, register, shelf);
    }

    [Fact]
    public void CustomersComeToTheOpenShopBuyAndLeave()
    {
        var (game, register, _) = OpenShopWithBooks();
        // The path climbs five folders from the test output directory to reach the source names
        // file, and every live NPC's name must be one of its lines.
        var names = File.ReadAllLines(Path.Combine("..", "..", "..", "..", "..", "src", "Assets", "Misc", "NpcSpawner", "NpcNames.txt"));
        Assert.All(Npcs(game), n => Assert.Contains(n.CharacterName, names));
        Assert.InRange(Npcs(game).Length, 1, 20);

        // Allows up to 120 s for a customer to reach the register. That customer must then be
        // indoors.
        Assert.True(game.WaitFor(() => register.CurrentCustomer != null, 120));
        var customer = register.CurrentCustomer;
        Assert.Equal(DoorTeleporter.Location.Indoor, customer.Location);
        var sold = new List<BookResource>();
        // Subscribes before Serve so the sale is recorded.
        game.Global.EventBus.BookSold += (book, _) => sold.Add(book);
        var book = customer.BookToBuy;
        game.Serve();

        Assert.Equal(new[] { book }, sold);
        // After being served, the customer must be freed or be outdoors within 30 s.
        Assert.True(game.WaitFor(() => !GodotObject.IsInstanceValid(customer) || customer.Location == DoorTeleporter.Location.Outdoor, 30));
    }

    [Fact]
    public void TheSellScreenTakesOnlyTheExactChangeAndChargesTheBonusPrice()
    {
        var (game, register, _) = OpenShopWithBooks();
        Assert.True(game.WaitFor(() => register.CurrentCustomer != null, 120));
        var customer = register.CurrentCustomer;
        // The expected price is the sell price times the bonus, truncated by the int cast: for
        // example, 12 × 1.5 gives 18.
        var price = (int)(customer.BookToBuy.GetSellPrice() * customer.BonusMultiplier);
        Assert.True(customer.BonusMultiplier > 1);
        game.WalkTo(new Vector2(1100, 80));
        game.Host.Tap("hold_interaction");
        var screen = game.Find<SellScreen>();
        // The screen shows price + change as what the customer gave. _changeNeeded is what the
        // player must hand back.
        var change = TestGame.Field<int>(screen, "_changeNeeded");
        Assert.Contains($"£{price} - Final Price", game.Host.Screen());
        Assert.Contains($"£{price + change} - Customer gave", game.Host.Screen());

        var money = game.Player.AccountBalance;
        // Clicks Five while the screen is open, at most change + 5 times. The total must stop at
        // the largest multiple of 5 not above the change (a change of 13 stops at 10), so an
        // overshoot is never taken. The change % 5 One clicks (3 here) then credit exactly the
        // price and close the screen.
        for (var i = 0; i < change + 5 && screen.Visible; i++) game.Click("Five");
        Assert.Equal(change / 5 * 5, TestGame.Field<int>(screen, "_currentTotal"));
        for (var i = 0; i < change % 5; i++) game.Click("One");
        Assert.Equal(money + price, game.Player.AccountBalance);
        Assert.False(screen.Visible);
    }

    [Fact]
    public void ClosingTheShopSendsTheCustomersOutAndDropsTheirUnpaidBooks()
    {
        var (game, register, _) = OpenShopWithBooks();
        Assert.True(game.WaitFor(() => register.CurrentCustomer != null, 120));
        var customer = register.CurrentCustomer;
        var book = customer.BookToBuy;

        // Ending the day returns the unpaid book as a floor stack and switches the customer to
        // LeaveShop. All NPCs must then be outdoors within 30 s.
        game.EndDay();

        Assert.Contains(game.Stacks, s => s.Books.Any(b => b.Book == book));
        Assert.Equal("LeaveShop", Intention(customer));
        Assert.True(game.WaitFor(() => Npcs(game).All(n => n.Location == DoorTeleporter.Location.Outdoor), 30));
    }

    [Fact]
    public void ACustomerEnteringAfterTheOnlyShelfIsSoldLeaves()
    {
        var game = new TestGame();
        game.SetUpShop();
        game.OpenShop();
        // Waits for an outdoor NPC heading to a shelf, then demolishes the only shelf at (1220,
        // 60).
        Assert.True(game.WaitFor(() => Npcs(game).Any(n => Intention(n) == "WalkToShelf" && n.Location == DoorTeleporter.Location.Outdoor), 120));
        var customer = Npcs(game).First(n => Intention(n) == "WalkToShelf" && n.Location == DoorTeleporter.Location.Outdoor);
        game.Host.Tap("open_build_menu");
        game.Click("Demolish");
        game.Host.MoveMouse(new Vector2(1220, 60));
        game.Host.Frames(2);
        game.Host.MouseClick();
        game.Host.Tap("furniture_placer_cancel");
        Assert.Empty(game.Global.Level.Shop.GetAllShelves());

        // Once the customer is inside (x beyond 1000), it finds no shelf and switches to
        // LeaveShop.
        Assert.True(game.WaitFor(() => customer.GlobalPosition.X > 1000, 10));
        Assert.Equal(DoorTeleporter.Location.Indoor, customer.Location);
        Assert.Equal("LeaveShop", Intention(customer));
    }

    [Fact]
    public void AHelpRequestLeadsTheCustomerToTheShelf()
    {
        var (game, _, shelf) = OpenShopWithBooks(2);
        Assert.True(game.WaitFor(() => Npcs(game).Any(n => Intention(n) == "WaitForHelp"), 120));
        var npc = Npcs(game).First(n => Intention(n) == "WaitForHelp");
        var wanted = npc.BookWanted;
        // Standing 16 px below the NPC and clicking it opens the help dialog, which quotes the
        // wanted title and author.
        game.WalkTo(npc.GlobalPosition + new Vector2(0, 16));
        game.Host.MoveMouse(npc.GlobalPosition);
        game.Host.MouseClick();
        Assert.Contains($"\"{wanted.BookName}\" by {wanted.AuthorName}", game.Host.Screen());
        game.Click("Follow me");
        Assert.Same(npc, game.Player.FollowingNpc);

        // The sensor label reads Near or Not found depending on whether the shelf already holds
        // the book. After the book goes into slot 5 and the player reaches the shelf, it reads
        // Very near.
        var sensor = TestGame.Field<Label>(game.Find<ProximitySensor>(), "_label");
        game.Host.Frames(2);
        Assert.Equal(shelf.HasBook(wanted) ? "Near" : "Not found", sensor.Text);
        shelf.BookSlots[5].Book = wanted;
        game.WalkTo(new Vector2(1220, 80));
        game.Host.Frames(2);
        Assert.Equal("Very near", sensor.Text);
        // Pointing to the shelf ends following, and the NPC must take the wanted book as BookToBuy
        // within 5 s.
        game.Host.Tap("point_to_shelf");
        Assert.Null(game.Player.FollowingNpc);
        Assert.True(game.WaitFor(() => npc.BookToBuy == wanted, 5));
    }

    [Fact]
    public void DecliningAHelpRequestSendsTheCustomerOut()
    {
        var (game, _, _) = OpenShopWithBooks(2);
        Assert.True(game.WaitFor(() => Npcs(game).Any(n => Intention(n) == "WaitForHelp"), 120));
        var npc = Npcs(game).First(n => Intention(n) == "WaitForHelp");
        game.WalkTo(npc.GlobalPosition + new Vector2(0, 16));
        game.Host.MoveMouse(npc.GlobalPosition);
        game.Host.MouseClick();
        // Declining sends the NPC to LeaveShop and leaves no NPC being followed.
        game.Click("Sorry, no");

        Assert.Equal("LeaveShop", Intention(npc));
        Assert.Null(game.Player.FollowingNpc);
    }

    [Fact]
    public void TalkingToAPasserBySendsThemToTheShop()
    {
        var (game, _, _) = OpenShopWithBooks(2);
        game.WalkTo(new Vector2(1160, 200));
        game.Host.Seconds(1);
        // Looks for a walker below y 100 within 300 px of x 0, and freezes it so the mouse click
        // lands on it.
        Assert.True(game.WaitFor(() => Npcs(game).Any(n => Intention(n) == "WalkToLocation" && n.GlobalPosition.Y > 100 && Math.Abs(n.GlobalPosition.X) < 300), 60));
        var npc = Npcs(game).First(n => Intention(n) == "WalkToLocation" && n.GlobalPosition.Y > 100 && Math.Abs(n.GlobalPosition.X) < 300);
        npc.Freeze();
        game.WalkTo(npc.GlobalPosition + new Vector2(0, 16));
        game.Host.MoveMouse(npc.GlobalPosition);
        game.Host.MouseClick();
        Assert.Contains("Have you seen the bookshop? It is open now!", game.Host.Screen());
        game.FinishDialog();

        Assert.Equal("WalkToShop", Intention(npc));
    }

    /// <summary>
    /// Waits for at least two NPCs that CanWalkToShop within 90 px of the player. The chat window
    /// opens about 1.2 s after the tap, and only the visible bars, two to four, are returned.
    /// </summary>
    private static (TestGame game, List<CustomerChatBar> bars) StartChatGame()
    {
        var (game, _, _) = OpenShopWithBooks(2);
        game.WalkTo(new Vector2(1160, 200));
        game.Host.Seconds(1);
        game.WalkTo(new Vector2(0, 180));
        Assert.True(game.WaitFor(() => Npcs(game).Count(n => n.CanWalkToShop() && n.GlobalPosition.DistanceTo(game.Player.GlobalPosition) < 90) >= 2, 60));
        game.Host.Tap("start_customer_chat");
        game.Host.Seconds(1.2);
        Assert.Equal(UiStateManager.State.CustomerChatWindow, game.Ui.CurrentState);
        var chat = game.Find<CustomerChatGame>();
        var bars = new[] { "_oneBar", "_twoBar", "_threeBar", "_fourBar" }.Select(f => TestGame.Field<CustomerChatBar>(chat, f)).Where(b => b.Visible).ToList();
        return (game, bars);
    }

    [Fact]
    public void TheCustomerChatGameSendsItsWinnersToTheShop()
    {
        var (game, bars) = StartChatGame();
        Assert.InRange(bars.Count, 2, 4);
        Assert.All(bars, b => Assert.True(b.Npc.IsFrozen));
        // The bar's portrait must use the same skin texture as the NPC's portrait.
        Assert.Same(bars[0].Npc.Portrait.Skin, TestGame.Field<TextureRect>(TestGame.Field<GameNpcPortrait>(bars[0], "_gameNpcPortrait"), "_skin").Texture);
        var keys = new[] { "customer_chat_npc_one", "customer_chat_npc_two", "customer_chat_npc_three", "customer_chat_npc_four" };
        game.Click("Start");
        var sound = game.Find<SoundPlayer>();
        game.Host.Frames(40);
        Assert.True(TestGame.Field<AudioStreamPlayer>(sound, "_miniGameMusic").Playing);
        Assert.False(TestGame.Field<AudioStreamPlayer>(sound, "_songOne").Playing);
        // Each pass counts as two frames of a 5.2 × 60 = 312 frame budget. It taps the first bar's
        // key whenever its slider is below 90, so only that NPC should end up heading to the shop.
        for (var frame = 0; frame < 5.2 * 60; frame += 2)
        {
            if (TestGame.Field<VSlider>(bars[0], "_slider").Value < 90) game.Host.Tap(keys[0]);
            else game.Host.Frames(2);
        }
        game.Host.Seconds(0.5);

        Assert.Equal("WalkToShop", Intention(bars[0].Npc));
        Assert.NotEqual("WalkToShop", Intention(bars[1].Npc));
        // After 2.5 s more, the chat window has closed.
        game.Host.Seconds(2.5);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
    }

    [Fact]
    public void CancellingTheChatGameUnfreezesTheWalkers()
    {
        var (game, bars) = StartChatGame();
        game.Click("Cancel");

        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
        Assert.All(bars, b => Assert.False(b.Npc.IsFrozen));
    }

    [Fact]
    public void ASelfCheckoutLetsCustomersPayByThemselves()
    {
        var game = new TestGame();
        game.SetUpShop();
        game.Global.EventBus.EmitSignal(EventBus.SignalName.UnlockSelfCheckout);
        game.Host.Frames(2);
        game.Click("Close");
        game.Host.Frames(2);
        // The self checkout is placed after its unlock screen is closed. The player waits away
        // from the register, yet a sale happens within 150 s, the balance rises, and the register
        // has no current customer.
        var checkout = (SelfCheckout)game.Place("Self Checkout", new Vector2(1280, 150));
        game.Order(4);
        game.CarryOrderToShelf();
        var sold = 0;
        game.Global.EventBus.BookSold += (_, _) => sold++;
        game.OpenShop();
        game.WalkTo(new Vector2(1040, 170));
        var money = game.Player.AccountBalance;

        Assert.True(game.WaitFor(() => sold > 0, 150));
        Assert.True(game.Player.AccountBalance > money);
        Assert.Null(game.Global.Level.Shop.GetCashRegister().CurrentCustomer);
    }
}
