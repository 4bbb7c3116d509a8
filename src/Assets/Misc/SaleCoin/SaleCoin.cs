/*
 * Plays a small coin burst whenever the player's account balance rises. On each increase that does
 * not come from a load, five coin sprites spawn 0.1 s apart at this node's position, drift 30
 * pixels up while fading out, and then free themselves.
 */
using Godot;
using System;

[Godot.ScriptPathAttribute("res://Assets/Misc/SaleCoin/SaleCoin.cs")]
public partial class SaleCoin : BNode{
	[Export] private PackedScene _coinScene;

    private int _lastBalance = 100;

    public override void _Ready()
    {
        Global.EventBus.AccountBalanceChanged += HandleBalanceChanged;
    }

    /// <summary>
    /// Being async void, the awaits between coins do not hold up the event, so an increase during a
    /// burst starts a second loop that runs alongside the first.
    /// </summary>
    private async void HandleBalanceChanged(bool isIncreased, bool isLoad)
    {
        _lastBalance = Global.Player.AccountBalance;

        // Balance changes caused by loading, and any decreases, spawn no coins.
        if (isLoad) return;
        if (isIncreased == false) return;
        
        for (var i = 0; i < 5; i++)
        {
            await ToSignal(GetTree().CreateTimer(0.1d), SceneTreeTimer.SignalName.Timeout);
            var moneyIcon = _coinScene.Instantiate<AnimatedSprite2D>();
            AddChild(moneyIcon);
            moneyIcon.GlobalPosition = GlobalPosition;
            
            var destination = moneyIcon.GlobalPosition + new Vector2(0, -30);

            var tween = GetTree().CreateTween();
            tween.SetParallel();
            tween.Chain().TweenProperty(moneyIcon, "global_position", destination, 1.0d)
                .SetTrans(Tween.TransitionType.Quad);
            // The fade runs in parallel with the 1.0 s rise and lasts 1.2 s, so the chained
            // callback below frees each coin after about 1.2 s.
            tween.TweenProperty(moneyIcon, "modulate", new Color("ffffff00"), 1.2d)
                .SetTrans(Tween.TransitionType.Cubic);

            tween.Chain().TweenCallback(Callable.From(() =>
            {
                moneyIcon.QueueFree();
            }));

        }
    }
}
