/*
 * Exercises the character creator through its on-screen buttons: cycling body parts, typing a name
 * on the letter pad, and reopening the creator from a mirror placed in the level. The first test
 * checks that the chosen texture reaches the player sprite, that the name becomes the save file
 * name, and that the player can move once the creator closes. The second checks that a name made
 * only of a space cannot be accepted.
 */
using Godot;
using Xunit;

namespace ProjectPinocchio.Tests;

public class CharacterCreatorTests
{
    [Fact]
    public void PartsCycleTheNameSetsTheSaveFileAndTheMirrorReopens()
    {
        var game = new TestGame();
        game.Click("Start New Game");
        game.Host.Seconds(1);
        var body = TestGame.Field<Sprite2D>(game.Player, "_bodySprite");
        var bodySelector = TestGame.Field<PartSelector>(game.Find<CharacterCreator>(), "_bodySelector");

        // From index 0, one > gives 1. Two < presses then give 0 and wrap to the last index, 3.
        game.Click("Body >");
        Assert.Equal(1, bodySelector.CurrentIndex);
        Assert.Same(bodySelector.CurrentTexture, ((AtlasTexture)body.Texture).Atlas);
        game.Click("Body <");
        game.Click("Body <");
        Assert.Equal(3, bodySelector.CurrentIndex);

        game.Click("Accept");
        Assert.True(game.Button("Accept Name").Disabled);
        // Types A, N, N, a space, L, E, E, -, X and then removes the last letter, giving ANN LEE-.
        // The save file name replaces the space with a dash and adds .json.
        foreach (var letter in new[] { "A", "N", "N", "Space", "L", "E", "E", "-", "X", "Remove Letter" }) game.Click(letter);
        game.Click("Accept Name");
        game.Host.Frames(2);

        Assert.Equal("ANN LEE-", game.Player.CharacterName);
        Assert.Equal("ANN-LEE-.json", game.Global.GlobalSaveFileName);
        Assert.False(game.Find<CharacterCreator>().Visible);
        var start = game.Player.GlobalPosition;
        game.Host.Hold("player_step_right", 0.5);
        Assert.True(game.Player.GlobalPosition.X > start.X + 20);

        // A mirror 12 px above the player lets gamepad_interact reopen the creator. This time
        // Accept closes it without the name step.
        var mirror = ResourceLoader.Load<ItemResource>("res://Assets/Items/LargeDeco/LargeMirror/LargeMirror.tres").CreateFurniture();
        game.Global.Level.AddFurniture(mirror);
        mirror.GlobalPosition = game.Player.GlobalPosition - new Vector2(0, 12);
        game.Host.Frames(2);
        game.Host.Tap("gamepad_interact");
        Assert.Equal(UiStateManager.State.CharacterCreator, game.Ui.CurrentState);
        game.Click("Accept");
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
        Assert.Null(game.Button("Accept Name"));
    }

    [Fact]
    public void AcceptStaysDisabledForABlankName()
    {
        var game = new TestGame();
        game.Click("Start New Game");
        game.Host.Seconds(1);
        game.Click("Accept");
        game.Click("Space");
        game.Host.Frames(1);

        Assert.True(game.Button("Accept Name").Disabled);
    }
}
