/*
 * Tracks an inspiration value clamped to 0 to 100 and drives its on-screen meter. GainInspiration
 * ignores gains until a letter has been picked up and the tutorial is finished. It then plays a
 * lightbulb pop, slides the meter in, adds the amount after a half-second delay, and slides the
 * meter out once a five-second timer runs out; gains inside that window only reset the timer.
 * Reaching 100 for the first time emits UnlockWorkstation once. Save and Load round-trip the value
 * and both flags.
 */
using Godot;

//Deals with the inspiration resource
public partial class InspirationMeter : BNode
{
    [Export] private ProgressBar _progressBar = null!;
    [Export] private Sprite2D _lightbulbSprite = null!;
    [Export] private TextureRect _meterLightbulb = null!;
    [Export] private Texture2D _lightbulbTexture = null!;
    [Export] private Texture2D _litLightBulbTexture = null!;

    public int InspirationAmount => _inspirationAmount;

    public bool HasPickedUpFirstLetter { get; private set; }

    private bool _hasPreviouslyReachedFullMeter;
    private int _inspirationAmount;
    private Vector2 _startingPosition;
    private float _offScreenX;
    private Tween _currentTween = null!;
    private SceneTreeTimer _timer = null!;

    public override void _Ready()
    {
        // A zero X scale hides the popup lightbulb until a gain animates it to full size.
        _lightbulbSprite.Scale = new Vector2(0, 1);
        _startingPosition = _progressBar.Position;
        // Moves the bar left by its width plus its starting X: at X 20 with width 200 it parks at
        // -220, so its right edge sits at -20.
        _offScreenX = -(_progressBar.Position.X + _progressBar.Size.X);

        _progressBar.Position = new Vector2(_offScreenX, _progressBar.Position.Y);

        CheckInspirationMeterLightbulb();
    }
    
    //Increases the inspiration meter amount
    public async void GainInspiration(int amount, bool isFromLetter = false)
    {
        // Non-letter gains are dropped until a letter has been found; the first letter sets the
        // flag and emits FoundFirstLetter.
        if (!isFromLetter && !HasPickedUpFirstLetter)
        {
            return;
        }

        if (isFromLetter && !HasPickedUpFirstLetter)
        {
            HasPickedUpFirstLetter = true;
            Global.EventBus.EmitSignal(EventBus.SignalName.FoundFirstLetter);
        }

        // During the tutorial the letter flag above is still recorded, but nothing is added until
        // the tutorial is finished.
        if (Global.Level.Stefan.NextTutorial < Stefan.Tutorial.Finished)
        {
            return;
        }

        var tween = CreateTween();

        // The popup grows, then floats up 10 pixels while fading out; the callback resets scale,
        // colour and offset so the next gain can replay it.
        tween.TweenProperty(_lightbulbSprite, "scale",
            new Vector2(1, 1), 0.2).SetTrans(Tween.TransitionType.Elastic);
        tween.Chain()
            .TweenProperty(_lightbulbSprite, "offset", new Vector2(0, -10), 0.4).SetTrans(Tween.TransitionType.Quart);
        tween.TweenProperty(_lightbulbSprite, "modulate", new Color("ffffff00"), 0.4);

        tween.Chain().TweenCallback(Callable.From(() =>
        {
            _lightbulbSprite.Scale = new Vector2(0, 1);
            _lightbulbSprite.Modulate = Colors.White;
            _lightbulbSprite.Offset = new Vector2(0, 0);
        }));
        
        SoundPlayer.InspirationGained();

        // While the meter is already shown, a new gain only restarts the five-second countdown and
        // adds its amount, so the slide-in and the await below run once per visible period.
        if (_timer != null && _timer.TimeLeft > 0)
        {
            _timer.SetTimeLeft(5);
            IncreaseInspirationMeter(amount);
            return;
        }
        
        _currentTween?.Kill();
        _currentTween = CreateTween();
        _timer = GetTree().CreateTimer(5);
        
        _currentTween.Chain().TweenProperty(_progressBar, "position",
            _startingPosition,
            0.4).SetTrans(Tween.TransitionType.Quad);
        // The amount is added only after the slide-in finishes.
        _currentTween.Chain().TweenCallback(Callable.From(() => { IncreaseInspirationMeter(amount); }));

        // Resumes here when the timer expires, which later gains may have pushed back.
        await ToSignal(_timer, SceneTreeTimer.SignalName.Timeout);
        
        _currentTween = CreateTween();
        _currentTween.Chain().TweenProperty(_progressBar, "position",
            new Vector2(_offScreenX, _progressBar.Position.Y),
            0.4).SetTrans(Tween.TransitionType.Quad);
        // Clearing the timer after the slide-out makes the next gain start a fresh show cycle.
        _currentTween.Chain().TweenCallback(Callable.From(() => { _timer = null!; }));
    }

