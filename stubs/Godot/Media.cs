// Stand-in for the Godot engine (GodotSharp): audio, particles and animation as state, with the signals the
// game awaits (a sound's Finished after its length, a one-shot emission's Finished after its lifetime, an
// animation's AnimationFinished after its length).
using System.Collections.Generic;

namespace Godot;

public partial class AudioStreamPlayer : Node
{
    [Signal] public delegate void FinishedEventHandler();

    private double _position;
    public float VolumeDb { get; set; }
    public bool Playing { get; private set; }

    /// <summary>The length of the sound in seconds (0: it never ends by itself).</summary>
    public double Length { get; set; }

    public void Play(float fromPosition = 0)
    {
        Playing = true;
        _position = fromPosition;
    }

    public void Stop() => Playing = false;
    public bool IsPlaying() => Playing;

    internal override void ProcessInternal(double delta)
    {
        if (!Playing || Length <= 0) return;
        _position += delta;
        if (_position < Length) return;
        Playing = false;
        EmitSignal(SignalName.Finished);
    }
}

public partial class AudioStreamPlayer2D : Node2D
{
    public float VolumeDb { get; set; }
    public bool Playing { get; private set; }
    /// <summary>
    /// This stub ignores fromPosition and the sound never stops by itself, unlike Godot, which
    /// starts playback at that position and stops when a non-looping stream reaches its end.
    /// </summary>
    public void Play(float fromPosition = 0) => Playing = true;
    public void Stop() => Playing = false;
    public bool IsPlaying() => Playing;
}

public partial class CpuParticles2D : Node2D
{
    [Signal] public delegate void FinishedEventHandler();

    private bool _emitting;
    private double _elapsed;
    public bool OneShot { get; set; }
    public double Lifetime { get; set; } = 1;
    public int Amount { get; set; } = 8;
    public Texture2D Texture { get; set; }
    public Color Color { get; set; } = Colors.White;
    public float ScaleAmountMin { get; set; } = 1;
    public float ScaleAmountMax { get; set; } = 1;
    public float InitialVelocityMin { get; set; }
    public float InitialVelocityMax { get; set; }

    public bool Emitting
    {
        get => _emitting;
        set
        {
            _emitting = value;
            _elapsed = 0;
        }
    }

    internal override void ProcessInternal(double delta)
    {
        if (!_emitting || !OneShot) return;
        _elapsed += delta;
        if (_elapsed < Lifetime) return;
        _emitting = false;
        EmitSignal(SignalName.Finished);
    }
}

/// <summary>The animations a player or sprite knows, with their lengths in seconds (a scene would hold them).</summary>
public static class AnimationLengths
{
    public static double Default { get; set; } = 1;
}

public partial class AnimationMixer : Node
{
    [Signal] public delegate void AnimationFinishedEventHandler(StringName animName);
}

public partial class AnimationPlayer : AnimationMixer
{
    private double _left;
    public Dictionary<string, double> Animations { get; } = new();
    public StringName CurrentAnimation { get; private set; } = "";

    /// <summary>
    /// customBlend, customSpeed and fromEnd are ignored in this stub, whereas in Godot customSpeed
    /// scales the playback rate and so also the time until AnimationFinished.
    /// </summary>
    public void Play(StringName name = null, double customBlend = -1, float customSpeed = 1, bool fromEnd = false)
    {
        CurrentAnimation = name ?? CurrentAnimation;
        _left = Animations.GetValueOrDefault(CurrentAnimation, AnimationLengths.Default);
    }

    public void Stop(bool keepState = false) => CurrentAnimation = "";
    public bool IsPlaying() => !string.IsNullOrEmpty(CurrentAnimation);

    internal override void ProcessInternal(double delta)
    {
        if (!IsPlaying()) return;
        _left -= delta;
        if (_left > 0) return;
        var finished = CurrentAnimation;
        CurrentAnimation = "";
        EmitSignal(SignalName.AnimationFinished, finished);
    }
}

public partial class AnimationNodeStateMachinePlayback : Resource
{
    public StringName CurrentNode { get; private set; } = "";
    /// <summary>
    /// Travel switches CurrentNode at once here, unlike Godot, which moves along the state
    /// machine's path over the following frames.
    /// </summary>
    public void Travel(StringName toNode, bool resetOnTeleport = true) => CurrentNode = toNode;
}

public partial class AnimationTree : AnimationMixer
{
    public AnimationTree() => Set("parameters/playback", new AnimationNodeStateMachinePlayback());
}

public partial class AnimatedSprite2D : Node2D
{
    [Signal] public delegate void AnimationFinishedEventHandler();

    private double _left;
    private bool _playing;
    public int Frame { get; set; }
    public StringName Animation { get; set; } = "default";
    public Vector2 Offset { get; set; }

    /// <summary>Looping animations never finish; the others emit AnimationFinished after their length.</summary>
    public HashSet<string> LoopingAnimations { get; } = new();

    public void Play(StringName name = null, float customSpeed = 1, bool fromEnd = false)
    {
        Animation = name ?? Animation;
        _playing = true;
        _left = AnimationLengths.Default;
    }

    public void Stop() => _playing = false;
    public bool IsPlaying() => _playing;

    internal override void ProcessInternal(double delta)
    {
        if (!_playing || LoopingAnimations.Contains(Animation)) return;
        _left -= delta;
        if (_left > 0) return;
        _playing = false;
        EmitSignal(SignalName.AnimationFinished);
    }
}
