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

    /// <summary>
    /// Only the global origin and scale are applied to the points, so a rotated node's rectangle
    /// stays axis-aligned here. Godot applies the node's full transform. A circle is also
    /// approximated here by a 16-point outline.
    /// </summary>
    internal Vector2[] GlobalPolygon() => Shape switch
    {
        RectangleShape2D r => Transform(new[] { new Vector2(-r.Size.X / 2, -r.Size.Y / 2), new Vector2(r.Size.X / 2, -r.Size.Y / 2), new Vector2(r.Size.X / 2, r.Size.Y / 2), new Vector2(-r.Size.X / 2, r.Size.Y / 2) }),
        CircleShape2D c => Transform(Enumerable.Range(0, 16).Select(i => new Vector2(MathF.Cos(i * MathF.PI / 8), MathF.Sin(i * MathF.PI / 8)) * c.Radius).ToArray()),
        _ => System.Array.Empty<Vector2>()
    };

    internal Shape GlobalShape()
    {
        var points = GlobalPolygon();
        var (origin, scale) = GlobalTransform();
        return Shape switch
        {
            RectangleShape2D => new Shape(points) { IsRect = true },
            CircleShape2D c => new Shape(points) { Center = origin, Radius = c.Radius * Math.Max(scale.X, scale.Y) },
            _ => new Shape(points)
        };
    }

    internal Vector2[] Transform(Vector2[] points)
    {
        var (origin, scale) = GlobalTransform();
        var result = new Vector2[points.Length];
        for (var i = 0; i < points.Length; i++) result[i] = origin + scale * points[i];
        return result;
    }
}

public partial class CollisionPolygon2D : Node2D
{
    public Vector2[] Polygon { get; set; } = System.Array.Empty<Vector2>();
    public bool Disabled { get; set; }
    internal Vector2[] GlobalPolygon()
    {
        var (origin, scale) = GlobalTransform();
        var result = new Vector2[Polygon.Length];
        for (var i = 0; i < Polygon.Length; i++) result[i] = origin + scale * Polygon[i];
        return result;
    }
}

public partial class CollisionObject2D : Node2D
{
    [Signal] public delegate void InputEventEventHandler(Node viewport, Godot.InputEvent @event, long shapeIdx);
    public bool InputPickable { get; set; }

    internal List<Shape> Shapes() => Children.Select(c => c switch
    {
        CollisionShape2D { Disabled: false } s => s.GlobalShape(),
        CollisionPolygon2D { Disabled: false } p => new Shape(p.GlobalPolygon()),
        _ => null
    }).Where(p => p is { Points.Length: > 0 }).ToList();
}

public partial class PhysicsBody2D : CollisionObject2D { }
public partial class StaticBody2D : PhysicsBody2D { }

public partial class CharacterBody2D : PhysicsBody2D
{
    public Vector2 Velocity { get; set; }

    /// <summary>
    /// This only adds Velocity times the physics delta to the position and always returns false,
    /// with no collision or sliding. Godot's MoveAndSlide stops at colliders, slides along them and
    /// returns true after a collision.
    /// </summary>
    public bool MoveAndSlide()
    {
        GlobalPosition += Velocity * (float)World2D.PhysicsDelta;
        return false;
    }
}

/// <summary>A tile layer: here only a static body made of its collision shapes (children).</summary>
public partial class TileMapLayer : Node2D
{
    internal List<Shape> Shapes() => Children.OfType<CollisionPolygon2D>().Where(p => !p.Disabled).Select(p => new Shape(p.GlobalPolygon())).ToList();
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
        var regions = World2D.Regions;
        var from = regions.FirstOrDefault(r => r.Contains(owner.GlobalPosition));
        var to = regions.FirstOrDefault(r => r.Contains(_target));
        if (from == null || to == null || from == to) return _target;
        var link = World2D.Links
            .FirstOrDefault(l => l.Enabled && from.Contains(l.ToGlobal(l.StartPosition)) && to.Contains(l.ToGlobal(l.EndPosition)));
        return link == null ? _target : link.ToGlobal(link.StartPosition);
    }
    public bool IsNavigationFinished() => Finished;
    /// <summary>Whether the target lies in the agent's region or in one a link reaches (true when no region holds either).</summary>
    public bool IsTargetReachable()
    {
        if (GetParent() is not Node2D owner) return true;
        var from = World2D.Regions.FirstOrDefault(r => r.Contains(owner.GlobalPosition));
        var to = World2D.Regions.FirstOrDefault(r => r.Contains(_target));
        return from == null || to == null || from == to ||
               World2D.Links.Any(l => l.Enabled && from.Contains(l.ToGlobal(l.StartPosition)) && to.Contains(l.ToGlobal(l.EndPosition)));
    }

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
    public Vector2 StartPosition { get; set; }
    public Vector2 EndPosition { get; set; }
}

public partial class NavigationRegion2D : Node2D
{
    [Signal] public delegate void BakeFinishedEventHandler();

