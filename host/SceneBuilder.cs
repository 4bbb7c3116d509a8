using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Godot;

namespace ProjectPinocchio.Host;

/// <summary>
/// Builds a scene's node tree as a .tscn file would hold it: the root script's exported nodes are created
/// (named after the export, controls of a 2D node under a CanvasLayer), game scripts among them are filled
/// the same way, a script exported once reuses the instance already in the scene, and each scene type may
/// add its own shapes, positions and values.
/// </summary>
public sealed class SceneBuilder
{
    private static readonly Dictionary<Type, Action<Node, SceneBuilder>> Configurations = new();
    private static readonly Dictionary<string, string> ScenePaths = new();
    private static readonly Dictionary<string, string> ItemPaths = new();
    private readonly List<Node> _created = new();

    /// <summary>Scripts of which a scene holds one: an export of one of them points at it.</summary>
    private static readonly HashSet<Type> Singletons = new()
    {
        typeof(MainLevel), typeof(Shop), typeof(Player), typeof(Stefan), typeof(TimeManager), typeof(NpcSpawner), typeof(RubbishManager)
    };

    /// <summary>Sets up every node of the type (and its subtypes) after its exports are built.</summary>
    public static void Configure<T>(Action<T, SceneBuilder> configure) where T : Node =>
        Configurations[typeof(T)] = (node, builder) => configure((T)node, builder);

    private static readonly Dictionary<(Type, string), Func<SceneBuilder, Node>> Overrides = new();

    /// <summary>The export of the owner type is made by the given function (null: left for the scene to set).</summary>
    public static void Export<TOwner>(string field, Func<SceneBuilder, Node> create) => Overrides[(typeof(TOwner), field)] = create;

    /// <summary>The export of the owner type is a node of another (script) type.</summary>
    public static void Export<TOwner, TNode>(string field) where TNode : Node =>
        Overrides[(typeof(TOwner), field)] = b => b.Create(typeof(TNode), field);

    /// <summary>The export of the owner type is an instance of a registered scene.</summary>
    public static void ExportScene<TOwner>(string field, string path) =>
        Overrides[(typeof(TOwner), field)] = b => b.Instance<Node>(null, path, field);

    /// <summary>An exported PackedScene field of this name gets the scene at that path.</summary>
    public static void SceneField(string field, string path) => ScenePaths[field] = path;

    /// <summary>An exported ItemResource field of this name gets the item at that path.</summary>
    public static void ItemField(string field, string path) => ItemPaths[field] = path;

    public static T Build<T>() where T : Node => (T)new SceneBuilder().Create(typeof(T), null);
    public static Node Build(Type type) => new SceneBuilder().Create(type, null);

    public static PackedScene Scene<T>() where T : Node => new(() => Build<T>());

    /// <summary>Creates a node of the type as a child of the parent (a scene of its own when one is registered).</summary>
    public T Add<T>(Node parent, string name = null) where T : Node
    {
        var node = (T)Create(typeof(T), name);
        parent.AddChild(node);
        return node;
    }

    /// <summary>Instantiates a registered scene as a child of the parent.</summary>
    public T Instance<T>(Node parent, string path, string name = null) where T : Node
    {
        var node = ResourceLoader.Load<PackedScene>(path).Instantiate<T>();
        if (name != null) node.Name = name;
        parent?.AddChild(node);
        _created.AddRange(node.PreOrderNodes());
        return node;
    }

    private Node Create(Type type, string name)
    {
        var node = (Node)Activator.CreateInstance(type)!;
        node.Name = name ?? type.Name;
        _created.Add(node);
        if (node is BaseButton button) SetText(button, Humanize(name ?? type.Name));
        FillExports(node);
        foreach (var t in BaseTypes(type).Reverse())
            if (Configurations.TryGetValue(t, out var configure)) configure(node, this);
        return node;
    }

    private static IEnumerable<Type> BaseTypes(Type type)
    {
        for (var t = type; t != null && t != typeof(GodotObject); t = t.BaseType) yield return t;
    }

    private static void SetText(BaseButton button, string text)
    {
        switch (button)
        {
            case Button b: b.Text = text; break;
            case LinkButton l: l.Text = text; break;
        }
    }

    public static string Humanize(string name)
    {
        var words = Regex.Replace(name.Trim('_'), "([a-z0-9])([A-Z])", "$1 $2");
        words = Regex.Replace(words, " ?Button$", "");
        return words.Length == 0 ? name : char.ToUpperInvariant(words[0]) + words[1..];
    }

