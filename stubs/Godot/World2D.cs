// Stand-in for the Godot engine (GodotSharp): the 2D world. Shapes on areas and bodies, overlaps computed
// every physics frame, movement by velocity, straight-line navigation, mouse picking.
using System;
using System.Collections.Generic;
using System.Linq;
using Godot.Collections;

namespace Godot;

public partial class Shape2D : Resource { }
public partial class RectangleShape2D : Shape2D { public Vector2 Size { get; set; } = new(20, 20); }
public partial class CircleShape2D : Shape2D { public float Radius { get; set; } = 10; }

public partial class CollisionShape2D : Node2D
{
    public Shape2D Shape { get; set; }
    public bool Disabled { get; set; }

    internal Vector2[] GlobalPolygon() => Shape switch
    {
        RectangleShape2D r => new[] { new Vector2(-r.Size.X / 2, -r.Size.Y / 2), new Vector2(r.Size.X / 2, -r.Size.Y / 2), new Vector2(r.Size.X / 2, r.Size.Y / 2), new Vector2(-r.Size.X / 2, r.Size.Y / 2) }.Select(ToGlobal).ToArray(),
        CircleShape2D c => Enumerable.Range(0, 16).Select(i => ToGlobal(new Vector2(MathF.Cos(i * MathF.PI / 8), MathF.Sin(i * MathF.PI / 8)) * c.Radius)).ToArray(),
        _ => System.Array.Empty<Vector2>()
    };
}

public partial class CollisionPolygon2D : Node2D
{
    public Vector2[] Polygon { get; set; } = System.Array.Empty<Vector2>();
    public bool Disabled { get; set; }
    internal Vector2[] GlobalPolygon() => Polygon.Select(ToGlobal).ToArray();
}

public partial class CollisionObject2D : Node2D
{
    [Signal] public delegate void InputEventEventHandler(Node viewport, Godot.InputEvent @event, long shapeIdx);
    public bool InputPickable { get; set; }

    internal List<Vector2[]> Shapes() => GetChildren().Select<Node, Vector2[]>(c => c switch
    {
        CollisionShape2D { Disabled: false } s => s.GlobalPolygon(),
        CollisionPolygon2D { Disabled: false } p => p.GlobalPolygon(),
        _ => null
    }).Where(p => p is { Length: > 0 }).ToList();
}

public partial class PhysicsBody2D : CollisionObject2D { }
public partial class StaticBody2D : PhysicsBody2D { }

public partial class CharacterBody2D : PhysicsBody2D
{
    public Vector2 Velocity { get; set; }

    public bool MoveAndSlide()
    {
        GlobalPosition += Velocity * (float)World2D.PhysicsDelta;
        return false;
    }
}

/// <summary>A tile layer: here only a static body made of its collision shapes (children).</summary>
public partial class TileMapLayer : Node2D
{
    internal List<Vector2[]> Shapes() => GetChildren().OfType<CollisionPolygon2D>().Where(p => !p.Disabled).Select(p => p.GlobalPolygon()).ToList();
}

public partial class Area2D : CollisionObject2D
{
    [Signal] public delegate void BodyEnteredEventHandler(Node2D body);
    [Signal] public delegate void BodyExitedEventHandler(Node2D body);
    [Signal] public delegate void AreaEnteredEventHandler(Area2D area);
    [Signal] public delegate void AreaExitedEventHandler(Area2D area);

    public Area2D() => InputPickable = true;

    public bool Monitoring { get; set; } = true;
    public bool Monitorable { get; set; } = true;
    internal List<Node2D> Bodies = new();
    internal List<Area2D> Areas = new();

    public Array<Node2D> GetOverlappingBodies() => new(Bodies.Where(IsInstanceValid));
    public Array<Area2D> GetOverlappingAreas() => new(Areas.Where(IsInstanceValid));
    public bool OverlapsBody(Node body) => body is Node2D b && Bodies.Contains(b);
    public bool OverlapsArea(Node area) => area is Area2D a && Areas.Contains(a);
}

