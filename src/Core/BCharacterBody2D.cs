/*
 * Base class for characters. It finds the autoload nodes under /root on first use and caches them,
 * reads the animation state machine playback once ready, turns the idle animation toward a vector
 * or a direction, and carries the name and portrait that DialogManager shows. CreateTimer adds
 * one-shot timers that start by themselves as children.
 */
using Godot;

/// <summary>
/// By inheriting from BCharacterBody2D you also include access to singleton like global data AND all useful plugins.
/// </summary>
public partial class BCharacterBody2D : CharacterBody2D
{
    private Global _global;
    private UiStateManager _uiStateManager;
    private SoundPlayer _soundPlayer;
    /// <summary>
    /// GetNode with an absolute path needs this node to be inside the tree on the first access;
    /// later accesses reuse the cached field.
    /// </summary>
    public SoundPlayer SoundPlayer => _soundPlayer ??= (SoundPlayer)GetNode("/root/SoundPlayer");
    public Global Global => _global ??= (Global)GetNode("/root/Global");
    public UiStateManager UiStateManager => _uiStateManager ??= (UiStateManager)GetNode("/root/UiStateManager");

    [Export] protected AnimationTree _animationTree;
    [Export] public CharacterComposition CharacterComposition;
    protected AnimationNodeStateMachinePlayback _stateMachinePlayback;

    public string CharacterName { get; set; }
    public PortraitData Portrait { get; set; }

    public enum Direction
    {
        Up,
        Down,
        Left,
        Right
    }

    public class PortraitData
    {
        public Texture2D Skin { get; }
        public Texture2D Hairstyle { get; }
        public Texture2D Eyes { get; }
        public Texture2D Accessory { get; }

        public PortraitData(Texture2D body, Texture2D hairStyle, Texture2D eyes, Texture2D accessory)
        {
            Skin = body;
            Hairstyle = hairStyle;
            Eyes = eyes;
            Accessory = accessory;
        }

        public PortraitData(Texture2D portrait)
        {
            Skin = portrait;
        }
    }

    public override void _Ready()
    {
        // Needs _animationTree set in the scene; a subclass that overrides _Ready must call this,
        // or the playback stays null.
        _stateMachinePlayback = (AnimationNodeStateMachinePlayback)_animationTree.Get("parameters/playback");
    }

    public void LookDirection(Vector2 direction)
    {
        _animationTree.Set("parameters/Idle/blend_position", direction);
    }

    public void LookDirection(Direction direction)
    {
        // Down is also the fallback for any value other than the three listed.
        LookDirection(direction switch
        {
            Direction.Up => Vector2.Up,
            Direction.Left => Vector2.Left,
            Direction.Right => Vector2.Right,
            _ => Vector2.Down
        });
    }

    protected virtual BTimer CreateTimer(int waitTime)
    {
        return CreateTimer((float)waitTime);
    }

    protected virtual BTimer CreateTimer(float waitTime)
    {
        // Autostart begins counting when the timer enters the tree, which happens at AddChild if
        // the character is already in the tree.
        var timer = new BTimer() { WaitTime = waitTime, OneShot = true, Autostart = true };
        AddChild(timer);
        return timer;
    }
}
