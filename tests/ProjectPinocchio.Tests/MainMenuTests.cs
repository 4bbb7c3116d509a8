/*
 * Drives the main menu from a fresh TestGame: new game, continue, the save list with clone and
 * delete, settings, credits, the store link and quit. Saves made before Restart are found by the
 * restarted game, which the continue and save list tests rely on.
 */
using Godot;
using Xunit;

namespace ProjectPinocchio.Tests;

public class MainMenuTests
{
    [Fact]
    public void NewGameOpensTheLevelWithTheCharacterCreator()
    {
        var game = new TestGame();
        game.Click("Start New Game");
        game.Host.Seconds(1);

        Assert.NotNull(game.Global.Level);
        var books = game.Global.BookLoader.AllBookResources;
        // The loader must hold 100 books, StaticValues.BooksInGenre per genre, with a texture
        // strip 64 px wide.
        Assert.Equal(100, books.Count);
        Assert.All(books.GroupBy(b => b.Genre), g => Assert.Equal(StaticValues.BooksInGenre, g.Count()));
        Assert.Equal(64, books[0].AllTextures.GetWidth());
        // The main menu node is freed once the level loads.
        Assert.False(GodotObject.IsInstanceValid(game.Tree.Root.GetNodeOrNull("MainMenu")));
        Assert.True(game.Find<CharacterCreator>().Visible);
        Assert.Equal(UiStateManager.State.CharacterCreator, game.Ui.CurrentState);
    }

    [Fact]
    public void ContinueLoadsTheLastSave()
    {
        var first = new TestGame();
        first.NewGame("ANN");
        first.Host.Tap("escape");
        first.Click("Save Game");

        var game = first.Restart();
        // With a save present, the menu offers Continue Game instead of Start New Game.
        Assert.Null(game.Button("Start New Game"));
        game.Click("Continue Game");
        game.Host.Seconds(1);

        Assert.Equal("ANN.json", game.Global.GlobalSaveFileName);
        Assert.Equal("ANN", game.Player.CharacterName);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
    }

    [Fact]
    public void PlayListsTheSavesToLoadCloneAndDelete()
    {
        var first = new TestGame();
        first.NewGame("ANN");
        first.Host.Tap("escape");
        first.Click("Save Game");
        var game = first.Restart();

        // In a save row, child 2 clones and child 1 deletes. Two clones of ANN produce ANN1 and
        // ANN2.
        game.Click("Play");
        ((BaseButton)game.Host.FindButton("ANN").GetParent().GetChild(2)).Click();
        game.Host.Frames(1);
        ((BaseButton)game.Host.FindButton("ANN").GetParent().GetChild(2)).Click();
        game.Host.Frames(1);
        Assert.True(File.Exists(game.SavePath("ANN1.json")));
        Assert.True(File.Exists(game.SavePath("ANN2.json")));

        var row = game.Host.FindButton("ANN1").GetParent();
        ((BaseButton)row.GetChild(1)).Click();
        // No keeps the file. Yes deletes both the file and its row.
        game.Click("No");
        Assert.True(File.Exists(game.SavePath("ANN1.json")));
        ((BaseButton)row.GetChild(1)).Click();
        game.Click("Yes");
        game.Host.Frames(1);
        Assert.False(File.Exists(game.SavePath("ANN1.json")));
        Assert.Null(game.Button("ANN1"));

        // Loading a clone uses the clone's file name but keeps the character name ANN.
        game.Click("ANN2");
        game.Host.Seconds(1);
        Assert.Equal("ANN2.json", game.Global.GlobalSaveFileName);
        Assert.Equal("ANN", game.Player.CharacterName);
    }

    [Fact]
    public void PlayOnAFirstRunShowsAnEmptyList()
    {
        var game = new TestGame();
        game.Click("Play");

        Assert.True(game.Find<GameSaveSelection>().Visible);
        Assert.NotNull(game.Button("New Game"));
    }

    [Fact]
    public void SettingsChangeTheVolumesAndSaveTheDeviceSettings()
    {
        var game = new TestGame();
        var music = AudioServer.GetBusIndex("Music");
        game.Click("Settings");
        // The slider sets the bus volume live in decibels. Returning without saving restores the
        // starting 0.3.
        game.Host.Slide("_musicSlider", 0.8);
        Assert.Equal((float)Mathf.LinearToDb(0.8), AudioServer.GetBusVolumeDb(music));
        game.Click("Return");
        Assert.Equal((float)Mathf.LinearToDb(0.3), AudioServer.GetBusVolumeDb(music));

        game.Click("Settings");
        game.Host.Slide("_musicSlider", 0.8);
        // Full Screen leaves the window windowed in this run. The layout button labelled Qwerty
        // switches to Azerty and raises InputChanged exactly once.
        game.Click("Full Screen");
        Assert.Equal(DisplayServer.WindowMode.Windowed, DisplayServer.WindowGetMode());
        var layouts = 0;
        game.Ui.InputChanged += _ => layouts++;
        game.Click("Qwerty");
        Assert.Equal(UiStateManager.KeyboardLayout.Azerty, game.Ui.CurrentKeyboardLayout);
        Assert.Equal(1, layouts);
        game.Click("Save Settings");

        // The saved file keeps the music volume as the linear 0.8, isFullScreen false and a
        // LastSave key, and the bus stays at 0.8 after saving.
        var settings = Json.ParseString(File.ReadAllText(Path.Combine(game.UserDir, "DeviceSettings.json"))).AsGodotDictionary();
        Assert.Equal(0.8, settings["SoundSettings"].AsGodotDictionary()["MusicVolume"].AsDouble());
        Assert.False(settings["isFullScreen"].AsBool());
        Assert.True(settings.ContainsKey("LastSave"));
        Assert.Equal((float)Mathf.LinearToDb(0.8), AudioServer.GetBusVolumeDb(music));
    }

    [Fact]
    public void CreditsStoreLinkAndQuit()
    {
        var game = new TestGame();
        game.Click("Credits");
        Assert.Null(game.Button("Play"));
        game.Click("Return");
        Assert.NotNull(game.Button("Play"));

        // Console output is captured around the store-link click, and finally restores it even if
        // the click throws. The click is checked only by the message it writes.
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            game.Click("Steam store page");
        }
        finally
        {
            Console.SetOut(console);
        }
        Assert.Contains("would open the store page", output.ToString());

        game.Click("Quit");
        Assert.True(game.Tree.QuitRequested);
    }
}
