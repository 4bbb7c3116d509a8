// Stand-in for the Godot engine (GodotSharp): nodes, the scene tree and its main loop, timers, tweens.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Godot.Collections;

namespace Godot;

public partial class RefCounted : GodotObject { }

public partial class Resource : RefCounted
{
    public string ResourcePath { get; set; } = "";
}

public partial class Node : GodotObject
{
    [Signal] public delegate void ReadyEventHandler();

    public enum ProcessModeEnum { Inherit, Pausable, WhenPaused, Always, Disabled }
    public enum InternalMode { Disabled, Front, Back }

    private readonly List<Node> _children = new();
    private readonly HashSet<string> _groups = new();
    private Node _parent;
    private SceneTree _tree;
    private bool _readyNotified;
    private static long _nextId;

    public StringName Name { get; set; } = "";
    public string SceneFilePath { get; set; } = "";
    public ProcessModeEnum ProcessMode { get; set; }

    public virtual void _EnterTree() { }
    public virtual void _Ready() { }
    public virtual void _Process(double delta) { }
    public virtual void _PhysicsProcess(double delta) { }
    public virtual void _Input(InputEvent @event) { }

    internal virtual void OnReadyInternal() { }
    internal virtual void ProcessInternal(double delta) { }

    public SceneTree GetTree() => _tree;
    public bool IsInsideTree() => _tree != null;
    public Node GetParent() => _parent;
    public T GetParent<T>() where T : class => (T)(object)_parent;
    public Node GetChild(int index) => _children[index];

    public Array<Node> GetChildren(bool includeInternal = false) => new(_children);
    internal List<Node> Children => _children;

    /// <summary>
    /// forceReadableName and the internal mode are ignored, so every child is appended as an
    /// ordinary one; Godot can place internal children before or after the others and keeps them
    /// out of GetChildren unless includeInternal is true.
    /// </summary>
    public void AddChild(Node node, bool forceReadableName = false, InternalMode @internal = InternalMode.Disabled)
    {
        // This stub throws when the node already has a parent, while Godot prints an error and
        // leaves the node where it is.
        if (node._parent != null) throw new InvalidOperationException($"{node.Name} already has a parent");
        if (string.IsNullOrEmpty(node.Name) || _children.Any(c => c.Name == node.Name))
            node.Name = $"@{node.GetType().Name}@{Interlocked.Increment(ref _nextId)}";
        node._parent = this;
        _children.Add(node);
        if (_tree != null)
        {
            node.PropagateEnterTree(_tree);
            if (_readyNotified) node.PropagateReady();
        }
    }

    public void RemoveChild(Node node)
    {
        // Removing a node that is not a child returns silently here; Godot reports an error.
        if (!_children.Remove(node)) return;
        node._parent = null;
        // Leaving the tree here only clears the tree reference down the branch, with no _ExitTree
        // callback and no exit signals, unlike Godot.
        if (node._tree != null) node.PropagateExitTree();
    }

    internal void PropagateEnterTree(SceneTree tree)
    {
        _tree = tree;
        SafeCall(_EnterTree);
        tree.EmitSignal(SceneTree.SignalName.NodeAdded, this);
        foreach (var child in _children.ToList()) child.PropagateEnterTree(tree);
    }

    internal void PropagateReady()
    {
        var first = !_readyNotified;
        _readyNotified = true;
        foreach (var child in _children.ToList()) child.PropagateReady();
        if (!first || IsFreed) return;
        SafeCall(_Ready);
        OnReadyInternal();
        EmitSignal(SignalName.Ready);
    }

    private void PropagateExitTree()
    {
        foreach (var child in _children.ToList()) child.PropagateExitTree();
        if (this is CollisionObject2D or TileMapLayer) World2D.LeaveTree((Node2D)this);
        _tree = null;
    }

    internal static void SafeCall(Action action)
    {
        try
        {
            action();
        }
        catch (Exception e)
        {
            GD.PrintErr($"ERROR: {e}");
        }
    }

    public bool HasNode(NodePath path) => FindNode(path) != null;

    public Node GetNode(NodePath path)
    {
        var node = FindNode(path);
        if (node == null) GD.PrintErr($"ERROR: Node not found: \"{path}\" (relative to \"{Name}\").");
        return node;
    }

    public T GetNode<T>(NodePath path) where T : class => (T)(object)GetNode(path);
    public Node GetNodeOrNull(NodePath path) => FindNode(path);