    public NavigationPolygon NavigationPolygon { get; set; }
    internal bool Baking;
    internal ulong BakeFrame;

    /// <summary>
    /// No mesh is built here and onThread is ignored. This only marks the region as baking, and the
    /// physics step of a later frame clears the flag and emits BakeFinished. Godot actually bakes
    /// navigation polygons from the outlines and source geometry.
    /// </summary>
    public void BakeNavigationPolygon(bool onThread = true)
    {
        Baking = true;
        BakeFrame = SceneTree.Current.Frame;
    }

    public bool IsBaking() => Baking;

    internal bool Contains(Vector2 point)
    {
        // Tests the point against the raw outlines, whereas Godot navigates on the baked polygons.
        // A region here therefore counts as navigable whether or not it was ever baked.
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
        // Every handler gets a fixed Rid(1), rather than the RID of the map that changed as in
        // Godot.
        foreach (var handler in MapChanged?.GetInvocationList() ?? System.Array.Empty<Delegate>())
            Node.SafeCall(() => ((MapChangedEventHandler)handler)(new Rid(1)));
    }

    internal static void Reset() => MapChanged = null;
}

/// <summary>A shape in global coordinates: its outline, its bounding box, and what it is (an axis-aligned
/// rectangle or a circle are tested exactly; any other outline as a polygon).</summary>
internal sealed class Shape
{
    public readonly Vector2[] Points;
    public readonly float MinX = float.MaxValue, MinY = float.MaxValue, MaxX = float.MinValue, MaxY = float.MinValue;
    public bool IsRect;
    public Vector2 Center;
    public float Radius;

    public Shape(Vector2[] points)
    {
        Points = points;
        foreach (var p in points)
        {
            MinX = Math.Min(MinX, p.X); MinY = Math.Min(MinY, p.Y);
            MaxX = Math.Max(MaxX, p.X); MaxY = Math.Max(MaxY, p.Y);
        }
    }
}

internal static class World2D
{
    internal static double PhysicsDelta = 1.0 / 60;
    internal static List<NavigationRegion2D> Regions = new();
    internal static List<NavigationLink2D> Links = new();
    private static List<Area2D> _areas = new();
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
        Regions = nodes.OfType<NavigationRegion2D>().ToList();
        Links = nodes.OfType<NavigationLink2D>().ToList();
        var regions = string.Join(",", Regions.Select(r => r.GetHashCode()));
        if (regions != _regions)
        {
            _regions = regions;
            NavigationServer2D.RaiseMapChanged();
        }
        var baked = nodes.OfType<NavigationRegion2D>().Where(r => r.Baking && r.BakeFrame < tree.Frame).ToList();
        foreach (var region in baked)
        {
            region.Baking = false;
            region.EmitSignal(NavigationRegion2D.SignalName.BakeFinished);
        }
        if (baked.Count > 0) NavigationServer2D.RaiseMapChanged();

        var objects = new List<(Node2D node, Shapes shapes)>();
        foreach (var node in nodes)
        {
            if (node is TileMapLayer t) objects.Add((t, new Shapes(t.Shapes())));
            else if (node is PhysicsBody2D or Area2D) objects.Add(((Node2D)node, new Shapes(((CollisionObject2D)node).Shapes())));
        }
        _areas = objects.Select(o => o.node).OfType<Area2D>().ToList();
        var grid = new System.Collections.Generic.Dictionary<(int, int), List<int>>();
        for (var i = 0; i < objects.Count; i++)
            foreach (var cell in objects[i].shapes.Cells())
            {
                if (!grid.TryGetValue(cell, out var list)) grid[cell] = list = new List<int>();
                list.Add(i);
            }

        // Overlaps come from shape geometry alone, and collision layers and masks play no part
        // here. Godot only reports objects whose layer matches the area's mask.
        for (var i = 0; i < objects.Count; i++)
        {
            if (objects[i].node is not Area2D area) continue;
            var shapes = objects[i].shapes;
            var newBodies = new List<Node2D>();
            var newAreas = new List<Area2D>();
            if (area.Monitoring)
            {
                var candidates = new HashSet<int>();
                foreach (var cell in shapes.Cells())
                    if (grid.TryGetValue(cell, out var list)) candidates.UnionWith(list);
                var ordered = candidates.ToList();
                ordered.Sort();
                foreach (var j in ordered)
                {
                    if (j == i || !objects[j].node.IsInsideTree() || !Overlap(shapes, objects[j].shapes)) continue;
                    if (objects[j].node is Area2D other) { if (other.Monitorable) newAreas.Add(other); }
                    else newBodies.Add(objects[j].node);
                }
            }
            var oldBodies = area.Bodies;
            var oldAreas = area.Areas;
            area.Bodies = newBodies;
            area.Areas = newAreas;
            if (oldBodies.Count == newBodies.Count && oldAreas.Count == newAreas.Count && oldBodies.SequenceEqual(newBodies) && oldAreas.SequenceEqual(newAreas)) continue;
            var newBodySet = newBodies.ToHashSet();
            var newAreaSet = newAreas.ToHashSet();
            var oldBodySet = oldBodies.ToHashSet();
            var oldAreaSet = oldAreas.ToHashSet();
            foreach (var body in oldBodies.Where(b => !newBodySet.Contains(b) && GodotObject.IsInstanceValid(b)).ToList())
                area.EmitSignal(Area2D.SignalName.BodyExited, body);
            foreach (var other in oldAreas.Where(a => !newAreaSet.Contains(a) && GodotObject.IsInstanceValid(a)).ToList())
                area.EmitSignal(Area2D.SignalName.AreaExited, other);
            foreach (var body in newBodies.Where(b => !oldBodySet.Contains(b)).ToList())
                area.EmitSignal(Area2D.SignalName.BodyEntered, body);
            foreach (var other in newAreas.Where(a => !oldAreaSet.Contains(a)).ToList())
                area.EmitSignal(Area2D.SignalName.AreaEntered, other);
        }

