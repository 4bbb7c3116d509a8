// Stand-in for the Godot engine (GodotSharp): objects, signals, names, paths, callables, variants.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Threading;

[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ProjectPinocchio.Host")]
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("ProjectPinocchio.Tests")]

namespace Godot;

[AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
public sealed class ExportAttribute : Attribute
{
    public ExportAttribute(PropertyHint hint = PropertyHint.None, string hintString = "") { }
}

[AttributeUsage(AttributeTargets.Delegate)] public sealed class SignalAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class GlobalClassAttribute : Attribute { }
[AttributeUsage(AttributeTargets.Class)] public sealed class ToolAttribute : Attribute { }
[AttributeUsage(AttributeTargets.GenericParameter)] public sealed class MustBeVariantAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Class)]
public sealed class ScriptPathAttribute : Attribute
{
    public ScriptPathAttribute(string path) => Path = path;
    public string Path { get; }
}

public enum PropertyHint { None }

public enum Error { Ok = 0, Failed = 1, FileNotFound = 7, InvalidParameter = 31, AlreadyExists = 32 }

public readonly struct Rid
{
    public Rid(ulong id) => Id = id;
    public ulong Id { get; }
}

public sealed class StringName : IEquatable<StringName>
{
    private readonly string _name;
    public StringName(string name) => _name = name ?? string.Empty;
    public static implicit operator StringName(string from) => from == null ? null : new StringName(from);
    public static implicit operator string(StringName from) => from?._name;
    public bool Equals(StringName other) => other is not null && other._name == _name;
    public override bool Equals(object obj) => obj is StringName s ? Equals(s) : obj is string str && str == _name;
    public override int GetHashCode() => _name.GetHashCode();
    public static bool operator ==(StringName a, StringName b) => a is null ? b is null : a.Equals(b);
    public static bool operator !=(StringName a, StringName b) => !(a == b);
    public override string ToString() => _name;
}

public sealed class NodePath
{
    private readonly string _path;
    public NodePath(string path) => _path = path ?? string.Empty;
    public static implicit operator NodePath(string from) => new(from);
    public static implicit operator string(NodePath from) => from?._path;
    public override string ToString() => _path;
}

/// <summary>A method of an object, or a delegate; two made from the same method are equal.</summary>
public readonly struct Callable : IEquatable<Callable>
{
    internal readonly Delegate Delegate;
    internal readonly GodotObject Target;
    internal readonly StringName Method;

    public Callable(GodotObject target, StringName method)
    {
        Target = target;
        Method = method;
        Delegate = null;
    }

    private Callable(Delegate @delegate)
    {
        Delegate = @delegate;
        Target = null;
        Method = null;
    }

    public static Callable From(Action action) => new(action);

    /// <summary>Used by the generated signal events of the stand-in's source generator.</summary>
    public static Callable FromDelegate(Delegate @delegate) => new(@delegate);

    public Variant Call(params Variant[] args)
    {
        if (Delegate is Action<Variant[]> raw)
        {
            raw(args);
            return default;
        }
        if (Delegate != null)
        {
            var parameters = Delegate.Method.GetParameters();
            var values = new object[parameters.Length];
            for (var i = 0; i < parameters.Length; i++)
                values[i] = i < args.Length ? args[i].ConvertTo(parameters[i].ParameterType) : parameters[i].DefaultValue;
            try
            {
                return Variant.From(Delegate.DynamicInvoke(values));
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfoThrow(e.InnerException);
            }
        }
        return Target.CallMethod(Method, args);
    }

    internal static void ExceptionDispatchInfoThrow(Exception e) =>
        System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e).Throw();

    public bool Equals(Callable other) =>
        Delegate != null ? Equals(Delegate, other.Delegate) : ReferenceEquals(Target, other.Target) && Method == other.Method;
    public override bool Equals(object obj) => obj is Callable c && Equals(c);
    public override int GetHashCode() => Delegate?.GetHashCode() ?? HashCode.Combine(Target, Method);
}

public partial class GodotObject : IDisposable
{
    private readonly Dictionary<string, List<Callable>> _connections = new();
    private readonly Dictionary<string, Variant> _extraProperties = new();
    internal bool IsFreed;

    public static bool IsInstanceValid(GodotObject instance) => instance is not null && !instance.IsFreed;

    public void Dispose() => Dispose(true);
    protected virtual void Dispose(bool disposing) { }

    /// <summary>
    /// The flags are ignored in this stub, so a one-shot connection stays connected after it fires
    /// and a deferred one runs during the emit, unlike Godot.
    /// </summary>
    public Error Connect(StringName signal, Callable callable, uint flags = 0)
    {
        if (!_connections.TryGetValue(signal, out var list)) _connections[signal] = list = new List<Callable>();
        if (list.Contains(callable)) return Error.InvalidParameter;
        list.Add(callable);
        return Error.Ok;
    }