    private Node FindNode(string path)
    {
        Node current = this;
        if (path.StartsWith('/'))
        {
            current = _tree?.Root;
            if (current == null) return null;
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 0 || parts[0] != current.Name) return null;
            path = string.Join('/', parts.Skip(1));
        }
        foreach (var part in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            current = part switch
            {
                "." => current,
                ".." => current._parent,
                _ => current._children.FirstOrDefault(c => c.Name == part)
            };
            if (current == null) return null;
        }
        return current;
    }

    public void AddToGroup(StringName group, bool persistent = false) => _groups.Add(group);
    internal bool IsInGroup(StringName group) => _groups.Contains(group);
    public Array<StringName> GetGroups() => new(_groups.Select(g => new StringName(g)));

    public void QueueFree() => SceneTree.QueueDelete(this);

    internal void Free()
    {
        if (IsFreed) return;
        _parent?.RemoveChild(this);
        MarkFreed();
    }

    private void MarkFreed()
    {
        IsFreed = true;
        foreach (var child in _children) child.MarkFreed();
    }

    public Tween CreateTween() => SceneTree.Current.AddTween(new Tween(this));

    internal bool CanProcess()
    {
        if (_tree == null || IsFreed) return false;
        var mode = ProcessMode;
        for (var node = _parent; mode == ProcessModeEnum.Inherit && node != null; node = node._parent) mode = node.ProcessMode;
        return mode switch
        {
            ProcessModeEnum.Disabled => false,
            ProcessModeEnum.Always => true,
            ProcessModeEnum.WhenPaused => _tree.Paused,
            _ => !_tree.Paused
        };
    }

    internal List<Node> PreOrder()
    {
        var result = new List<Node>();
        var stack = new Stack<Node>();
        stack.Push(this);
        while (stack.Count > 0)
        {
            var node = stack.Pop();
            result.Add(node);
            for (var i = node._children.Count - 1; i >= 0; i--) stack.Push(node._children[i]);
        }
        return result;
    }

    public override string ToString() => $"{Name}:<{GetType().Name}>";
}

public partial class Viewport : Node
{
    public bool GuiDisableInput { get; set; }
    internal Control FocusOwner;
    public Control GuiGetFocusOwner() => IsInstanceValid(FocusOwner) && FocusOwner.IsInsideTree() ? FocusOwner : null;
}

public partial class Window : Viewport { }

public partial class MainLoop : GodotObject { }

public static class Engine
{
    public static MainLoop GetMainLoop() => SceneTree.Current;
}

/// <summary>Runs async continuations on the main loop, as Godot's does; an exception is printed, not fatal.</summary>
public sealed class GodotSynchronizationContext : SynchronizationContext
{
    private readonly Queue<(SendOrPostCallback, object)> _queue = new();
    public override void Post(SendOrPostCallback d, object state) { lock (_queue) _queue.Enqueue((d, state)); }
    public override void Send(SendOrPostCallback d, object state) => d(state);

    public void ExecutePending()
    {
        while (true)
        {
            (SendOrPostCallback callback, object state) item;
            lock (_queue)
            {
                if (_queue.Count == 0) return;
                item = _queue.Dequeue();
            }
            Node.SafeCall(() => item.callback(item.state));
        }
    }
}

public partial class SceneTree : MainLoop
{
    [Signal] public delegate void NodeAddedEventHandler(Node node);
    [Signal] public delegate void ProcessFrameEventHandler();
    [Signal] public delegate void PhysicsFrameEventHandler();

    public static SceneTree Current { get; private set; }
    internal static readonly Queue<Action> Deferred = new();
    private static readonly List<Node> DeleteQueue = new();

    private readonly List<SceneTreeTimer> _timers = new();
    private readonly List<Tween> _tweens = new();
    private readonly Queue<InputEvent> _inputQueue = new();

    public SceneTree()
    {
        Current = this;
        Deferred.Clear();
        DeleteQueue.Clear();
        World2D.Reset();
        Input.Reset();
        Root = new Window { Name = "root" };
        Root.PropagateEnterTree(this);
        Root.PropagateReady();
        SynchronizationContext.SetSynchronizationContext(Context);
    }

    public Window Root { get; }
    public bool Paused { get; set; }
    public ulong Frame { get; private set; }
    public bool QuitRequested { get; private set; }
    public int ExitCode { get; private set; }
    public GodotSynchronizationContext Context { get; } = new();

    public void Quit(int exitCode = 0)
    {
        QuitRequested = true;
        ExitCode = exitCode;
    }

    public Array<Node> GetNodesInGroup(StringName group) => new(Root.PreOrder().Where(n => n.IsInGroup(group)));

    public SceneTreeTimer CreateTimer(double timeSec, bool processAlways = true, bool processInPhysics = false, bool ignoreTimeScale = false)
    {
        var timer = new SceneTreeTimer(timeSec, processAlways, processInPhysics);
        _timers.Add(timer);
        return timer;
    }

