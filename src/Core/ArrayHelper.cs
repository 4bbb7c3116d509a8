/*
 * Collection helpers: LINQ results become typed Godot arrays, and saved Vector2 strings are parsed
 * back into vectors.
 */
using System.Collections.Generic;
using System.Globalization;
using Godot;
using Godot.Collections;

public static class ArrayHelper
{
    public static Array<T> ToGodotArray<[MustBeVariant] T>(this IEnumerable<T> source)
    {
        return new Array<T>(source);
    }

    /// <summary>
    /// Parses the "(x, y)" strings that Json.Stringify writes for Vector2 values.
    /// </summary>
    public static Array<Vector2> StringArrayToVector2Array(Array<string> vectors)
    {
        var result = new Array<Vector2>();
        foreach (var vector in vectors)
        {
            // "(3.5, -2)" trims to "3.5, -2" and splits into "3.5" and " -2"; the leading space
            // still parses, and the invariant culture makes "." the decimal point.
            var parts = vector.Trim('(', ')', ' ').Split(',');
            result.Add(new Vector2(
                float.Parse(parts[0], CultureInfo.InvariantCulture),
                float.Parse(parts[1], CultureInfo.InvariantCulture)));
        }
        return result;
    }
}
