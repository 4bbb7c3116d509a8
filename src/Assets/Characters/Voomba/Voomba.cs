/*
 * Drives a Godot 2D robot that vacuums the shop's rubbish piles. On the first navigation map
 * change it picks the nearest pile, walks there with the NavigationAgent2D, cleans for a timed
 * interval with a fading vacuum sound, then moves on to the next pile. When no piles remain it
 * walks back to its station, waits five seconds and starts again. `_state` chooses what
 * `_PhysicsProcess` does each frame, while `_intention` chooses what happens when navigation
 * finishes. `Instantiate` must supply the station before the first map change, because
 * `ReturnToStation` reads `_station`. Only the global position is saved and restored.
 */
using Godot;
using System;
using System.Linq;

public partial class Voomba : BCharacterBody2D, ISaveAble
{
    /// <summary>
    /// Multiplies `_movementSpeed`. `IncreaseMovementSpeed` sets it to 2, so the speed goes from 10
    /// to 20.
    /// </summary>
    private float _movementSpeedModifier = 1f;
    private float _movementSpeed = 10f;
    /// <summary>
    /// Divides the 5-second clean time: 1 gives 5 s, and 2 (after `IncreaseCleanUpSpeed`) gives 2.5
    /// s.
    /// </summary>
    private float _cleaningSpeed = 1f;
    [Export] NavigationAgent2D _navigationAgent;
    [Export] private AudioStreamPlayer2D _vacuumSound;
    protected Vector2 _offScreenWaitingPosition;
    private State _state;
    private Intention _intention;
    public bool IsFrozen;
    private VoombaStation _station;
    
    public override void _Ready()
    {
        base._Ready();
        _stateMachinePlayback = (AnimationNodeStateMachinePlayback)_animationTree.Get("parameters/playback");
        _navigationAgent.NavigationFinished += ArrivedAtDestination;
        // The cleaning loop is only started once a map change is reported, not here in `_Ready`.
        NavigationServer2D.MapChanged += HandleMapChanged;
    }

    private void HandleMapChanged(Rid map)
    {
        LoadSaveData();
        // Unsubscribes itself, so later map changes do not start a second concurrent cleaning
        // loop.
        NavigationServer2D.MapChanged -= HandleMapChanged;
    }