    //Procedurally increases the amount in the meter
    //Will stop if it reaches cap
    private async void IncreaseInspirationMeter(int amount)
    {
        // After a half-second wait, a meter already at 100 skips both the addition and the sound;
        // for example, 95 plus 10 clamps to 100.
        await ToSignal(GetTree().CreateTimer(0.5), Timer.SignalName.Timeout);

        if (_inspirationAmount != 100)
        {
            _inspirationAmount = Mathf.Clamp(_inspirationAmount + amount, 0, 100);

            SoundPlayer.StartIncreaseInspirationMeter();

            CheckInspirationMeterLightbulb();
        }

        // The flag keeps UnlockWorkstation from firing again after the meter drops and refills,
        // and it is saved so a reload keeps it.
        if (_inspirationAmount == 100 && !_hasPreviouslyReachedFullMeter)
        {
            Global.EventBus.EmitSignal(EventBus.SignalName.UnlockWorkstation);
            _hasPreviouslyReachedFullMeter = true;
        }

        // The bar eases to the new value instead of jumping.
        CreateTween().TweenProperty(_progressBar, "value", _inspirationAmount, 0.6)
            .SetTrans(Tween.TransitionType.Back);
    }

    private void CheckInspirationMeterLightbulb()
    {
        if (_inspirationAmount == 100)
        {
            _meterLightbulb.Texture = _litLightBulbTexture;
            return;
        }

        _meterLightbulb.Texture = _lightbulbTexture;
    }

    public void ShowMeter()
    {
        CheckInspirationMeterLightbulb();
        CreateTween().Chain().TweenProperty(_progressBar, "position",
            _startingPosition,
            0.4).SetTrans(Tween.TransitionType.Quad);
    }

    public void HideMeter()
    {
        CreateTween().TweenProperty(_progressBar, "position",
            new Vector2(_offScreenX, _progressBar.Position.Y),
            0.4);
    }

    public async void LoseInspiration(int amount)
    {
        await ToSignal(GetTree().CreateTimer(0.5), Timer.SignalName.Timeout);
        
        // Losing more than is held leaves 0, never a negative amount.
        _inspirationAmount = Mathf.Clamp(_inspirationAmount - amount, 0, 100);
        CheckInspirationMeterLightbulb();
        
        CreateTween().TweenProperty(_progressBar, "value", _inspirationAmount, 0.6)
            .SetTrans(Tween.TransitionType.Back);
    }

    public Godot.Collections.Dictionary Save()
    {
        return new Godot.Collections.Dictionary()
        {
            {"_inspirationAmount", _inspirationAmount},
            {"HasPickedUpFirstLetter", HasPickedUpFirstLetter},
            {"_hasPreviouslyReachedFullMeter", _hasPreviouslyReachedFullMeter}
        };
    }

    public void Load(Godot.Collections.Dictionary data)
    {
        // Keys must match those written by Save; the bar value is set directly without animation.
        _inspirationAmount = data["_inspirationAmount"].AsInt32();
        HasPickedUpFirstLetter = data["HasPickedUpFirstLetter"].AsBool();
        _hasPreviouslyReachedFullMeter = data["_hasPreviouslyReachedFullMeter"].AsBool();
        
        CheckInspirationMeterLightbulb();
        
        _progressBar.Value = _inspirationAmount;
    }
}
