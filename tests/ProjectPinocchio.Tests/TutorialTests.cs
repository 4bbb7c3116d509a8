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
        Assert.False(game.Ui.CanPlayerMove());
        game.FinishDialog();
        Assert.Equal(Stefan.Tutorial.StepOne, stefan.NextTutorial);
        Assert.Contains("Hint: Open Build Menu", game.Host.Screen());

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
        game.Order(2);
        game.Host.Seconds(2);
        Assert.Equal(Stefan.Tutorial.StepTwo, stefan.NextTutorial);
        Assert.Equal(UiStateManager.State.None, game.Ui.CurrentState);
    }
}
