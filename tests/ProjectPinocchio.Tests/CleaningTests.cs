/*
 * Checks that rubbish appears only while the shop is open, that the player cleans it by holding an
 * input, and that the Voomba cleans on its own and can be upgraded and reset from its station
 * menu. Rubbish lists the current piles from the shop's RubbishManager. Drop instances a rubbish
 * scene under that manager at a given spot, without waiting for a spawn.
 */
using Godot;
using Xunit;

namespace ProjectPinocchio.Tests;

public class CleaningTests
{
    private static List<Rubbish> Rubbish(TestGame game) => game.Global.Level.Shop.RubbishManager.GetRubbishPiles().ToList();

    private static Rubbish Drop(TestGame game, Vector2 at)
    {
        var rubbish = ResourceLoader.Load<PackedScene>(Scenes.Rubbish).Instantiate<Rubbish>();
        game.Global.Level.Shop.RubbishManager.AddChild(rubbish);
        rubbish.GlobalPosition = at;
        return rubbish;
    }

    [Fact]
    public void RubbishAppearsWhileOpenAndHoldingCleansIt()
    {
        var game = new TestGame();
        game.SetUpShop();
        // Forty seconds with the shop closed must produce no piles.
        game.Host.Seconds(40);
        Assert.Empty(Rubbish(game));

        game.OpenShop();
        game.WalkTo(new Vector2(1160, 120));
        Assert.True(game.WaitFor(() => Rubbish(game).Count > 0, 180));
        var rubbish = Rubbish(game)[0];
        // A spawned pile already sits where GetFixedRubbishGlobalPosition would snap it.
        Assert.True(game.Global.Level.Shop.GetFixedRubbishGlobalPosition(rubbish.GlobalPosition) == rubbish.GlobalPosition);
        game.WalkTo(rubbish.GlobalPosition);

        // A one-second hold is not enough: the pile survives and the player is not working. A new
        // press opens the cleaning screen, and about 3.2 s later the pile is gone, the success
        // sound plays and control returns.
        game.Host.Hold("hold_interaction", 1);
        Assert.True(GodotObject.IsInstanceValid(rubbish));
        Assert.False(game.Player.IsWorking);
        game.Host.Press("hold_interaction");
        Assert.Equal(UiStateManager.State.CleaningScreen, game.Ui.CurrentState);
        Assert.Contains("Cleaning...", game.Host.Screen());
        game.Host.Seconds(3.2);
        Assert.False(GodotObject.IsInstanceValid(rubbish));
        Assert.True(TestGame.Field<AudioStreamPlayer>(game.Find<SoundPlayer>(), "_success").Playing);
        Assert.False(game.Player.IsWorking);
        Assert.True(game.Ui.CanPlayerMove());
        game.Host.Release("hold_interaction");
    }

    [Fact]
    public void TheVoombaCleansAndItsStationUpgradesIt()
    {
        var game = new TestGame();
        game.SetUpShop();
        game.Global.EventBus.EmitSignal(EventBus.SignalName.UnlockVoomba);
        game.Host.Frames(2);
        game.Click("Close");
        game.Host.Frames(2);
        // Placing the station creates exactly one Voomba as its child.
        var station = game.Place("Voomba Station", new Vector2(1040, 60));
        var voomba = station.GetChildren().OfType<Voomba>().Single();
        game.Host.Seconds(2);

        var rubbish = Drop(game, new Vector2(1250, 150));
        // The Voomba must remove the dropped pile within 40 s and end up within 16 px of it.
        Assert.True(game.WaitFor(() => !GodotObject.IsInstanceValid(rubbish), 40));
        Assert.True(voomba.GlobalPosition.DistanceTo(new Vector2(1250, 150)) < 16);

        game.WalkTo(new Vector2(1040, 80));
        game.Host.Tap("gamepad_interact");
        Assert.Equal(UiStateManager.State.VoombaMenu, game.Ui.CurrentState);
        var money = game.Player.AccountBalance;
        // The cleaning upgrade costs 500 and sets _cleaningSpeed to 2. With the balance cut to
        // 100, the movement upgrade is refused, so the money and _movementSpeedModifier (1) are
        // unchanged.
        game.Click("Upgrade Clean Up Speed");
        Assert.Equal(money - 500, game.Player.AccountBalance);
        Assert.Equal(2f, TestGame.Field<float>(voomba, "_cleaningSpeed"));
        game.Player.ReduceMoney(game.Player.AccountBalance - 100);
        game.Click("Upgrade Movement Speed");
        Assert.Equal(100, game.Player.AccountBalance);
        Assert.Equal(1f, TestGame.Field<float>(voomba, "_movementSpeedModifier"));

        // Reset replaces the Voomba with a new instance that keeps the upgraded cleaning speed of
        // 2.
        game.Click("Reset");
        game.Host.Frames(2);
        var fresh = station.GetChildren().OfType<Voomba>().Single(GodotObject.IsInstanceValid);
        Assert.NotSame(voomba, fresh);
        Assert.Equal(2f, TestGame.Field<float>(fresh, "_cleaningSpeed"));
    }
}
