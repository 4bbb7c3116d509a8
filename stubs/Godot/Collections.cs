// Stand-in for the Godot engine (GodotSharp): Godot.Collections.Array and Dictionary, typed views share storage.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Godot.Collections;

internal interface IGodotArray { Array Untyped { get; } }
internal interface IGodotDictionary { Dictionary Untyped { get; } }

public sealed class Array : IList<Variant>
{
    private readonly List<Variant> _items;
    public Array() => _items = new List<Variant>();
    public Array(IEnumerable<Variant> collection) => _items = new List<Variant>(collection);

    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public Variant this[int index] { get => _items[index]; set => _items[index] = value; }
    public void Add(Variant item) => _items.Add(item);
    public void Clear() => _items.Clear();
    public bool Contains(Variant item) => _items.Contains(item);
    public int IndexOf(Variant item) => _items.IndexOf(item);
    public void Insert(int index, Variant item) => _items.Insert(index, item);
    public bool Remove(Variant item) => _items.Remove(item);
    public void RemoveAt(int index) => _items.RemoveAt(index);
    public void CopyTo(Variant[] array, int arrayIndex) => _items.CopyTo(array, arrayIndex);
    public IEnumerator<Variant> GetEnumerator() => _items.GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Array<[MustBeVariant] T> : IList<T>, IGodotArray
{
    private readonly Array _array;
    public Array() => _array = new Array();
    /// <summary>
    /// A null array gives a new empty one in this stub, whereas GodotSharp throws
    /// ArgumentNullException.
    /// </summary>
    public Array(Array array) => _array = array ?? new Array();
    public Array(IEnumerable<T> collection) => _array = new Array(collection.Select(x => Variant.From(x)));

    Array IGodotArray.Untyped => _array;
    public static implicit operator Variant(Array<T> from) => Variant.From(from?._array);
    public static explicit operator Array(Array<T> from) => from._array;

    private static T Convert(Variant v) => (T)v.ConvertTo(typeof(T));

    public int Count => _array.Count;
    public bool IsReadOnly => false;
    public T this[int index] { get => Convert(_array[index]); set => _array[index] = Variant.From(value); }
    public void Add(T item) => _array.Add(Variant.From(item));
    public void AddRange(IEnumerable<T> collection) { foreach (var item in collection.ToList()) Add(item); }
    public void Clear() => _array.Clear();
    public bool Contains(T item) => IndexOf(item) >= 0;
    public int IndexOf(T item) => _array.IndexOf(Variant.From(item));
    public void Insert(int index, T item) => _array.Insert(index, Variant.From(item));
    public bool Remove(T item) => _array.Remove(Variant.From(item));
    public void RemoveAt(int index) => _array.RemoveAt(index);
    public void CopyTo(T[] array, int arrayIndex) { foreach (var item in this) array[arrayIndex++] = item; }
    public T PickRandom() => Count == 0 ? default : this[GD.RandRange(0, Count - 1)];

    public void Shuffle()
    {
        for (var i = Count - 1; i > 0; i--)
        {
            var j = GD.RandRange(0, i);
            (_array[i], _array[j]) = (_array[j], _array[i]);
        }
    }

    public IEnumerator<T> GetEnumerator() => _array.Select(Convert).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Dictionary : IDictionary<Variant, Variant>, IReadOnlyDictionary<Variant, Variant>
{
    private readonly System.Collections.Generic.Dictionary<Variant, Variant> _items;
    public Dictionary() => _items = new();
    internal Dictionary(IEnumerable<KeyValuePair<Variant, Variant>> items) => _items = new(items);

    public Variant this[Variant key]
    {
        get => _items.TryGetValue(key, out var value) ? value : throw new KeyNotFoundException($"Key not found: {key}");
        set => _items[key] = value;
    }

    public ICollection<Variant> Keys => _items.Keys;
    public ICollection<Variant> Values => _items.Values;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Keys => Keys;
    IEnumerable<Variant> IReadOnlyDictionary<Variant, Variant>.Values => Values;
    public int Count => _items.Count;
    public bool IsReadOnly => false;
    public void Add(Variant key, Variant value) => _items.Add(key, value);
    public bool ContainsKey(Variant key) => _items.ContainsKey(key);
    public bool Remove(Variant key) => _items.Remove(key);
    public bool TryGetValue(Variant key, out Variant value) => _items.TryGetValue(key, out value);
    public void Add(KeyValuePair<Variant, Variant> item) => _items.Add(item.Key, item.Value);
    public void Clear() => _items.Clear();
    public bool Contains(KeyValuePair<Variant, Variant> item) => _items.Contains(item);
    public void CopyTo(KeyValuePair<Variant, Variant>[] array, int arrayIndex) => ((ICollection<KeyValuePair<Variant, Variant>>)_items).CopyTo(array, arrayIndex);
    /// <summary>
    /// Only the key is matched here, so a pair whose value differs still removes the entry;
    /// GodotSharp removes it only when the stored value equals the given one.
    /// </summary>
    public bool Remove(KeyValuePair<Variant, Variant> item) => _items.Remove(item.Key);
    public IEnumerator<KeyValuePair<Variant, Variant>> GetEnumerator() => _items.ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Dictionary<[MustBeVariant] TKey, [MustBeVariant] TValue> : IDictionary<TKey, TValue>, IReadOnlyDictionary<TKey, TValue>, IGodotDictionary
{
    private readonly Dictionary _dictionary;
    public Dictionary() => _dictionary = new Dictionary();
    /// <summary>
    /// A null dictionary gives a new empty one in this stub, whereas GodotSharp throws
    /// ArgumentNullException.
    /// </summary>
    public Dictionary(Dictionary dictionary) => _dictionary = dictionary ?? new Dictionary();

    Dictionary IGodotDictionary.Untyped => _dictionary;
    public static implicit operator Variant(Dictionary<TKey, TValue> from) => Variant.From(from?._dictionary);

    public TValue this[TKey key]
    {
        get => (TValue)_dictionary[Variant.From(key)].ConvertTo(typeof(TValue));
        set => _dictionary[Variant.From(key)] = Variant.From(value);
    }

    public ICollection<TKey> Keys => _dictionary.Keys.Select(k => (TKey)k.ConvertTo(typeof(TKey))).ToList();
    public ICollection<TValue> Values => _dictionary.Values.Select(v => (TValue)v.ConvertTo(typeof(TValue))).ToList();
    IEnumerable<TKey> IReadOnlyDictionary<TKey, TValue>.Keys => Keys;
    IEnumerable<TValue> IReadOnlyDictionary<TKey, TValue>.Values => Values;
    public int Count => _dictionary.Count;
    public bool IsReadOnly => false;
    public void Add(TKey key, TValue value) => _dictionary.Add(Variant.From(key), Variant.From(value));
    public bool ContainsKey(TKey key) => _dictionary.ContainsKey(Variant.From(key));
    public bool Remove(TKey key) => _dictionary.Remove(Variant.From(key));

    public bool TryGetValue(TKey key, out TValue value)
    {
        var found = _dictionary.TryGetValue(Variant.From(key), out var v);
        value = found ? (TValue)v.ConvertTo(typeof(TValue)) : default;
        return found;
    }

    public void Add(KeyValuePair<TKey, TValue> item) => Add(item.Key, item.Value);
    public void Clear() => _dictionary.Clear();
    /// <summary>
    /// Only the key is checked in this stub, so a pair with a different value still counts as
    /// contained; GodotSharp also compares the stored value.
    /// </summary>
    public bool Contains(KeyValuePair<TKey, TValue> item) => ContainsKey(item.Key);
    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) { foreach (var item in this) array[arrayIndex++] = item; }
    /// <summary>
    /// Removes by key alone and ignores the pair's value, unlike GodotSharp, which removes the
    /// entry only when the value also matches.
    /// </summary>
    public bool Remove(KeyValuePair<TKey, TValue> item) => Remove(item.Key);

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() =>
        _dictionary.Select(p => new KeyValuePair<TKey, TValue>((TKey)p.Key.ConvertTo(typeof(TKey)), (TValue)p.Value.ConvertTo(typeof(TValue)))).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
}
