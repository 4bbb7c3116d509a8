// Stand-in for the Godot engine (GodotSharp): Variant with Godot's conversions, and Json.
using System;

using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Godot.Collections;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

namespace Godot;

/// <summary>
/// Boxes values as Godot's Variant for the rest of the stub. From and the implicit operators put a
/// value in. The As methods, the explicit operators and ConvertTo read it back with coercion. Json
/// writes Variants as text and parses them back, with System.Text.Json doing string escaping and
/// parsing.
/// </summary>
public readonly struct Variant : IEquatable<Variant>
{
    private readonly object _obj;
    /// <summary>
    /// A StringName is stored as a plain string, so it reads back and compares as a string. Godot
    /// keeps StringName as a variant type of its own.
    /// </summary>
    private Variant(object obj) => _obj = obj is StringName s ? (string)s : obj;

    public object Obj => _obj;

    public static Variant From(object obj) => obj switch
    {
        null => default,
        Variant v => v,
        IGodotArray a => new Variant(a.Untyped),
        IGodotDictionary d => new Variant(d.Untyped),
        _ => new Variant(obj)
    };

    public static implicit operator Variant(bool from) => new(from);
    public static implicit operator Variant(int from) => new(from);
    public static implicit operator Variant(long from) => new(from);
    public static implicit operator Variant(uint from) => new((long)from);
    public static implicit operator Variant(float from) => new((double)from);
    public static implicit operator Variant(double from) => new(from);
    public static implicit operator Variant(string from) => new(from);
    public static implicit operator Variant(StringName from) => new(from);
    public static implicit operator Variant(NodePath from) => new(from);
    public static implicit operator Variant(Vector2 from) => new(from);
    public static implicit operator Variant(Vector2I from) => new(from);
    public static implicit operator Variant(Rect2 from) => new(from);
    public static implicit operator Variant(Color from) => new(from);
    public static implicit operator Variant(GodotObject from) => new(from);
    public static implicit operator Variant(Array from) => new(from);
    public static implicit operator Variant(Dictionary from) => new(from);
    public static implicit operator Variant(Vector2[] from) => new(from);
    public static implicit operator Variant(string[] from) => new(from);

    public static explicit operator bool(Variant from) => from.AsBool();
    public static explicit operator int(Variant from) => from.AsInt32();
    public static explicit operator long(Variant from) => from.AsInt64();
    public static explicit operator float(Variant from) => from.AsSingle();
    public static explicit operator double(Variant from) => from.AsDouble();
    public static explicit operator string(Variant from) => from.AsString();
    public static explicit operator Vector2(Variant from) => from.As<Vector2>();
    public static explicit operator Dictionary(Variant from) => from.AsGodotDictionary();
    public static explicit operator Array(Variant from) => from.AsGodotArray();
    public static explicit operator GodotObject(Variant from) => from._obj as GodotObject;

    public bool AsBool() => _obj switch { bool b => b, null => false, string s => s.Length > 0, _ => Convert.ToDouble(_obj) != 0 };
    public int AsInt32() => _obj == null ? 0 : Convert.ToInt32(_obj is double d ? Math.Truncate(d) : _obj, CultureInfo.InvariantCulture);
    public long AsInt64() => _obj == null ? 0 : Convert.ToInt64(_obj is double d ? Math.Truncate(d) : _obj, CultureInfo.InvariantCulture);
    public float AsSingle() => (float)AsDouble();
    public double AsDouble() => _obj switch { null => 0, bool b => b ? 1 : 0, string s => double.Parse(s, CultureInfo.InvariantCulture), _ => Convert.ToDouble(_obj, CultureInfo.InvariantCulture) };
    public string AsString() => _obj switch
    {
        null => "<null>",
        string s => s,
        bool b => b ? "true" : "false",
        double d => Json.FormatNumber(d),
        _ => _obj.ToString()
    };
    public StringName AsStringName() => AsString();
    public Array AsGodotArray() => _obj as Array ?? (_obj as IGodotArray)?.Untyped ?? new Array();
    public Array<T> AsGodotArray<[MustBeVariant] T>() => new(AsGodotArray());
    public Dictionary AsGodotDictionary() => _obj as Dictionary ?? (_obj as IGodotDictionary)?.Untyped ?? new Dictionary();
    public Dictionary<TKey, TValue> AsGodotDictionary<[MustBeVariant] TKey, [MustBeVariant] TValue>() => new(AsGodotDictionary());
    public T As<[MustBeVariant] T>() => (T)ConvertTo(typeof(T));

    /// <summary>The value as the given type, with Godot's conversions (used for handlers' parameters).</summary>
    public object ConvertTo(Type type)
    {
        if (type == typeof(Variant)) return this;
        if (type == typeof(Variant[])) return new[] { this };
        if (_obj == null) return type.IsValueType ? Activator.CreateInstance(type) : null;
        if (type.IsInstanceOfType(_obj)) return _obj;
        if (type.IsEnum) return Enum.ToObject(type, AsInt64());
        if (type == typeof(string)) return AsString();
        if (type == typeof(StringName)) return new StringName(AsString());
        if (type == typeof(NodePath)) return new NodePath(AsString());
        if (type == typeof(bool)) return AsBool();
        if (type == typeof(int)) return AsInt32();
        if (type == typeof(long)) return AsInt64();
        if (type == typeof(float)) return AsSingle();
        if (type == typeof(double)) return AsDouble();
        if (type == typeof(Array)) return AsGodotArray();
        if (type == typeof(Dictionary)) return AsGodotDictionary();
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Array<>))
            return Activator.CreateInstance(type, AsGodotArray());
        if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            return Activator.CreateInstance(type, AsGodotDictionary());
        if (type.IsArray && _obj is Array array)
        {
            var result = System.Array.CreateInstance(type.GetElementType()!, array.Count);
            for (var i = 0; i < array.Count; i++) result.SetValue(array[i].ConvertTo(type.GetElementType()), i);
            return result;
        }
        if (type.IsValueType && _obj is IConvertible) return Convert.ChangeType(_obj, type, CultureInfo.InvariantCulture);
        if (!type.IsValueType) return null;
        throw new InvalidCastException($"Cannot convert {_obj.GetType().Name} to {type.Name}");
    }

    private object Key => _obj switch
    {
        int or long or float or double or uint => Convert.ToDouble(_obj, CultureInfo.InvariantCulture),
        _ => _obj
    };

    public bool Equals(Variant other) => Equals(Key, other.Key);
    public override bool Equals(object obj) => obj is Variant v && Equals(v);
    public override int GetHashCode() => Key?.GetHashCode() ?? 0;
    public override string ToString() => AsString();
}

