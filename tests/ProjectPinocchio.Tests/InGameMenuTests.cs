/*
 * Checks the escape menu: it pauses the tree, saves under the character's name, shows settings and
 * controls and returns from them, continues and quits. Escape pressed while another UI menu is
 * open closes that menu instead.
 */
using Xunit;

namespace ProjectPinocchio.Tests;

public class InGameMenuTests
{
    [Fact]
    public void EscapeOpensTheMenuToSaveContinueSettingsControlsAndQuit()
    {
        var game = new TestGame();
        game.NewGame("ANN");

        game.Host.Tap("escape");
        Assert.Equal(UiStateManager.State.InGameMenu, game.Ui.CurrentState);
        Assert.True(game.Tree.Paused);
        game.Click("Save Game");
        // The save file is named after the character, ANN.json.
        Assert.True(File.Exists(game.SavePath("ANN.json")));
        game.Click("Settings");
        // Continue is not offered while the settings panel is showing.
        Assert.Null(game.Button("Continue"));
        game.Click("Return");
        game.Click("Controls");
        game.Click("Return");
        game.Click("Continue");
        game.Host.Frames(1);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
        Assert.False(game.Tree.Paused);

        // Two escapes open and then close the menu, ending in state None.
        game.Host.Tap("escape");
        game.Host.Tap("escape");
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
        game.Host.Tap("escape");
        game.Click("Quit");
        Assert.True(game.Tree.QuitRequested);
    }

    [Fact]
    public void EscapeWhileAMenuIsOpenClosesThatMenu()
    {
        var game = new TestGame();
        game.NewGame("ANN");
        game.Host.Tap("open_build_menu");
        Assert.Equal(UiStateManager.State.FurniturePlacerMenu, game.Ui.CurrentState);

        game.Host.Tap("escape");

        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
        Assert.False(game.Find<InGameMenu>().Visible);
    }
}
