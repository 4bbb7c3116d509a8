/*
 * Keeps the HUD labels current: money is redrawn when the event bus reports a balance change and
 * once after ready, while day and time are re-read from the level's time manager every frame. A
 * notification replaces the label text and is hidden three seconds later unless a newer one
 * arrived meanwhile.
 */
using Godot;

/// <summary>
/// Shows the money, the day, the time and each notification for a few seconds.
/// </summary>
public partial class Hud : BControl
{
    [Export] private Label _moneyLabel;
    [Export] private Label _dayLabel;
    [Export] private Label _timeLabel;
    [Export] private Label _notificationLabel;

    private int _notificationCount;

    public override void _Ready()
    {
        _notificationLabel.Visible = false;
        Global.EventBus.AccountBalanceChanged += (_, _) => UpdateMoney();
        Global.EventBus.FireNotification += ShowNotification;
        CallDeferred(MethodName.UpdateMoney);
    }

    public override void _Process(double delta)
    {
        var timeManager = Global.Level.TimeManager;
        _dayLabel.Text = $"Day {timeManager.GetCurrentDay()}";
        _timeLabel.Text = timeManager.GetCurrentTimeString();
    }

    private void UpdateMoney()
    {
        _moneyLabel.Text = $"£{Global.Player.AccountBalance}";
    }

    private async void ShowNotification(string text)
    {
        // Each call takes a new number. If A shows and then B shows a second later, A's timer ends
        // with the count at 2 and leaves B showing until B's own timer hides it.
        var notification = ++_notificationCount;
        _notificationLabel.Text = text;
        _notificationLabel.Visible = true;
        await ToSignal(GetTree().CreateTimer(3, true), SceneTreeTimer.SignalName.Timeout);
        if (notification == _notificationCount)
        {
            _notificationLabel.Visible = false;
        }
    }
}