public static class Json
{
    internal static string FormatNumber(double d) =>
        d == Math.Floor(d) && Math.Abs(d) < 1e15 ? d.ToString("0.0", CultureInfo.InvariantCulture) : d.ToString("R", CultureInfo.InvariantCulture);

    /// <summary>
    /// fullPrecision is ignored here, so both settings give the same text, while in Godot it
    /// changes how floats are written.
    /// </summary>
    public static string Stringify(Variant data, string indent = "", bool sortKeys = true, bool fullPrecision = false)
    {
        var sb = new StringBuilder();
        Write(sb, data, indent, sortKeys, "");
        return sb.ToString();
    }

    private static void Write(StringBuilder sb, Variant value, string indent, bool sortKeys, string current)
    {
        var next = current + indent;
        var newline = indent.Length > 0 ? "\n" : "";
        switch (value.Obj)
        {
            case null:
                sb.Append("null");
                break;
            case bool b:
                sb.Append(b ? "true" : "false");
                break;
            case int or long:
                sb.Append(Convert.ToInt64(value.Obj));
                break;
            case float or double:
                sb.Append(FormatNumber(Convert.ToDouble(value.Obj)));
                break;
            case Array or IGodotArray or Vector2[] or string[]:
                var items = value.Obj is System.Collections.IEnumerable e ? e.Cast<object>().Select(Variant.From).ToList() : new System.Collections.Generic.List<Variant>();
                if (value.Obj is Array a) items = a.ToList();
                if (value.Obj is IGodotArray ga) items = ga.Untyped.ToList();
                sb.Append('[');
                for (var i = 0; i < items.Count; i++)
                {
                    sb.Append(i == 0 ? newline : "," + newline).Append(next);
                    Write(sb, items[i], indent, sortKeys, next);
                }
                sb.Append(items.Count > 0 ? newline + current : "").Append(']');
                break;
            case Dictionary or IGodotDictionary:
                var dict = value.AsGodotDictionary();
                var keys = dict.Keys.ToList();
                if (sortKeys) keys = keys.OrderBy(k => k.AsString(), StringComparer.Ordinal).ToList();
                sb.Append('{');
                for (var i = 0; i < keys.Count; i++)
                {
                    sb.Append(i == 0 ? newline : "," + newline).Append(next);
                    sb.Append(JsonSerializer.Serialize(keys[i].AsString())).Append(indent.Length > 0 ? ": " : ":");
                    Write(sb, dict[keys[i]], indent, sortKeys, next);
                }
                sb.Append(keys.Count > 0 ? newline + current : "").Append('}');
                break;
            default:
                sb.Append(JsonSerializer.Serialize(value.AsString()));
                break;
        }
    }

    public static Variant ParseString(string jsonString)
    {
        try
        {
            using var document = JsonDocument.Parse(jsonString);
            return Read(document.RootElement);
        }
        catch (JsonException)
        {
            return default;
        }
    }

    private static Variant Read(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Object => new Dictionary(element.EnumerateObject().Select(p => new System.Collections.Generic.KeyValuePair<Variant, Variant>(p.Name, Read(p.Value)))),
        JsonValueKind.Array => new Array(element.EnumerateArray().Select(Read)),
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.GetDouble(),
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => default
    };
}

public static class StringExtensions
{
    /// <summary>
    /// This stops at the first character that is neither a digit nor a minus sign, so "a1b2c3"
    /// gives 0 here. Godot's String.ToInt skips non-number characters and gives 123 for it.
    /// </summary>
    public static int ToInt(this string instance) =>
        int.TryParse(new string(instance.TakeWhile(c => char.IsDigit(c) || c == '-').ToArray()), out var value) ? value : 0;
}