        foreach (var agent in nodes.OfType<NavigationAgent2D>().Where(a => a.CanProcess()))
            agent.CheckArrival();
    }

    /// <summary>As in Godot, a body or area that leaves the tree exits the areas it overlaps, while it is still valid.</summary>
    internal static void LeaveTree(Node2D node)
    {
        foreach (var area in _areas.Where(a => a.IsInsideTree()).ToList())
        {
            if (area.Bodies.Remove(node)) area.EmitSignal(Area2D.SignalName.BodyExited, node);
            if (node is Area2D other && area.Areas.Remove(other)) area.EmitSignal(Area2D.SignalName.AreaExited, other);
        }
    }

    /// <summary>
    /// Only mouse button events reach the InputEvent signal here, while Godot also sends mouse
    /// motion events to it.
    /// </summary>
    internal static void PickInput(SceneTree tree, InputEvent @event)
    {
        if (@event is not InputEventMouseButton mouse) return;
        foreach (var target in tree.Root.PreOrder().OfType<CollisionObject2D>().Where(o => o.InputPickable && o.CanProcess()).ToList())
        {
            var shapes = target.Shapes();
            for (var i = 0; i < shapes.Count; i++)
            {
                if (!Geometry2D.IsPointInPolygon(mouse.Position, shapes[i].Points)) continue;
                target.EmitSignal(CollisionObject2D.SignalName.InputEvent, tree.Root, @event, i);
                break;
            }
        }
    }

    /// <summary>An object's shapes in global coordinates, with their bounding box.</summary>
    private sealed class Shapes
    {
        public readonly List<Shape> Polygons;
        public readonly float MinX = float.MaxValue, MinY = float.MaxValue, MaxX = float.MinValue, MaxY = float.MinValue;

        private const float Cell = 64;

        public IEnumerable<(int, int)> Cells()
        {
            if (Polygons.Count == 0) yield break;
            for (var x = (int)MathF.Floor(MinX / Cell); x <= (int)MathF.Floor(MaxX / Cell); x++)
                for (var y = (int)MathF.Floor(MinY / Cell); y <= (int)MathF.Floor(MaxY / Cell); y++)
                    yield return (x, y);
        }

        public Shapes(List<Shape> polygons)
        {
            Polygons = polygons;
            foreach (var p in polygons)
            {
                MinX = Math.Min(MinX, p.MinX); MinY = Math.Min(MinY, p.MinY);
                MaxX = Math.Max(MaxX, p.MaxX); MaxY = Math.Max(MaxY, p.MaxY);
            }
        }
    }

    private static bool Overlap(Shapes a, Shapes b) =>
        a.Polygons.Count > 0 && b.Polygons.Count > 0 && a.MinX <= b.MaxX && b.MinX <= a.MaxX && a.MinY <= b.MaxY && b.MinY <= a.MaxY &&
        a.Polygons.Any(pa => b.Polygons.Any(pb => Overlap(pa, pb)));

    private static bool Overlap(Shape a, Shape b)
    {
        if (a.MinX >= b.MaxX || b.MinX >= a.MaxX || a.MinY >= b.MaxY || b.MinY >= a.MaxY) return false;
        if (a.IsRect && b.IsRect) return true;
        if (a.Radius > 0 && b.Radius > 0) return a.Center.DistanceTo(b.Center) < a.Radius + b.Radius;
        if (a.Radius > 0 && b.IsRect) return CircleRect(a, b);
        if (b.Radius > 0 && a.IsRect) return CircleRect(b, a);
        return Overlap(a.Points, b.Points);
    }

    private static bool CircleRect(Shape circle, Shape rect)
    {
        var nearest = new Vector2(Math.Clamp(circle.Center.X, rect.MinX, rect.MaxX), Math.Clamp(circle.Center.Y, rect.MinY, rect.MaxY));
        return nearest.DistanceTo(circle.Center) < circle.Radius;
    }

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
