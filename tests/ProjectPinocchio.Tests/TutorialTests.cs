/*
 * Follows Stefan's tutorial state from the first entry into the shop to the end of the first day.
 * Each dialog must advance NextTutorial by one step. A second test checks that events a step does
 * not wait for leave the state alone. VisitTests checks Stefan's visits every fourth day, with one
 * chat per visit. It also checks a scripted character who can be talked to four times before she
 * stops.
 */
using Godot;
using Xunit;

namespace ProjectPinocchio.Tests;

public class TutorialTests
{
    [Fact]
    public void TheTutorialRunsFromTheDoorToTheGenreOverview()
    {
        var game = new TestGame();
        game.NewGame();
        var stefan = game.Global.Level.Stefan;
        Assert.True(game.Find<PointerIndicator>().Visible);
        Assert.False(stefan.Visible);

        game.EnterShop();
        game.Host.Seconds(2);
        Assert.True(stefan.Visible);
        Assert.Contains("Welcome to your very own bookshop!", game.Host.Screen());
        Assert.Same(stefan.Portrait.Skin, TestGame.Field<TextureRect>(game.Find<DialogManager>(), "_skin").Texture);
        // While Stefan's dialog is open the player cannot move.
        Assert.False(game.Ui.CanPlayerMove());
        game.FinishDialog();
        Assert.Equal(Stefan.Tutorial.StepOne, stefan.NextTutorial);
        Assert.Contains("Hint: Open Build Menu", game.Host.Screen());

        // Placing the register at StepOne shows the next line and advances the tutorial to
        // StepTwo.
        game.Place("Cash Register", new Vector2(1100, 100));
        Assert.Contains("Well done!", game.Host.Screen());
        game.FinishDialog();
        Assert.Equal(Stefan.Tutorial.StepTwo, stefan.NextTutorial);
        game.Place("Shelf", new Vector2(1220, 60));
        game.FinishDialog();
        Assert.Equal(Stefan.Tutorial.StepThree, stefan.NextTutorial);
        game.Order(4);
        game.Host.Seconds(1.5);
        game.FinishDialog();
        Assert.Equal(Stefan.Tutorial.StepFour, stefan.NextTutorial);

        game.CarryOrderToShelf();
        game.OpenShop();
        Assert.True(game.WaitFor(() => game.Global.Level.Shop.GetCashRegister().CurrentCustomer != null, 120));
        game.Serve();
        game.Host.Seconds(1.5);
        game.FinishDialog();
        Assert.Equal(Stefan.Tutorial.StepFive, stefan.NextTutorial);

        // After the first day ends, the final dialog finishes the tutorial and hides the pointer.
        game.EndDay();
        game.Host.Seconds(2);
        Assert.Contains("What a first day!", game.Host.Screen());
        game.FinishDialog();
        Assert.Equal(Stefan.Tutorial.Finished, stefan.NextTutorial);
        Assert.Contains("Hint: Open Genre Overview", game.Host.Screen());
        Assert.False(game.Find<PointerIndicator>().Visible);
    }

    [Fact]
    public void AStepFollowsOnlyItsOwnEvent()
    {
        var game = new TestGame();
        game.NewGame();
        var stefan = game.Global.Level.Stefan;
        // A table is placed and its event emitted before entering the shop. The tutorial must stay
        // at None with no UI open.
        var table = ResourceLoader.Load<ItemResource>("res://Assets/Items/Tables/Table.tres").CreateFurniture();
        game.Global.Level.AddFurniture(table);
        game.Global.EventBus.EmitSignal(EventBus.SignalName.FurniturePlaced, table, false);
        game.Host.Seconds(2);
        Assert.Equal(Stefan.Tutorial.None, stefan.NextTutorial);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);

        game.EnterShop();
        game.Host.Seconds(2);
        game.FinishDialog();
        game.Place("Cash Register", new Vector2(1100, 100));
        game.FinishDialog();
        // An order at StepTwo, which is waiting for a shelf, neither advances the tutorial nor
        // opens a dialog.
        game.Order(2);
        game.Host.Seconds(2);
        Assert.Equal(Stefan.Tutorial.StepTwo, stefan.NextTutorial);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
    }
}

public class VisitTests
{
    /// <summary>
    /// Stands 20 units below the node and clicks on it.
    /// </summary>
    private static void Talk(TestGame game, Node2D to)
    {
        game.WalkTo(to.GlobalPosition + new Vector2(0, 20));
        game.Host.MoveMouse(to.GlobalPosition);
        game.Host.MouseClick();
    }

    [Fact]
    public void StefanVisitsEveryFourthDayForOneChat()
    {
        var game = new TestGame();
        var (register, _) = game.SetUpShop();
        var stefan = game.Global.Level.Stefan;
        game.Host.Seconds(2);
        // The first two day ends bring no visit. The third takes the game to day 4, where Stefan
        // stands within 20 units of the register with his speech bubble showing.
        for (var day = 1; day <= 2; day++)
        {
            game.OpenShop();
            game.EndDay();
            game.Host.Seconds(2);
            Assert.False(stefan.Visible);
        }
        game.OpenShop();
        game.EndDay();
        game.Host.Seconds(2);
        Assert.True(stefan.Visible);
        Assert.True(stefan.GlobalPosition.DistanceTo(register.GlobalPosition) < 20);
        Assert.True(TestGame.Field<AnimatedSprite2D>(stefan, "_bubble").Visible);

        Talk(game, stefan);
        Assert.Contains("The shop is looking lovely!", game.Host.Screen());
        game.FinishDialog();
        // A second talk on the same visit opens nothing.
        Talk(game, stefan);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);

        game.OpenShop();
        game.Host.Seconds(2);
        Assert.False(stefan.Visible);
        // Days 5 to 7 bring no visit. The next day end reaches day 8, where he returns with a new
        // line.
        for (var day = 5; day <= 7; day++)
        {
            game.EndDay();
            game.Host.Seconds(2);
            Assert.False(stefan.Visible);
            game.OpenShop();
        }
        game.EndDay();
        game.Host.Seconds(2);
        Assert.True(stefan.Visible);
        Talk(game, stefan);
        Assert.Contains("Sell every book of a genre to complete it.", game.Host.Screen());
    }

    [Fact]
    public void AScriptedCharacterWaitsToTalkAndLeavesAfterEveryFourthChat()
    {
        var game = new TestGame();
        game.SetUpShop();
        var alice = game.Find<ScriptedNpc>();
        // Plays up to six days, waiting up to 30 s each time, until Alice can be talked to.
        for (var day = 0; day < 6 && !alice.CanInteract; day++)
        {
            game.OpenShop();
            game.EndDay();
            game.WaitFor(() => alice.CanInteract, 30);
        }
        Assert.True(alice.CanInteract);
        Assert.Equal("Alice", alice.CharacterName);
        game.WalkTo(new Vector2(1160, 200));
        game.Host.Seconds(1);

        // Each chat raises DialogueNumber by one. After the fourth she can no longer be talked to
        // and shows an emote.
        for (var chat = 1; chat <= 4; chat++)
        {
            Assert.True(alice.CanInteract);
            Talk(game, alice);
            Assert.Contains("Alice", game.Host.Screen());
            game.FinishDialog();
            Assert.Equal(chat + 1, alice.DialogueNumber);
        }
        Assert.False(alice.CanInteract);
        Assert.True(TestGame.Field<Sprite2D>(alice, "_emoteSprite").Visible);
    }
}
