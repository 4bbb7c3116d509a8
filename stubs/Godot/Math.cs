// Stand-in for the Godot engine (GodotSharp): vectors, rectangles, colours, Mathf, GD, Geometry2D.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Godot.Collections;

namespace Godot;

public struct Vector2 : IEquatable<Vector2>
{
    public float X;
    public float Y;
    public Vector2(float x, float y) { X = x; Y = y; }

    public static Vector2 Zero => new(0, 0);
    public static Vector2 One => new(1, 1);
    public static Vector2 Up => new(0, -1);
    public static Vector2 Down => new(0, 1);
    public static Vector2 Left => new(-1, 0);
    public static Vector2 Right => new(1, 0);

    public readonly float Length() => MathF.Sqrt(X * X + Y * Y);
    public readonly float DistanceTo(Vector2 to) => (to - this).Length();
    public readonly Vector2 DirectionTo(Vector2 to) => (to - this).Normalized();
    public readonly Vector2 Normalized() { var l = Length(); return l == 0 ? Zero : new Vector2(X / l, Y / l); }
    public readonly Vector2 Round() => new(MathF.Round(X, MidpointRounding.AwayFromZero), MathF.Round(Y, MidpointRounding.AwayFromZero));
    public readonly Vector2 LimitLength(float length = 1) { var l = Length(); return l > length && l > 0 ? this * (length / l) : this; }

    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.X + b.X, a.Y + b.Y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.X - b.X, a.Y - b.Y);
    public static Vector2 operator -(Vector2 a) => new(-a.X, -a.Y);
    public static Vector2 operator *(Vector2 a, float s) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(float s, Vector2 a) => new(a.X * s, a.Y * s);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new(a.X * b.X, a.Y * b.Y);
    public static Vector2 operator /(Vector2 a, float s) => new(a.X / s, a.Y / s);
    public static bool operator ==(Vector2 a, Vector2 b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public readonly bool Equals(Vector2 other) => this == other;
    public override readonly bool Equals(object obj) => obj is Vector2 v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({Format(X)}, {Format(Y)})";
    private static string Format(float f) => f.ToString("0.######", CultureInfo.InvariantCulture);
}

public struct Vector2I : IEquatable<Vector2I>
{
    public int X;
    public int Y;
    public Vector2I(int x, int y) { X = x; Y = y; }
    public static Vector2I Zero => new(0, 0);
    public static bool operator ==(Vector2I a, Vector2I b) => a.X == b.X && a.Y == b.Y;
    public static bool operator !=(Vector2I a, Vector2I b) => !(a == b);
    public readonly bool Equals(Vector2I other) => this == other;
    public override readonly bool Equals(object obj) => obj is Vector2I v && this == v;
    public override readonly int GetHashCode() => HashCode.Combine(X, Y);
    public override readonly string ToString() => $"({X}, {Y})";
}

public struct Rect2
{
    public Vector2 Position;
    public Vector2 Size;
    public Rect2(float x, float y, float width, float height) { Position = new Vector2(x, y); Size = new Vector2(width, height); }
    public Rect2(Vector2 position, Vector2 size) { Position = position; Size = size; }
}

public struct Rect2I
{
    public Vector2I Position;
    public Vector2I Size;
    public Rect2I(Vector2I position, Vector2I size) { Position = position; Size = size; }
}

public struct Color : IEquatable<Color>
{
    public float R, G, B, A;
    public Color(float r, float g, float b, float a = 1) { R = r; G = g; B = b; A = a; }

    /// <summary>
    /// Only six- or eight-digit hex codes, with or without #, are read in this stub; Godot's string
    /// constructor also takes three- and four-digit hex codes and colour names.
    /// </summary>
    public Color(string code)
    {
        var hex = code.TrimStart('#');
        float Part(int i) => int.Parse(hex.Substring(i * 2, 2), NumberStyles.HexNumber) / 255f;
        R = Part(0); G = Part(1); B = Part(2);
        A = hex.Length >= 8 ? Part(3) : 1;
    }