    public Tween CreateTween() => AddTween(new Tween(null));

    internal Tween AddTween(Tween tween)
    {
        _tweens.Add(tween);
        return tween;
    }

    internal static void QueueDelete(Node node)
    {
        if (!DeleteQueue.Contains(node)) DeleteQueue.Add(node);
    }

    /// <summary>Queues an input event for the next frame (the stand-in's devices).</summary>
    public void PushInput(InputEvent @event) => _inputQueue.Enqueue(@event);

    /// <summary>Runs one frame: input, physics, process, deferred calls, async continuations, deletions.</summary>
    public void Iterate(double delta)
    {
        Frame++;
        while (_inputQueue.Count > 0)
        {
            var @event = _inputQueue.Dequeue();
            Input.ParseInputEvent(@event, Frame);
            foreach (var node in Enumerable.Reverse(Root.PreOrder()))
                if (node.CanProcess()) Node.SafeCall(() => node._Input(@event));
            World2D.PickInput(this, @event);
        }

        // Physics runs exactly once per Iterate, with the same delta as processing, unlike Godot,
        // which steps physics at its own fixed rate.
        EmitSignal(SignalName.PhysicsFrame);
        World2D.Step(this, delta);
        foreach (var node in Root.PreOrder())
            if (node.CanProcess()) Node.SafeCall(() => node._PhysicsProcess(delta));
        StepTimers(delta, true);
        Flush();

        EmitSignal(SignalName.ProcessFrame);
        foreach (var node in Root.PreOrder())
        {
            if (!node.CanProcess()) continue;
            Node.SafeCall(() => node._Process(delta));
            Node.SafeCall(() => node.ProcessInternal(delta));
        }
        StepTimers(delta, false);
        foreach (var tween in _tweens.ToList())
        {
            if (tween.Step(delta)) continue;
            _tweens.Remove(tween);
        }
        Flush();
        foreach (var node in DeleteQueue.ToList()) node.Free();
        DeleteQueue.Clear();
    }

    private void StepTimers(double delta, bool physics)
    {
        foreach (var timer in _timers.ToList())
        {
            if (timer.ProcessInPhysics != physics || (Paused && !timer.ProcessAlways)) continue;
            timer.TimeLeft -= delta;
            if (timer.TimeLeft > 0) continue;
            _timers.Remove(timer);
            timer.EmitSignal(SceneTreeTimer.SignalName.Timeout);
        }
    }

    private void Flush()
    {
        while (Deferred.Count > 0) Node.SafeCall(Deferred.Dequeue());
        Context.ExecutePending();
        while (Deferred.Count > 0) Node.SafeCall(Deferred.Dequeue());
    }
}

public partial class SceneTreeTimer : RefCounted
{
    [Signal] public delegate void TimeoutEventHandler();

    internal SceneTreeTimer(double time, bool processAlways, bool processInPhysics)
    {
        TimeLeft = time;
        ProcessAlways = processAlways;
        ProcessInPhysics = processInPhysics;
    }

    internal bool ProcessAlways { get; }
    internal bool ProcessInPhysics { get; }
    public double TimeLeft { get; set; }
    public void SetTimeLeft(double time) => TimeLeft = time;
}

public partial class Timer : Node
{
    [Signal] public delegate void TimeoutEventHandler();

    public double WaitTime { get; set; } = 1;
    public bool OneShot { get; set; }
    public bool Autostart { get; set; }
    public double TimeLeft { get; private set; }
    private bool _running;

    public void Start(double timeSec = -1)
    {
        if (timeSec > 0) WaitTime = timeSec;
        TimeLeft = WaitTime;
        _running = true;
    }

    public void Stop()
    {
        _running = false;
        TimeLeft = 0;
    }

    public bool IsStopped() => !_running;

    internal override void OnReadyInternal()
    {
        if (Autostart) Start();
    }

    /// <summary>
    /// A Timer here always counts down in the process step; Godot's ProcessCallback setting, which
    /// can move it to the physics step, has no counterpart here.
    /// </summary>
    internal override void ProcessInternal(double delta)
    {
        if (!_running) return;
        TimeLeft -= delta;
        if (TimeLeft > 0) return;
        if (OneShot) Stop();
        else TimeLeft += WaitTime;
        EmitSignal(SignalName.Timeout);
    }
}

public abstract partial class Tweener : RefCounted
{
    internal double Delay;
    internal bool Started;
    internal abstract bool Update(double time);
    internal virtual void Reset() => Started = false;
}

