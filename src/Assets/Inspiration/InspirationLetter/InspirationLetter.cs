/*
 * Shows one random 32-pixel letter cut from a horizontal strip and loops a squash tween on it.
 * When a Player enters, the letter plays a shrink-and-rise outro, frees itself and grants
 * inspiration.
 */
using Godot;

public partial class InspirationLetter : BArea
{
    [Export] private Sprite2D _mainSprite;
    [Export] private Texture2D _allLettersTexture;

    private Tween _mainTween;

    public override void _Ready()
    {
        // Counts the 32-pixel frames; a 160-pixel strip gives 5, and the inclusive RandRange picks
        // 0 to 4.
        var wide = _allLettersTexture.GetWidth() / 32;
        var randomIndex = GD.RandRange(0, wide - 1);

        var newLetterTexture = new AtlasTexture();
        newLetterTexture.Atlas = _allLettersTexture;
        newLetterTexture.Region = new Rect2(randomIndex * 32, 0, 32, 32);
        _mainSprite.Texture = newLetterTexture;
        _mainTween = CreateTween();
        // Zero loops makes the tween repeat forever.
        _mainTween.SetLoops(0);
        _mainTween.Chain().TweenProperty(_mainSprite, "scale", new Vector2(1.2f, 0.9f), 0.5f);
        _mainTween.Chain().TweenProperty(_mainSprite, "scale", new Vector2(0.9f, 1.2f), 0.5f);

        BodyEntered += HandleBodyEntered;
    }

    private void HandleBodyEntered(Node2D body)
    {
        if (body is Player player)
        {
            _mainTween.Stop();
            // Stops the looping scale tween so it does not fight the outro tween.
            _mainTween.Kill();
            var outroTween = CreateTween();
            outroTween.SetParallel();
            outroTween.TweenProperty(_mainSprite, "scale", new Vector2(0, 1), 0.3f).SetTrans(Tween.TransitionType.Cubic);
            outroTween.TweenProperty(_mainSprite, "offset", new Vector2(0, -32), 0.3f).SetTrans(Tween.TransitionType.Cubic);
            // Chain waits for both parallel steps before freeing the node.
            outroTween.Chain().TweenCallback(Callable.From(QueueFree));

            player.InspirationMeter.GainInspiration(10, true);
        }
    }
}