    private static IEnumerable<MemberInfo> Exports(Type type)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        return BaseTypes(type).Reverse().Where(t => t.Namespace != "Godot")
            .SelectMany(t => t.GetFields(flags).Cast<MemberInfo>().Concat(t.GetProperties(flags)))
            .Where(m => m.GetCustomAttribute<ExportAttribute>() != null);
    }

    private void FillExports(Node node)
    {
        var exports = Exports(node.GetType()).ToList();
        foreach (var member in exports)
        {
            var memberType = member is FieldInfo f ? f.FieldType : ((PropertyInfo)member).PropertyType;
            if (Get(node, member) != null) continue;
            object value = null;
            if (Overrides.TryGetValue((member.DeclaringType, member.Name), out var create))
            {
                var child = create?.Invoke(this);
                if (child != null)
                {
                    AddUnder(node, child);
                    Set(node, member, child);
                }
                continue;
            }
            if (typeof(Node).IsAssignableFrom(memberType))
            {
                var single = exports.Count(m => (m is FieldInfo mf ? mf.FieldType : ((PropertyInfo)m).PropertyType) == memberType) == 1;
                var existing = Singletons.Contains(memberType) && single
                    ? _created.FirstOrDefault(n => memberType.IsInstanceOfType(n) && GodotObject.IsInstanceValid(n))
                    : null;
                if (existing != null) value = existing;
                else
                {
                    var child = Create(memberType, member.Name);
                    AddUnder(node, child);
                    value = child;
                }
            }
            else if (memberType == typeof(PackedScene) && ScenePaths.TryGetValue(member.Name, out var scenePath))
                value = ResourceLoader.Load<PackedScene>(scenePath);
            else if (memberType == typeof(ItemResource) && ItemPaths.TryGetValue(member.Name, out var itemPath))
                value = ResourceLoader.Load<ItemResource>(itemPath);
            else if (memberType == typeof(Texture2D))
                value = new Texture2D(64, 64);
            else if (memberType == typeof(Curve2D))
                value = new Curve2D();
            else if (memberType.IsGenericType && memberType.GetGenericTypeDefinition() == typeof(Godot.Collections.Array<>))
                value = Activator.CreateInstance(memberType);
            if (value != null) Set(node, member, value);
        }
    }

    /// <summary>Adds a child; a control under a 2D node goes into that node's CanvasLayer, as a scene would have it.</summary>
    public static void AddUnder(Node parent, Node child)
    {
        if (child is Control && parent is not Control && parent is not CanvasLayer)
        {
            var layer = parent.GetNodeOrNull("UI") as CanvasLayer;
            if (layer == null)
            {
                layer = new CanvasLayer { Name = "UI" };
                parent.AddChild(layer);
            }
            layer.AddChild(child);
            return;
        }
        parent.AddChild(child);
    }

    /// <summary>Creates nodes of the type for an exported array (a scene's list of nodes).</summary>
    public List<T> AddMany<T>(Node parent, string name, int count) where T : Node
    {
        var nodes = new List<T>();
        for (var i = 0; i < count; i++)
        {
            var node = (T)Create(typeof(T), $"{name}{i + 1}");
            AddUnder(parent, node);
            nodes.Add(node);
        }
        return nodes;
    }

    /// <summary>The value of a node's (exported) field or property.</summary>
    public static T Field<T>(GodotObject node, string name)
    {
        foreach (var type in BaseTypes(node.GetType()))
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            if (type.GetField(name, flags) is { } field) return (T)field.GetValue(node);
            if (type.GetProperty(name, flags) is { } property) return (T)property.GetValue(node);
        }
        throw new MissingMemberException(node.GetType().Name, name);
    }

    public static void SetField(GodotObject node, string name, object value)
    {
        foreach (var type in BaseTypes(node.GetType()))
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            if (type.GetField(name, flags) is { } field) { field.SetValue(node, value); return; }
            if (type.GetProperty(name, flags) is { } property) { property.SetValue(node, value); return; }
        }
        throw new MissingMemberException(node.GetType().Name, name);
    }

    /// <summary>Moves a node under another parent, keeping its global position when both are 2D.</summary>
    public static T Move<T>(T node, Node parent, string name = null) where T : Node
    {
        var position = (node as Node2D)?.GlobalPosition;
        node.GetParent()?.RemoveChild(node);
        if (name != null) node.Name = name;
        parent.AddChild(node);
        if (position != null && node is Node2D n2d && parent.IsInsideTree()) n2d.GlobalPosition = position.Value;
        return node;
    }

    private static object Get(Node node, MemberInfo member) => member is FieldInfo f ? f.GetValue(node) : ((PropertyInfo)member).GetValue(node);

    private static void Set(Node node, MemberInfo member, object value)
    {
        if (member is FieldInfo f) f.SetValue(node, value);
        else ((PropertyInfo)member).SetValue(node, value);
    }
}

public static class NodeExtensions
{
    public static IEnumerable<Node> PreOrderNodes(this Node node)
    {
        yield return node;
        foreach (var child in node.GetChildren())
            foreach (var n in child.PreOrderNodes())
                yield return n;
    }
}
