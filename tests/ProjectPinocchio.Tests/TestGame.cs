global using ProjectPinocchio.Host;
using Godot;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ProjectPinocchio.Tests;

/// <summary>The game started as the host starts it, in a user:// folder of its own, driven by input.</summary>
public sealed class TestGame
{
    public string UserDir { get; }
    public GameHost Host { get; }

    public TestGame(string userDir = null)
    {
        if (userDir == null)
        {
            userDir = Directory.CreateTempSubdirectory("pinocchio-").FullName;
            AppDomain.CurrentDomain.ProcessExit += (_, _) => Directory.Delete(userDir, true);
        }
        UserDir = userDir;
        System.Environment.SetEnvironmentVariable("PINOCCHIO_USER_DIR", UserDir);
        GD.Random = new Random(7);
        Host = GameHost.Start();
    }

    /// <summary>The same player starting the program again.</summary>
    public TestGame Restart() => new(UserDir);

    public SceneTree Tree => Host.Tree;
    public Global Global => Host.Global;
    public UiStateManager Ui => Tree.Root.GetNode<UiStateManager>("UiStateManager");
    public Player Player => Global.Player;
    public string SavePath(string file) => Path.Combine(UserDir, "GameSaves", file);

    public T Find<T>() where T : Node => Tree.Root.PreOrderNodes().OfType<T>().First();
    public static T Field<T>(GodotObject node, string name) => SceneBuilder.Field<T>(node, name);

    public void Click(string text) => Assert.True(Host.Click(text), $"no visible button '{text}'\n{Host.Screen()}");
    public BaseButton Button(string text) => Host.FindButton(text);

    /// <summary>Starts a new game from the main menu and names the character.</summary>
    public void NewGame(string name = "ANN")
    {
        Click("Start New Game");
        Host.Seconds(1);
        Click("Accept");
        foreach (var letter in name) Click(letter == ' ' ? "Space" : letter.ToString());
        Click("Accept Name");
        Host.Frames(2);
    }

    /// <summary>Clicks "Continue" until the conversation ends.</summary>
    public void FinishDialog()
    {
        while (Host.Click("Continue")) { }
        Host.Frames(2);
    }

    /// <summary>A new game, through the door, past Stefan's first tutorial lines.</summary>
    public void StartInShop(string name = "ANN")
    {
        NewGame(name);
        EnterShop();
        Host.Seconds(2);
        FinishDialog();
    }

    /// <summary>A new game past the tutorial, with a cash register and a shelf in the shop.</summary>
    public (CashRegister register, Shelf shelf) SetUpShop()
    {
        StartInShop();
        Global.Level.Stefan.SetNextTutorial(Stefan.Tutorial.Finished);
        var register = (CashRegister)Place("Cash Register", new Vector2(1100, 100));
        var shelf = (Shelf)Place("Shelf", new Vector2(1220, 60));
        return (register, shelf);
    }

    /// <summary>Orders units of the first book in the cash register's menu.</summary>
    public BookMenuItem Order(int units)
    {
        WalkTo(new Vector2(1100, 125));
        Host.Tap("gamepad_interact");
        Host.Frames(2);
        var item = Tree.Root.PreOrderNodes().OfType<BookMenuItem>().First(b => b.IsVisibleInTree());
        for (var i = 0; i < units; i++) Click(item.Text);
        Click("Place Order");
        Host.Frames(2);
        return item;
    }

    /// <summary>Waits for the delivery of an order, carries it in and quick-moves it onto the shelf at (1220, 60).</summary>
    public void CarryOrderToShelf()
    {
        Host.Seconds(20);
        WalkTo(new Vector2(1160, 200));
        Host.Seconds(1);
        foreach (var stack in Stacks.ToList())
        {
            WalkTo(stack.GlobalPosition + new Vector2(0, 14));
            while (GodotObject.IsInstanceValid(stack) && Carried < 4) Host.Tap("gamepad_interact");
        }
        WalkTo(new Vector2(0, 30));
        Host.Seconds(1);
        WalkTo(new Vector2(1220, 80));
        Host.Tap("gamepad_interact");
        for (var i = 1; i <= 4; i++) Host.Click($"#{i}", right: true);
        Host.Tap("escape");
        Host.Frames(2);
    }

    /// <summary>Holds at the cash register until the shop opens.</summary>
    public void OpenShop()
    {
        WalkTo(new Vector2(1100, 125));
        Host.Hold("hold_interaction", 3.05);
    }

    /// <summary>Jumps the clock to 17:00 (F2, as a debug build allows) and goes through the end-of-day screens.</summary>
    public void EndDay(bool closeReleases = true, bool closeReport = true)
    {
        Host.PressKey(Godot.Key.F2, true);
        Host.PressKey(Godot.Key.F2, false);
        Host.Seconds(1);
        if (!closeReport) return;
        Click("Ok");
        Host.Seconds(0.5);
        if (!closeReleases) return;
        Click("Ok");
        Host.Seconds(0.5);
    }

    /// <summary>Waits (up to a limit) until the condition holds.</summary>
    public bool WaitFor(Func<bool> condition, double seconds)
    {
        for (var t = 0.0; t < seconds; t += 0.25)
        {
            if (condition()) return true;
            Host.Seconds(0.25);
        }
        return condition();
    }

    /// <summary>Serves the customer at the cash register from behind it, giving the exact change.</summary>
    public void Serve()
    {
        WalkTo(new Vector2(1100, 80));
        Host.Tap("hold_interaction");
        var screen = Find<SellScreen>();
        var change = Field<int>(screen, "_changeNeeded");
        foreach (var (coin, name) in new[] { (5, "Five"), (2, "Two"), (1, "One") })
            for (; change >= coin; change -= coin) Click(name);
        Host.Frames(2);
    }

    public List<BookStack> Stacks => Global.Level.GetChildren().OfType<BookStack>().Where(GodotObject.IsInstanceValid).ToList();
    public int Carried => Player.BookStack.Books.Count(b => b.Book != null);

    /// <summary>Walks towards a point: across, then up or down.</summary>
    public void WalkTo(Vector2 target)
    {
        var delta = target - Player.GlobalPosition;
        if (Math.Abs(delta.X) > 1) Host.Hold(delta.X > 0 ? "player_step_right" : "player_step_left", Math.Abs(delta.X) / 75);
        if (Math.Abs(delta.Y) > 1) Host.Hold(delta.Y > 0 ? "player_step_down" : "player_step_up", Math.Abs(delta.Y) / 75);
    }

    /// <summary>Buys an item in the build menu and places it at the position.</summary>
    public Furniture Place(string item, Vector2 at)
    {
        Host.Tap("open_build_menu");
        Click(item);
        Host.MoveMouse(at);
        Host.Frames(3);
        var placer = Find<FurniturePlacer>();
        var furniture = Field<Furniture>(placer, "_furniture");
        Host.Tap("furniture_placer_accept");
        Host.Seconds(0.5);
        if (placer.IsActive) Host.Tap("furniture_placer_cancel");
        Host.Seconds(1);
        return furniture;
    }

    /// <summary>Walks through the shop's door.</summary>
    public void EnterShop()
    {
        Host.Hold("player_step_up", 1.6);
        Host.Seconds(1);
    }
}
