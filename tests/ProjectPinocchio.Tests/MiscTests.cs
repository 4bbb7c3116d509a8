/*
 * Drives a whole game, started through TestGame and fed input by its Host, and checks what
 * results: money, sounds and console output. Sound lookups read private AudioStreamPlayer fields
 * of the first SoundPlayer in the tree by name. Printed captures what the game writes to the
 * console, so Steam messages can be searched. Two tests change process-wide state
 * (StaticValues.IsDemo and an environment variable) and reset it in finally blocks. That relies on
 * test parallelization being disabled for the assembly, so no other test runs while the change is
 * in effect.
 */
using Godot;
using GodotSteam;
using Xunit;

namespace ProjectPinocchio.Tests;

public class MiscTests
{
    /// <summary>
    /// Captures everything written to Console.Out while the action runs and returns it as one
    /// string. The previous writer is restored in finally, so an assertion that throws inside the
    /// action cannot leave later tests writing into this StringWriter.
    /// </summary>
    private static string Printed(Action action)
    {
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            action();
        }
        finally
        {
            Console.SetOut(console);
        }
        return output.ToString();
    }

    /// <summary>
    /// Looks the field up by its string name through TestGame.Field, so renaming a field in
    /// SoundPlayer breaks these tests when they run, not when they compile.
    /// </summary>
    private static AudioStreamPlayer Sound(TestGame game, string name) => TestGame.Field<AudioStreamPlayer>(game.Find<SoundPlayer>(), name);

    [Fact]
    public void TheDuckGivesAPoundAndItsAchievement()
    {
        var game = new TestGame();
        game.NewGame();
        var duck = game.Find<Duck>();
        // Stands 20 units below the duck before clicking it. WalkTo holds a direction for distance
        // / 75 seconds, so the position is only approximate.
        game.WalkTo(duck.GlobalPosition + new Vector2(0, 20));
        game.Host.MoveMouse(duck.GlobalPosition);
        var money = game.Player.AccountBalance;

        // Only the click is inside Printed, so the captured text is limited to what that click
        // wrote.
        var printed = Printed(() => game.Host.MouseClick());

        Assert.Equal(money + 1, game.Player.AccountBalance);
        Assert.True(Sound(game, "_duckSound").Playing);
        Assert.Contains("Steam: achievement find_duck set", printed);
    }

    [Fact]
    public void DemoModeLoadsTwoGenresAndDisablesSaving()
    {
        // Set before the game is constructed, so the book loader already sees demo mode when it
        // loads. The finally block restores it so that later tests get the full game.
        StaticValues.IsDemo = true;
        try
        {
            var game = new TestGame();
            var books = game.Global.BookLoader.AllBookResources;
            // Twenty books are expected, and each must belong to one of the two demo genres.
            Assert.Equal(20, books.Count);
            Assert.All(books, b => Assert.Contains(b.Genre, new[] { StaticValues.DemoGenreOne, StaticValues.DemoGenreTwo }));
            Assert.Contains("Demo version", game.Host.Screen());
            game.SetUpShop();
            game.Host.Tap("escape");
            Assert.True(game.Button("Save Game (Disabled in Demo)").Disabled);
            game.Host.Tap("escape");
            game.OpenShop();
            game.EndDay();
            Assert.Empty(game.Find<InspirationSpawner>().GetChildren().OfType<InspirationLetter>());

            var note = game.Find<DemoNote>();
            // Selling every book of the first demo genre must neither show the note nor raise
            // romance_completion. Only once the second genre has also sold does the note appear
            // and take the UI state.
            foreach (var book in books.Where(b => b.Genre == StaticValues.DemoGenreOne))
                game.Global.EventBus.EmitSignal(EventBus.SignalName.BookSold, book, 1);
            Assert.False(note.Visible);
            Assert.Equal(0, game.Find<SteamIntegration>().Stats["romance_completion"].AsInt32());
            foreach (var book in books.Where(b => b.Genre == StaticValues.DemoGenreTwo))
                game.Global.EventBus.EmitSignal(EventBus.SignalName.BookSold, book, 1);
            Assert.True(note.Visible);
            Assert.Equal(UiStateManager.State.DemoNote, game.Ui.CurrentState);
            // The note is removed only after frames pass, so two frames are stepped before
            // checking that it is no longer a valid instance.
            game.Click("Close");
            game.Host.Frames(2);
            Assert.False(GodotObject.IsInstanceValid(note));
            Assert.NotEqual(UiStateManager.State.DemoNote, game.Ui.CurrentState);
        }
        finally
        {
            StaticValues.IsDemo = false;
        }
    }

    [Fact]
    public void SteamGivesTheNameReceivesTheStatsAndStoresACompletion()
    {
        // Set before the game starts, so startup reads it as the Steam name. Setting it to null in
        // finally removes the variable again.
        System.Environment.SetEnvironmentVariable("PINOCCHIO_STEAM_NAME", "Greta");
        try
        {
            TestGame game = null;
            // Construction and the first two frames are captured together. Seeing "Steam Stats
            // Loaded" exactly once shows that stats load one time at startup.
            var printed = Printed(() =>
            {
                game = new TestGame();
                game.Host.Frames(2);
            });
            Assert.Equal("Greta", game.Global.PlayerSteamName);
            Assert.True(game.Global.IsSteamActive);
            Assert.Equal(1, printed.Split('\n').Count(l => l == "Steam Stats Loaded"));

            game.NewGame();
            // Stats are written through the static Steam class rather than a per-game object, so
            // both are zeroed before the sales are checked.
            Steam.SetStatInt("fantasy_completion", 0);
            Steam.SetStatInt("scifi_completion", 0);
            var fantasy = game.Global.BookLoader.AllBookResources.First(b => b.Genre == Book.Genre.Fantasy);
            game.Global.EventBus.EmitSignal(EventBus.SignalName.BookSold, fantasy, 10);
            Assert.Equal(1, Steam.GetStatInt("fantasy_completion"));

            // With IsOffSteam set, the same kind of sale leaves scifi_completion at 0.
            game.Global.IsOffSteam = true;
            var scifi = game.Global.BookLoader.AllBookResources.First(b => b.Genre == Book.Genre.SciFi);
            game.Global.EventBus.EmitSignal(EventBus.SignalName.BookSold, scifi, 10);
            Assert.Equal(0, Steam.GetStatInt("scifi_completion"));
        }
        finally
        {
            System.Environment.SetEnvironmentVariable("PINOCCHIO_STEAM_NAME", null);
        }
    }

    [Fact]
    public void MusicPlaysAndMenusAndButtonsSound()
    {
        var game = new TestGame();
        Assert.True(Sound(game, "_songOne").Playing);
        // After 121 seconds the second song is expected to be playing.
        game.Host.Seconds(121);
        Assert.True(Sound(game, "_songTwo").Playing);

        game.Click("Settings");
        Assert.True(Sound(game, "_buttonPressed").Playing);
        game.Click("Return");
        game.NewGame();
        Assert.True(Sound(game, "_menuClosed").Playing);
        game.Host.Tap("open_build_menu");
        Assert.True(Sound(game, "_menuOpened").Playing);
        game.Host.Tap("open_build_menu");

        // Walking to x = -350 must start the park ambience at 0 dB within 1.5 s. Walking back to x
        // = -100 must stop it again.
        game.WalkTo(new Vector2(-350, 150));
        game.Host.Seconds(1.5);
        Assert.True(Sound(game, "_parkAmbience").Playing);
        Assert.Equal(0, Sound(game, "_parkAmbience").VolumeDb);
        game.WalkTo(new Vector2(-100, 150));
        game.Host.Seconds(1.5);
        Assert.False(Sound(game, "_parkAmbience").Playing);
    }

    [Fact]
    public void ANewButtonGetsTheButtonSoundOnceAndOneWithAHandlerNone()
    {
        var game = new TestGame();
        // Both buttons are added after startup. Each ends up with exactly one ButtonDown
        // connection: plain gets the button sound, while handled keeps only its own lambda and
        // gets no sound.
        var plain = new Button { Text = "Plain" };
        var handled = new Button { Text = "Handled" };
        var presses = 0;
        handled.ButtonDown += () => presses++;
        game.Tree.Root.AddChild(plain);
        game.Tree.Root.AddChild(handled);
        Assert.Single(plain.GetSignalConnectionList(BaseButton.SignalName.ButtonDown));
        Assert.Single(handled.GetSignalConnectionList(BaseButton.SignalName.ButtonDown));

        // The handled press counts once and plays no sound. The plain press plays _buttonPressed.
        handled.Click();
        Assert.Equal(1, presses);
        Assert.False(Sound(game, "_buttonPressed").Playing);
        plain.Click();
        Assert.True(Sound(game, "_buttonPressed").Playing);
    }
}