public partial class NavigationAgent2D : Node
{
    [Signal] public delegate void NavigationFinishedEventHandler();
    [Signal] public delegate void VelocityComputedEventHandler(Vector2 safeVelocity);

    private Vector2 _target;
    private Vector2 _velocity;
    internal bool Finished = true;

    public float TargetDesiredDistance { get; set; } = 10;
    public float PathDesiredDistance { get; set; } = 20;

    public Vector2 TargetPosition
    {
        get => _target;
        set
        {
            _target = value;
            Finished = false;
        }
    }

    public Vector2 Velocity
    {
        get => _velocity;
        set
        {
            _velocity = value;
            EmitSignal(SignalName.VelocityComputed, value);
        }
    }

    /// <summary>The target, or, when it lies in another navigation region, the start of a link from this
    /// region to that one (the path a navigation mesh with links would take).</summary>
    public Vector2 GetNextPathPosition()
    {
        if (GetParent() is not Node2D owner || GetTree() == null) return _target;
        var regions = GetTree().Root.PreOrder().OfType<NavigationRegion2D>().ToList();
        var from = regions.FirstOrDefault(r => r.Contains(owner.GlobalPosition));
        var to = regions.FirstOrDefault(r => r.Contains(_target));
        if (from == null || to == null || from == to) return _target;
        var link = GetTree().Root.PreOrder().OfType<NavigationLink2D>()
            .FirstOrDefault(l => l.Enabled && from.Contains(l.ToGlobal(l.StartPosition)) && to.Contains(l.ToGlobal(l.EndPosition)));
        return link == null ? _target : link.ToGlobal(link.StartPosition);
    }
    public bool IsNavigationFinished() => Finished;
    public bool IsTargetReachable() => true;

    internal void CheckArrival()
    {
        if (Finished || GetParent() is not Node2D owner) return;
        if (owner.GlobalPosition.DistanceTo(_target) > TargetDesiredDistance) return;
        Finished = true;
        EmitSignal(SignalName.NavigationFinished);
    }
}

public partial class NavigationPolygon : Resource
{
    private readonly List<Vector2[]> _outlines = new();
    public void AddOutline(Vector2[] outline) => _outlines.Add(outline);
    public int GetOutlineCount() => _outlines.Count;
    public Vector2[] GetOutline(int idx) => _outlines[idx];
}

public partial class NavigationLink2D : Node2D
{
    public bool Enabled { get; set; } = true;
    public bool Bidirectional { get; set; } = true;
    public Vector2 StartPosition { get; set; }
    public Vector2 EndPosition { get; set; }
}

public partial class NavigationRegion2D : Node2D
{
    [Signal] public delegate void BakeFinishedEventHandler();

    public NavigationPolygon NavigationPolygon { get; set; }
    internal bool Baking;
    internal ulong BakeFrame;

    public void BakeNavigationPolygon(bool onThread = true)
    {
        Baking = true;
        BakeFrame = SceneTree.Current.Frame;
    }

    public bool IsBaking() => Baking;

    internal bool Contains(Vector2 point)
    {
        if (NavigationPolygon == null) return false;
        for (var i = 0; i < NavigationPolygon.GetOutlineCount(); i++)
            if (Geometry2D.IsPointInPolygon(point, NavigationPolygon.GetOutline(i).Select(ToGlobal).ToArray())) return true;
        return false;
    }
}

public static class NavigationServer2D
{
    public delegate void MapChangedEventHandler(Rid map);
    public static event MapChangedEventHandler MapChanged;
    internal static void RaiseMapChanged()
    {
        foreach (var handler in MapChanged?.GetInvocationList() ?? System.Array.Empty<Delegate>())
            Node.SafeCall(() => ((MapChangedEventHandler)handler)(new Rid(1)));
    }

    internal static void Reset() => MapChanged = null;
}

internal static class World2D
{
    internal static double PhysicsDelta = 1.0 / 60;
    private static string _regions = "";

    internal static void Reset()
    {
        _regions = "";
        NavigationServer2D.Reset();
    }