    public static bool operator ==(Color a, Color b) => a.Equals(b);
    public static bool operator !=(Color a, Color b) => !a.Equals(b);
    public readonly bool Equals(Color other) => R == other.R && G == other.G && B == other.B && A == other.A;
    public override readonly bool Equals(object obj) => obj is Color c && Equals(c);
    public override readonly int GetHashCode() => HashCode.Combine(R, G, B, A);
    public override readonly string ToString() => $"({R}, {G}, {B}, {A})";
}

public static class Colors
{
    public static Color White => new(1, 1, 1);
}

public static class Mathf
{
    public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    public static float Round(float s) => MathF.Round(s, MidpointRounding.AwayFromZero);
    public static double LinearToDb(double linear) => Math.Log(linear) * 8.6858896380650365530225783783321;
    public static float Lerp(float from, float to, float weight) => from + (to - from) * weight;
}

public static partial class GD
{
    /// <summary>The random generator; the host or a test may seed it.</summary>
    public static Random Random { get; set; } = new();

    public static int RandRange(int from, int to) => Random.Next(Math.Min(from, to), Math.Max(from, to) + 1);
    public static double RandRange(double from, double to) => from + Random.NextDouble() * (to - from);
    public static float Randf() => (float)Random.NextDouble();
    public static void Print(string what) => Console.WriteLine(what);
    public static void Print(params object[] what) => Console.WriteLine(string.Concat(what.Select(w => w is Variant v ? v.AsString() : w?.ToString())));
    public static void PrintErr(params object[] what) => Console.Error.WriteLine(string.Concat(what));
    public static T Load<T>(string path) where T : class => ResourceLoader.Load<T>(path);
}

public static class Geometry2D
{
    public static bool IsPointInPolygon(Vector2 point, Vector2[] polygon)
    {
        var inside = false;
        for (int i = 0, j = polygon.Length - 1; i < polygon.Length; j = i++)
        {
            var a = polygon[i];
            var b = polygon[j];
            if ((a.Y > point.Y) != (b.Y > point.Y) && point.X < (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>The intersection of polygon A with the convex polygon B (clipped against each edge of B);
    /// an empty array when they only touch or do not meet.</summary>
    public static Array<Vector2[]> IntersectPolygons(Vector2[] polygonA, Vector2[] polygonB)
    {
        // Godot's version also clips against a concave B and can return several polygons; this
        // stub returns at most one polygon.
        var result = new Array<Vector2[]>();
        var clipped = new List<Vector2>(polygonA);
        var orientation = SignedArea(polygonB) >= 0 ? 1 : -1;
        for (var i = 0; i < polygonB.Length && clipped.Count > 0; i++)
        {
            var a = polygonB[i];
            var b = polygonB[(i + 1) % polygonB.Length];
            float Side(Vector2 p) => orientation * ((b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X));
            var input = clipped;
            clipped = new List<Vector2>();
            for (var j = 0; j < input.Count; j++)
            {
                var current = input[j];
                var previous = input[(j + input.Count - 1) % input.Count];
                var currentIn = Side(current) > 0;
                var previousIn = Side(previous) > 0;
                if (currentIn != previousIn)
                {
                    var t = Side(previous) / (Side(previous) - Side(current));
                    clipped.Add(previous + (current - previous) * t);
                }
                if (currentIn) clipped.Add(current);
            }
        }
        if (clipped.Count >= 3 && Math.Abs(SignedArea(clipped.ToArray())) > 0.0001f) result.Add(clipped.ToArray());
        return result;
    }

    private static float SignedArea(Vector2[] polygon)
    {
        float area = 0;
        for (var i = 0; i < polygon.Length; i++)
        {
            var a = polygon[i];
            var b = polygon[(i + 1) % polygon.Length];
            area += a.X * b.Y - b.X * a.Y;
        }
        return area / 2;
    }
}