    /// <summary>
    /// Disconnecting a callable that is not connected does nothing here, while Godot prints an
    /// error.
    /// </summary>
    public void Disconnect(StringName signal, Callable callable)
    {
        if (_connections.TryGetValue(signal, out var list)) list.Remove(callable);
    }

    /// <summary>
    /// Each entry here holds only a signal key, as a string; Godot's entries also carry callable
    /// and flags keys, and their signal value is a Signal.
    /// </summary>
    public Godot.Collections.Array<Godot.Collections.Dictionary> GetSignalConnectionList(StringName signal)
    {
        var result = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        if (_connections.TryGetValue(signal, out var list))
            foreach (var _ in list)
                result.Add(new Godot.Collections.Dictionary { { "signal", (string)signal } });
        return result;
    }

    /// <summary>
    /// This stub returns Ok even for a signal the object does not have, where Godot reports an
    /// error and returns ERR_UNAVAILABLE.
    /// </summary>
    public Error EmitSignal(StringName signal, params Variant[] args)
    {
        if (IsFreed || !_connections.TryGetValue(signal, out var list)) return Error.Ok;
        foreach (var callable in list.ToArray())
        {
            if (!list.Contains(callable)) continue;
            try
            {
                callable.Call(args);
            }
            catch (Exception e)
            {
                GD.PrintErr($"Error in a handler of signal '{signal}': {e}");
            }
        }
        return Error.Ok;
    }

    public SignalAwaiter ToSignal(GodotObject source, StringName signal) => new(source, signal);

    public Variant CallDeferred(StringName method, params Variant[] args)
    {
        SceneTree.Deferred.Enqueue(() => { if (IsInstanceValid(this)) CallMethod(method, args); });
        return default;
    }

    internal Variant CallMethod(StringName method, Variant[] args)
    {
        var name = (string)method;
        var pascal = ToPascal(name);
        var candidates = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(m => (m.Name == name || m.Name == pascal) && m.GetParameters().Length >= args.Length)
            .OrderBy(m => m.GetParameters().Length).ToList();
        if (candidates.Count == 0) throw new MissingMethodException(GetType().Name, name);
        var info = candidates[0];
        var parameters = info.GetParameters();
        var values = parameters.Select((p, i) => i < args.Length ? args[i].ConvertTo(p.ParameterType) : p.DefaultValue).ToArray();
        try
        {
            return Variant.From(info.Invoke(this, values));
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            Callable.ExceptionDispatchInfoThrow(e.InnerException);
            return default;
        }
    }

    internal static string ToPascal(string name)
    {
        if (!name.Contains('_') && name.Length > 0 && char.IsUpper(name[0])) return name;
        return string.Concat(name.Split('_', StringSplitOptions.RemoveEmptyEntries).Select(p => char.ToUpperInvariant(p[0]) + p[1..]));
    }

    private MemberInfo FindMember(string name)
    {
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
        var pascal = ToPascal(name);
        for (var type = GetType(); type != null; type = type.BaseType)
        {
            foreach (var candidate in new[] { name, pascal })
            {
                var property = type.GetProperty(candidate, flags);
                if (property != null && property.GetIndexParameters().Length == 0) return property;
                var field = type.GetField(candidate, flags);
                if (field != null) return field;
            }
        }
        return null;
    }

    /// <summary>Sets a property by name: a built-in's snake_case name, or a script's (exported) member.</summary>
    public void Set(StringName property, Variant value)
    {
        switch (FindMember(property))
        {
            case PropertyInfo p when p.CanWrite:
                p.SetValue(this, value.ConvertTo(p.PropertyType));
                break;
            case FieldInfo f:
                f.SetValue(this, value.ConvertTo(f.FieldType));
                break;
            // An unknown name is kept in a side table here and Get later returns it; Godot's
            // Object.set ignores a property that does not exist, and get then gives null.
            default:
                _extraProperties[property] = value;
                break;
        }
    }

    public Variant Get(StringName property) => FindMember(property) switch
    {
        PropertyInfo p => Variant.From(p.GetValue(this)),
        FieldInfo f => Variant.From(f.GetValue(this)),
        _ => _extraProperties.GetValueOrDefault(property)
    };

    /// <summary>
    /// Godot's text also carries the instance ID, as &lt;ClassName#id&gt;; this stub prints only
    /// the type name.
    /// </summary>
    public override string ToString() => $"<{GetType().Name}>";
}

public sealed class SignalAwaiter : INotifyCompletion
{
    private Action _continuation;
    private Variant[] _result;

    public SignalAwaiter(GodotObject source, StringName signal)
    {
        Callable callable = default;
        callable = Callable.FromDelegate(new Action<Variant[]>(args =>
        {
            source.Disconnect(signal, callable);
            _result = args;
            IsCompleted = true;
            _continuation?.Invoke();
        }));
        source.Connect(signal, callable);
    }

    public bool IsCompleted { get; private set; }
    public SignalAwaiter GetAwaiter() => this;
    public Variant[] GetResult() => _result;
    public void OnCompleted(Action continuation) => _continuation = continuation;
}