    internal static void Step(SceneTree tree, double delta)
    {
        PhysicsDelta = delta;
        var nodes = tree.Root.PreOrder().ToList();
        var regions = string.Join(",", nodes.OfType<NavigationRegion2D>().Select(r => r.GetHashCode()));
        if (regions != _regions)
        {
            _regions = regions;
            NavigationServer2D.RaiseMapChanged();
        }
        foreach (var region in nodes.OfType<NavigationRegion2D>().Where(r => r.Baking && r.BakeFrame < tree.Frame))
        {
            region.Baking = false;
            region.EmitSignal(NavigationRegion2D.SignalName.BakeFinished);
        }

        var bodies = nodes.Where(n => n is PhysicsBody2D or TileMapLayer).Cast<Node2D>()
            .Select(b => (node: b, shapes: b is TileMapLayer t ? t.Shapes() : ((CollisionObject2D)b).Shapes())).ToList();
        var areas = nodes.OfType<Area2D>().Select(a => (node: a, shapes: a.Shapes())).ToList();
        foreach (var (area, shapes) in areas)
        {
            var newBodies = area.Monitoring ? bodies.Where(b => Overlap(shapes, b.shapes)).Select(b => b.node).ToList() : new List<Node2D>();
            var newAreas = area.Monitoring ? areas.Where(a => a.node != area && a.node.Monitorable && Overlap(shapes, a.shapes)).Select(a => a.node).ToList() : new List<Area2D>();
            var oldBodies = area.Bodies;
            var oldAreas = area.Areas;
            area.Bodies = newBodies;
            area.Areas = newAreas;
            foreach (var body in oldBodies.Except(newBodies).Where(GodotObject.IsInstanceValid).ToList())
                area.EmitSignal(Area2D.SignalName.BodyExited, body);
            foreach (var other in oldAreas.Except(newAreas).Where(GodotObject.IsInstanceValid).ToList())
                area.EmitSignal(Area2D.SignalName.AreaExited, other);
            foreach (var body in newBodies.Except(oldBodies).ToList())
                area.EmitSignal(Area2D.SignalName.BodyEntered, body);
            foreach (var other in newAreas.Except(oldAreas).ToList())
                area.EmitSignal(Area2D.SignalName.AreaEntered, other);
        }

        foreach (var agent in nodes.OfType<NavigationAgent2D>().Where(a => a.CanProcess()))
            agent.CheckArrival();
    }

    internal static void PickInput(SceneTree tree, InputEvent @event)
    {
        if (@event is not InputEventMouseButton mouse) return;
        foreach (var target in tree.Root.PreOrder().OfType<CollisionObject2D>().Where(o => o.InputPickable && o.CanProcess()).ToList())
        {
            var shapes = target.Shapes();
            for (var i = 0; i < shapes.Count; i++)
            {
                if (!Geometry2D.IsPointInPolygon(mouse.Position, shapes[i])) continue;
                target.EmitSignal(CollisionObject2D.SignalName.InputEvent, tree.Root, @event, i);
                break;
            }
        }
    }

    private static bool Overlap(List<Vector2[]> a, List<Vector2[]> b) => a.Any(pa => b.Any(pb => Overlap(pa, pb)));

    private static bool Overlap(Vector2[] a, Vector2[] b)
    {
        if (a.Any(p => Geometry2D.IsPointInPolygon(p, b)) || b.Any(p => Geometry2D.IsPointInPolygon(p, a))) return true;
        for (var i = 0; i < a.Length; i++)
            for (var j = 0; j < b.Length; j++)
                if (SegmentsCross(a[i], a[(i + 1) % a.Length], b[j], b[(j + 1) % b.Length])) return true;
        return false;
    }

    private static bool SegmentsCross(Vector2 p1, Vector2 p2, Vector2 q1, Vector2 q2)
    {
        static float Cross(Vector2 o, Vector2 a, Vector2 b) => (a.X - o.X) * (b.Y - o.Y) - (a.Y - o.Y) * (b.X - o.X);
        var d1 = Cross(q1, q2, p1);
        var d2 = Cross(q1, q2, p2);
        var d3 = Cross(p1, p2, q1);
        var d4 = Cross(p1, p2, q2);
        return d1 * d2 < 0 && d3 * d4 < 0;
    }
}
