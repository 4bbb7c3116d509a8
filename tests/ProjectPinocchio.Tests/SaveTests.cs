/*
 * Plays part of a level, saves it from the pause menu, then starts a second TestGame on the same
 * user folder through Restart and continues the save. Values captured just before saving are
 * compared with the loaded level: furniture, books on the shelf, carried and on the floor, money,
 * position, clock, tutorial, rubbish, customers and player-written books. A second test rewrites
 * the saved JSON to look older and expects the update notes and migration flag. A third checks
 * that saved device settings override values set on the servers just before the restart.
 */
using Godot;
using Xunit;

namespace ProjectPinocchio.Tests;

public class SaveTests
{
    [Fact]
    public void APlayedLevelComesBackAfterSavingAndContinuing()
    {
        var game = new TestGame();
        var (register, shelf) = game.SetUpShop();
        // Six books arrive as floor stacks after about 20 s of game time.
        game.Order(6);
        game.Host.Seconds(20);
        game.WalkTo(new Vector2(1160, 200));
        game.Host.Seconds(1);
        // ToList copies the stacks because taking a stack empty frees it. The inner loop taps
        // until that stack is gone or four books are carried.
        foreach (var stack in game.Stacks.ToList())
        {
            game.WalkTo(stack.GlobalPosition + new Vector2(0, 14));
            while (GodotObject.IsInstanceValid(stack) && game.Carried < 4) game.Host.Tap("gamepad_interact");
        }
        // Goes into the shop first, then to the shelf at (1220, 60) to open its menu.
        game.WalkTo(new Vector2(0, 30));
        game.Host.Seconds(1);
        game.WalkTo(new Vector2(1220, 80));
        game.Host.Tap("gamepad_interact");
        // Right-clicking #1 and #2 quick-moves two carried books onto the shelf.
        game.Host.Click("#1", right: true);
        game.Host.Click("#2", right: true);
        game.Host.Tap("escape");
        game.Host.Frames(2);
        game.WalkTo(new Vector2(1180, 120));
        // Drops a carried book indoors, so the floor stacks checked later include one inside the
        // shop.
        game.Host.Tap("gamepad_drop");
        game.Host.Tap("open_upgrades");
        // The unlock is checked after loading through the "Storage" button in the build menu.
        game.Click("Unlock Storage");
        game.Click("Close");
        game.Host.Frames(2);
        game.Click("Close");
        // Adds a player-written book that only has a title and one chapter, to show that such
        // books survive a save.
        var written = game.Global.BookLoader.AddNewPlayerBookData();
        written.Title = "Unfinished Tale";
        written.Chapters.Add("One");
        game.OpenShop();
        game.Host.Seconds(20);
        // A rubbish pile is added by hand at a fixed position, so its position can be compared
        // after loading.
        var rubbish = ResourceLoader.Load<PackedScene>(Scenes.Rubbish).Instantiate<Rubbish>();
        game.Global.Level.Shop.RubbishManager.AddChild(rubbish);
        rubbish.GlobalPosition = new Vector2(1250, 170);

        // Captured after 20 s of an open shop, so customers and the clock have moved on since
        // setup.
        var shelfBooks = shelf.BookSlots.Select(b => b.Book?.BookName).ToList();
        var carried = game.Player.BookStack.Books.Select(b => b.Book?.BookName).ToList();
        var floor = game.Stacks.Select(s => (s.GlobalPosition, s.Books.Count(b => b.Book != null))).ToList();
        var money = game.Player.AccountBalance;
        var hour = game.Global.Level.TimeManager.Hour;
        var position = game.Player.GlobalPosition;
        var customers = game.Global.Level.NpcSpawner.GetAllNpcs().Count;
        var piles = game.Global.Level.Shop.RubbishManager.GetRubbishPiles().Select(r => r.GlobalPosition).ToList();
        game.Host.Tap("escape");
        game.Click("Save Game");

        // Restart reuses UserDir, so "Continue Game" finds the save written above.
        var loaded = game.Restart();
        loaded.Click("Continue Game");
        loaded.Host.Seconds(1);
        var level = loaded.Global.Level;
        var loadedShelf = level.Shop.GetAllShelves().Single();
        Assert.Equal(shelf.GlobalPosition, loadedShelf.GlobalPosition);
        Assert.Equal(register.GlobalPosition, level.Shop.GetCashRegister().GlobalPosition);
        Assert.Equal(shelfBooks, loadedShelf.BookSlots.Select(b => b.Book?.BookName));
        Assert.Equal(carried, loaded.Player.BookStack.Books.Select(b => b.Book?.BookName));
        Assert.Equal(floor, loaded.Stacks.Select(s => (s.GlobalPosition, s.Books.Count(b => b.Book != null))));
        Assert.Equal(money, loaded.Player.AccountBalance);
        Assert.Equal(position, loaded.Player.GlobalPosition);
        Assert.Equal(DoorTeleporter.Location.Indoor, loaded.Player.CurrentLocation);
        // "ANN" is the default name typed by NewGame.
        Assert.Equal("ANN", loaded.Player.CharacterName);
        Assert.Equal(hour, level.TimeManager.Hour);
        Assert.True(level.Shop.IsShopOpen);
        Assert.Equal(Stefan.Tutorial.Finished, level.Stefan.NextTutorial);
        Assert.Equal(piles, level.Shop.RubbishManager.GetRubbishPiles().Select(r => r.GlobalPosition));
        Assert.Equal(customers, level.NpcSpawner.GetAllNpcs().Count);
        Assert.Equal("Unfinished Tale", loaded.Global.BookLoader.PlayerBooks.Single().Title);
        Assert.Equal(UiStateManager.State.None, loaded.Ui.CurrentState);
        loaded.Host.Tap("open_build_menu");
        Assert.NotNull(loaded.Button("Storage"));
        // A save written by the current game must not bring up the update notes.
        Assert.DoesNotContain(loaded.Tree.Root.PreOrderNodes(), n => n is GameMenus.UpdateNotes);
    }