    public override void _PhysicsProcess(double delta)
    {
        switch (_state)
        {
            case State.Walk:
                Walk();
                break;
            case State.Cleaning:
                Cleaning();
                break;
            case State.None:
                break;
            case State.Wait:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    private void Cleaning() => _stateMachinePlayback.Travel("Cleaning", true);

    /// <summary>
    /// Each case falls through with goto to `None`, so every arrival emits
    /// `ArrivedAtWalkDestination` after its intention-specific action.
    /// </summary>
    private void ArrivedAtDestination()
    {
        switch (_intention)
        {
            case Intention.ToClean:
                InitiateCleaning();
                goto case Intention.None;
            case Intention.ReturnToStation:
                Recharge();
                goto case Intention.None;
            case Intention.None:
                EmitSignal(SignalName.ArrivedAtWalkDestination);
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }


    /// <summary>
    /// Runs after arriving at the station. It waits five seconds, then looks for rubbish again,
    /// which closes the loop.
    /// </summary>
    private async void Recharge()
    {
        var timer = CreateTimer(5);
        await ToSignal(timer, Timer.SignalName.Timeout);
        InitiateCleaning();
    }

    private async void InitiateCleaning()
    {
        var rubbishes = Global.Level.Shop.RubbishManager.GetRubbishPiles();
        if (rubbishes.Any())
        {
            var currentTarget = rubbishes.OrderBy(x => x.GlobalPosition.DistanceTo(GlobalPosition)).First();
            // Only a pile closer than 16 units counts as reached. A farther pile is walked to in
            // the branch below instead.
            if (currentTarget.GlobalPosition.DistanceTo(GlobalPosition) < 16f)
            {
                _state = State.Cleaning;
                var time = 5 / _cleaningSpeed;
                var timer = CreateTimer(time);
                _vacuumSound.VolumeDb = -100;
                _vacuumSound.Play();
                Tween tween = CreateTween();
                // The sound fades in over 0.5 s. The chained fade-out waits `time` − 1 s and lasts
                // 0.5 s. With `time` = 5 it starts at 4.5 s and ends at 5 s, matching the timer,
                // and then the callback stops playback.
                tween.TweenProperty(_vacuumSound, new NodePath("volume_db"), -10, .5d);
                tween.Chain().TweenProperty(_vacuumSound, new NodePath("volume_db"), -100, .5d).SetDelay(time - 1);
                tween.Chain().TweenCallback(Callable.From(() => { _vacuumSound.Stop(); }));
                await ToSignal(timer, Timer.SignalName.Timeout);
                // The pile may have been freed during the wait. In that case the list is fetched
                // fresh rather than finishing a dead node.
                if (!IsInstanceValid(currentTarget))
                {
                    rubbishes = Global.Level.Shop.RubbishManager.GetRubbishPiles();
                }
                else
                {
                    rubbishes.Remove(currentTarget);
                    currentTarget.FinishedCleaning(false);
                }

                _state = State.Walk;
            }

            if (rubbishes.Any())
            {
                var newTarget = rubbishes.OrderBy(x => x.GlobalPosition.DistanceTo(GlobalPosition)).First();
                _navigationAgent.TargetPosition = newTarget.GlobalPosition;
                _intention = Intention.ToClean;
                _state = State.Walk;
            }
            else
            {
                ReturnToStation();
            }
        }
        else
        {
            ReturnToStation();
        }
    }

    private void ReturnToStation()
    {
        _navigationAgent.TargetPosition = _station.VoombaGlobalWaitPosition;
        _intention = Intention.ReturnToStation;
        _state = State.Walk;
    }

    protected void Wait()
    {
        Velocity = Vector2.Zero;
        _stateMachinePlayback.Travel("Idle", true);
        _state = State.Wait;
        LookDirection(Vector2.Down);
    }

    private void Walk()
    {
        // A zero target position is treated as no target having been set yet.
        if (_navigationAgent.TargetPosition == Vector2.Zero || _navigationAgent.IsNavigationFinished() || IsFrozen)
        {
            return;
        }

        var direction = ((_navigationAgent.GetNextPathPosition() - GlobalPosition).Normalized()) *
                        _movementSpeed * _movementSpeedModifier;
        if (IsFrozen)
        {
            Velocity = Vector2.Zero;
        }
        else
        {
            Velocity = direction;
        }

        // Both blend positions are set so the cleaning animation faces the same way as the last
        // walk.
        var lookDirection = Velocity.Normalized();
        _animationTree.Set("parameters/Run/blend_position", lookDirection);
        _animationTree.Set("parameters/Cleaning/blend_position", lookDirection);
        _stateMachinePlayback.Travel("Run", true);

        MoveAndSlide();
    }

    public void Save(Godot.Collections.Dictionary globalSaveData)
    {
    }

    public void LoadSaveData()
    {
        InitiateCleaning();
    }

    internal void Instantiate(VoombaStation voombaStation, Godot.Collections.Dictionary voombaSaveData = null)
    {
        _station = voombaStation;
        Load(voombaSaveData);
    }

    /// <summary>
    /// Sets a fixed value rather than doubling, so repeated calls leave it at 2.
    /// </summary>
    internal void IncreaseCleanUpSpeed()
    {
        _cleaningSpeed = 2;
        
    }
    internal void IncreaseMovementSpeed()
    {
        _movementSpeedModifier = 2;
    }

    /// <summary>
    /// A null dictionary, as from a new station, leaves the node at its scene position.
    /// </summary>
    private void Load(Godot.Collections.Dictionary voombaSaveData)
    {
        if (voombaSaveData == null)
        {
            return;
        }

        float loadedPositionX = (float)voombaSaveData["x"].AsDouble();
        float loadedPositionY = (float)voombaSaveData["y"].AsDouble();
        GlobalPosition = new Vector2(loadedPositionX, loadedPositionY);
    }

    /// <summary>
    /// The coordinates are stored as floats under "x" and "y", which `Load` reads back as doubles.
    /// </summary>
    internal Godot.Collections.Dictionary GetSave()
    {
        return new Godot.Collections.Dictionary()
        {
            { "x", GlobalPosition.X },
            { "y", GlobalPosition.Y },
        };
    }

    /// <summary>
    /// Decides what `ArrivedAtDestination` does when the navigation agent finishes its path.
    /// </summary>
    public enum Intention
    {
        None,
        ToClean,
        ReturnToStation
    }

    /// <summary>
    /// `Walk` moves each physics frame, `Cleaning` plays the cleaning animation, and `None` and
    /// `Wait` do nothing.
    /// </summary>
    public enum State
    {
        None,
        Wait,
        Walk,
        Cleaning
    }

    [Signal]
    public delegate void ArrivedAtWalkDestinationEventHandler();
}