public partial class PropertyTweener : Tweener
{
    private readonly GodotObject _target;
    private readonly string _property;
    private readonly Variant _final;
    private readonly double _duration;
    private Variant _initial;

    internal PropertyTweener(GodotObject target, string property, Variant final, double duration)
    {
        _target = target;
        _property = property;
        _final = final;
        _duration = duration;
    }

    public PropertyTweener SetDelay(double delay) { Delay = delay; return this; }
    /// <summary>
    /// The transition type is ignored, so every property tweener here moves linearly, unlike Godot,
    /// which eases along the chosen curve.
    /// </summary>
    public PropertyTweener SetTrans(Tween.TransitionType trans) => this;

    internal override bool Update(double time)
    {
        var local = time - Delay;
        if (local < 0) return false;
        if (!GodotObject.IsInstanceValid(_target)) return true;
        if (!Started)
        {
            Started = true;
            _initial = _target.Get(_property);
        }
        var ratio = _duration <= 0 ? 1 : Math.Min(1, local / _duration);
        _target.Set(_property, Interpolate(_initial, _final, (float)ratio));
        return ratio >= 1;
    }

    private static Variant Interpolate(Variant from, Variant to, float t)
    {
        if (t >= 1) return to;
        return (from.Obj, to.Obj) switch
        {
            (Vector2 a, Vector2 b) => a + (b - a) * t,
            (Color a, Color b) => new Color(Mathf.Lerp(a.R, b.R, t), Mathf.Lerp(a.G, b.G, t), Mathf.Lerp(a.B, b.B, t), Mathf.Lerp(a.A, b.A, t)),
            (double or int or long, double or int or long) => from.AsDouble() + (to.AsDouble() - from.AsDouble()) * t,
            _ => from
        };
    }
}

public partial class CallbackTweener : Tweener
{
    private readonly Callable _callback;
    internal CallbackTweener(Callable callback) => _callback = callback;

    internal override bool Update(double time)
    {
        if (time < Delay) return false;
        if (!Started)
        {
            Started = true;
            _callback.Call();
        }
        return true;
    }
}

public partial class Tween : RefCounted
{
    public enum TransitionType { Linear, Sine, Quint, Quart, Quad, Expo, Elastic, Cubic, Circ, Bounce, Back, Spring }

    private readonly Node _bound;
    private readonly List<List<Tweener>> _steps = new();
    private bool _parallel;
    private bool _chainNext;
    private int _loops = 1;
    private int _loopsDone;
    private float _speed = 1;
    private int _current;
    private double _time;
    private bool _running = true;
    private bool _killed;

    internal Tween(Node bound) => _bound = bound;

    private T Append<T>(T tweener) where T : Tweener
    {
        if (_steps.Count == 0 || !_parallel || _chainNext) _steps.Add(new List<Tweener>());
        _chainNext = false;
        _steps[^1].Add(tweener);
        return tweener;
    }

    public PropertyTweener TweenProperty(GodotObject @object, NodePath property, Variant finalVal, double duration) =>
        Append(new PropertyTweener(@object, property, finalVal, duration));

    public CallbackTweener TweenCallback(Callable callback) => Append(new CallbackTweener(callback));

    public Tween Chain() { _chainNext = true; return this; }
    public Tween SetParallel(bool parallel = true) { _parallel = parallel; return this; }
    public Tween SetLoops(int loops = 0) { _loops = loops; return this; }
    public Tween SetSpeedScale(float speed) { _speed = speed; return this; }
    public void Stop() { _running = false; _current = 0; _time = 0; }
    public void Kill() => _killed = true;

    /// <summary>Advances the tween; false once it is finished or killed.</summary>
    internal bool Step(double delta)
    {
        if (_killed || (_bound != null && !GodotObject.IsInstanceValid(_bound))) return false;
        if (!_running) return true;
        var canProcess = _bound != null ? _bound.IsInsideTree() && _bound.CanProcess() : !SceneTree.Current.Paused;
        if (!canProcess) return true;
        if (_steps.Count == 0) return false;
        _time += delta * _speed;
        var loopStart = _loopsDone;
        while (_current < _steps.Count)
        {
            var done = true;
            foreach (var tweener in _steps[_current])
                if (!tweener.Update(_time)) done = false;
            if (_killed) return false;
            if (!done) return true;
            _current++;
            _time = 0;
            if (_current < _steps.Count) continue;
            _loopsDone++;
            if (_loops != 0 && _loopsDone >= _loops) return false;
            _current = 0;
            foreach (var tweener in _steps.SelectMany(s => s)) tweener.Reset();
            if (_loopsDone > loopStart) return true;
        }
        return true;
    }
}