    [Fact]
    public void AnOlderSaveShowsTheUpdateNotes()
    {
        var first = new TestGame();
        first.NewGame("ANN");
        first.Host.Tap("escape");
        first.Click("Save Game");
        var file = first.SavePath("ANN.json");
        // Replaces the version string in the save with an older one and removes the NpcSpawner
        // entry before writing the file back.
        var older = System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(file).Replace("\"1.1.2\"", "\"1.0.2\""))!.AsObject();
        older.Remove("NpcSpawner");
        File.WriteAllText(file, older.ToJsonString());

        var game = first.Restart();
        game.Click("Continue Game");
        game.Host.Seconds(1);
        // Loading the altered file sets the migration flag and opens the update notes. After they
        // close, customers exist even though the NpcSpawner data was missing.
        Assert.True(game.Global.NeedLoadMigrationForPointOne);
        Assert.Equal(UiStateManager.State.UpdateNotes, game.Ui.CurrentState);
        game.Click("Close");
        game.Host.Frames(2);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
        Assert.NotEmpty(game.Global.Level.NpcSpawner.GetAllNpcs());
    }

    [Fact]
    public void TheDeviceSettingsAreReadAtTheNextStart()
    {
        var first = new TestGame();
        first.NewGame("ANN");
        first.Host.Tap("escape");
        first.Click("Settings");
        first.Host.Slide("_soundSlider", 0.7);
        first.Click("Full Screen");
        first.Click("Save Settings");
        first.Click("Save Game");

        // Forces full screen and a 0 dB Sound bus before restarting, so the assertions can only
        // pass if startup applies the saved settings.
        DisplayServer.WindowSetMode(DisplayServer.WindowMode.Fullscreen);
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Sound"), 0);
        var game = first.Restart();
        Assert.Equal(DisplayServer.WindowMode.Windowed, DisplayServer.WindowGetMode());
        // The slider's linear 0.7 is saved and then applied as LinearToDb(0.7) = 20·log10(0.7) ≈
        // -3.1 dB.
        Assert.Equal((float)Mathf.LinearToDb(0.7), AudioServer.GetBusVolumeDb(AudioServer.GetBusIndex("Sound")));
        Assert.NotNull(game.Button("Continue Game"));
    }
}
