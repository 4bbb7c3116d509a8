using Godot;
using ProjectPinocchio.Host;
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
        UserDir = userDir ?? Directory.CreateTempSubdirectory("pinocchio-").FullName;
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

    /// <summary>Walks from the street through the shop's door.</summary>
    public void EnterShop()
    {
        Host.Hold("player_step_up", 1.6);
        Host.Seconds(1);
    }
}
