/*
 * Runs a timed chat minigame for up to four NPCs. Open freezes the NPCs, binds each to a bar and
 * shows the begin screen. The start button activates the visible bars and starts a one-shot timer
 * of GameTime seconds, and _Process copies the time left into the slider and label each frame.
 * When the timer fires, every active bar that succeeded sends its NPC toward the shop, and a
 * success or failure sound plays. After two seconds the window closes, which unfreezes the NPCs
 * and releases the UI state; cancel closes it at once.
 */
using Godot;
using System;
using System.Linq;

public partial class CustomerChatGame : BControl, IUiContext
{
    [Export] private Button _startButton;
    [Export] private Button _cancelButton;
    [Export] private Control _beginScreen;
    [Export] private Control _mainGameControl;
    [Export] private CustomerChatBar _oneBar;
    [Export] private CustomerChatBar _twoBar;
    [Export] private CustomerChatBar _threeBar;
    [Export] private CustomerChatBar _fourBar;
    [Export] private HSlider _timeSlider;
    [Export] private Label _timeLabel;

    /// <summary>
    /// Keeps the bars in order so that NPC i from Open is bound to bar i; filled in _Ready.
    /// </summary>
    private Godot.Collections.Array<CustomerChatBar> _bars = new();
    private Timer _gameTimer;
    private bool _isActive;
    private Godot.Collections.Array<RandomNpc> _npcs;

    private const int GameTime = 5;

    public override void _Ready()
    {
        _bars = new Godot.Collections.Array<CustomerChatBar>()
        {
            _oneBar,
            _twoBar,
            _threeBar,
            _fourBar
        };
        // One-shot, so Timeout fires once per round; HandleStartGame starts it.
        _gameTimer = new Timer()
        {
            OneShot = true,
            Autostart = false,
            WaitTime = GameTime
        };
        AddChild(_gameTimer);
        _startButton.ButtonDown += HandleStartGame;
        _cancelButton.ButtonDown += HandleCancelButton;
        Visible = false;
        _beginScreen.Visible = false;
        _mainGameControl.Visible = false;
        _gameTimer.Timeout += HandleGameFinished;
    }

    public override void _Process(double delta)
    {
        // Runs only while the timer is going, so the zeroed display set in HandleGameFinished
        // stays after the round.
        if (!_gameTimer.IsStopped())
        {
            _timeSlider.Value = _gameTimer.TimeLeft;
            _timeLabel.Text = $"{_gameTimer.TimeLeft:F2}s";
        }
    }

    private async void HandleGameFinished()
    {
        SoundPlayer.StopMiniGameMusic();
        _timeSlider.Value = 0;
        _timeLabel.Text = "0s";
        _isActive = false;
        var wonOne = false;
        // A round counts as won only through bars that were active, but GameEnded is called on
        // every bar.
        foreach (var bar in _bars)
        {
            if (bar.IsActive && bar.IsSuccess())
            {
                wonOne = true;
                bar.Npc.InitiateWalkToShopIntention();
            }
            bar.GameEnded();
        }
        
        if (wonOne)
        {
            SoundPlayer.Success();
        }
        else
        {
            SoundPlayer.Failure();
        }

        // Waits two seconds of physics-frame time so the result stays on screen before the bars
        // hide and the window closes.
        await ToSignal(GetTree().CreateTimer(2, processInPhysics:true), SceneTreeTimer.SignalName.Timeout);
        
        foreach (var bar in _bars)
        {
            bar.Hide();
        }
        CloseContext();
    }

    private void HandleButtonPressed(VSlider slider)
    {
        // Presses outside a running round change nothing; each accepted press raises the slider by
        // 60.
        if (!_isActive)
        {
            return;
        }
        
        slider.Value += 60;
    }

    public void Open(Godot.Collections.Array<RandomNpc> npcs)
    {
        // An empty list returns before any NPC is frozen or the window is shown.
        if (!npcs.Any())
        {
            return;
        }

        // Keeps at most four NPCs, one per bar; with six NPCs only the first four are frozen and
        // bound.
        _npcs = npcs.Take(4).ToGodotArray();
        foreach (var npc in _npcs)
        {
            npc.Freeze();
        }

        // Every bar is hidden before binding, so a bar with no NPC this round stays hidden and
        // HandleStartGame's visibility check skips it.
        foreach (var bar in _bars)
        {
            bar.Hide();
        }

        for (var i = _npcs.Count - 1; i >= 0; i--)
        {
            _bars[i].Initiate(_npcs[i]);
        }
            
        UiStateManager.OpenMenu(this, UiStateManager.State.CustomerChatWindow, true);
        Visible = true;
        _beginScreen.Visible = true;
        _mainGameControl.Visible = true;
        // Resets the time display to the full GameTime, so with 5 the label reads "5s".
        _timeSlider.MaxValue = GameTime;
        _timeSlider.Value = GameTime;
        _timeLabel.Text = GameTime.ToString() + "s";
        
        _startButton.GrabFocus();
    }

    private void HandleCancelButton()
    {
        CloseContext();
    }

    private void HandleStartGame()
    {
        SoundPlayer.StartMiniGameMusic();
        _beginScreen.Visible = false;
        _mainGameControl.Visible = true;
        _isActive = true;
        foreach (var bar in _bars)
        {
            if (bar.Visible)
            {
                bar.Activate();
            }
        }
        _gameTimer.Start();
    }

    public void CloseContext()
    {
        SoundPlayer.StopMiniGameMusic();
        // Both cancel and the finished round come through here, so the NPCs frozen in Open are
        // unfrozen either way.
        foreach (var npc in _npcs)
        {
            npc.Unfreeze();
        }

        Visible = false;
        UiStateManager.ClosedMenu();
    }
}
