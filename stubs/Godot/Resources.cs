// Stand-in for the Godot engine (GodotSharp): resources, textures, images, packed scenes and the loader,
// which looks res:// paths up in a registry of builders (filled by the host) or reads .png sizes from src/.
using System;
using System.Collections.Generic;
using System.IO;

namespace Godot;

public partial class Image : Resource
{
    public enum Format { Rgba8 = 5 }

    private byte[] _data;
    public int Width { get; private set; }
    public int Height { get; private set; }

    public static Image CreateEmpty(int width, int height, bool useMipmaps, Format format) =>
        new() { Width = width, Height = height, _data = new byte[width * height * 4] };

    public Color GetPixel(int x, int y) { var i = (y * Width + x) * 4; return new Color(_data[i] / 255f, _data[i + 1] / 255f, _data[i + 2] / 255f, _data[i + 3] / 255f); }

    public void SetPixel(int x, int y, Color color)
    {
        var i = (y * Width + x) * 4;
        _data[i] = (byte)(color.R * 255); _data[i + 1] = (byte)(color.G * 255); _data[i + 2] = (byte)(color.B * 255); _data[i + 3] = (byte)(color.A * 255);
    }

    public Image GetRegion(Rect2I region)
    {
        var image = CreateEmpty(region.Size.X, region.Size.Y, false, Format.Rgba8);
        for (var y = 0; y < region.Size.Y; y++)
            for (var x = 0; x < region.Size.X; x++)
            {
                int sx = region.Position.X + x, sy = region.Position.Y + y;
                if (sx < Width && sy < Height && sx >= 0 && sy >= 0) image.SetPixel(x, y, GetPixel(sx, sy));
            }
        return image;
    }

    /// <summary>Alpha-blends the source rectangle of src onto this image at dst.</summary>
    public void BlendRect(Image src, Rect2I srcRect, Vector2I dst)
    {
        for (var y = 0; y < srcRect.Size.Y; y++)
            for (var x = 0; x < srcRect.Size.X; x++)
            {
                int sx = srcRect.Position.X + x, sy = srcRect.Position.Y + y, dx = dst.X + x, dy = dst.Y + y;
                if (sx >= src.Width || sy >= src.Height || dx >= Width || dy >= Height || dx < 0 || dy < 0) continue;
                var s = src.GetPixel(sx, sy);
                var d = GetPixel(dx, dy);
                var a = s.A + d.A * (1 - s.A);
                if (a <= 0) continue;
                SetPixel(dx, dy, new Color((s.R * s.A + d.R * d.A * (1 - s.A)) / a, (s.G * s.A + d.G * d.A * (1 - s.A)) / a, (s.B * s.A + d.B * d.A * (1 - s.A)) / a, a));
            }
    }
}

public partial class Texture2D : Resource
{
    private Image _image;
    public Texture2D() { }

    /// <summary>A blank placeholder texture of the given size.</summary>
    public Texture2D(int width, int height) => _image = Image.CreateEmpty(width, height, false, Image.Format.Rgba8);

    public virtual int GetWidth() => _image?.Width ?? 0;
    public virtual Image GetImage() => _image;
    internal void SetImage(Image image) => _image = image;
}

public partial class ImageTexture : Texture2D
{
    public static ImageTexture CreateFromImage(Image image)
    {
        var texture = new ImageTexture();
        texture.SetImage(image);
        return texture;
    }
}

public partial class AtlasTexture : Texture2D
{
    public Texture2D Atlas { get; set; }
    public Rect2 Region { get; set; }
    public override int GetWidth() => (int)Region.Size.X;

    public override Image GetImage() => Atlas?.GetImage()?.GetRegion(new Rect2I(
        new Vector2I((int)Region.Position.X, (int)Region.Position.Y), new Vector2I((int)Region.Size.X, (int)Region.Size.Y)));
}

public partial class PackedScene : Resource
{
    public enum GenEditState { Disabled, Instance, Main, MainInherited }

    private readonly Func<Node> _build;
    public PackedScene() { }

    /// <summary>A scene whose node tree the given builder creates (what a .tscn file would hold).</summary>
    public PackedScene(Func<Node> build) => _build = build;

    public Node Instantiate(GenEditState editState = GenEditState.Disabled)
    {
        var node = _build();
        node.SceneFilePath = ResourcePath;
        return node;
    }

    public T Instantiate<T>(GenEditState editState = GenEditState.Disabled) where T : class => (T)(object)Instantiate(editState);
}

public static class ResourceLoader
{
    public enum CacheMode { Ignore, Reuse, Replace }

    private static readonly Dictionary<string, Func<Resource>> Builders = new();
    private static readonly Dictionary<string, Resource> Cache = new();

    /// <summary>Registers what the resource file at a res:// path holds (the host fills this registry).</summary>
    public static void Register(string path, Func<Resource> build)
    {
        Builders[path] = build;
        Cache.Remove(path);
    }

    /// <summary>
    /// typeHint and cacheMode are ignored and a cached resource is always returned, unlike Godot,
    /// where CacheMode.Ignore and CacheMode.Replace load the file again.
    /// </summary>
    public static Resource Load(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse)
    {
        if (Cache.TryGetValue(path, out var cached)) return cached;
        Resource resource = null;
        if (Builders.TryGetValue(path, out var build)) resource = build();
        else if (path.EndsWith(".png") && File.Exists(ProjectSettings.GlobalizePath(path))) resource = LoadPng(ProjectSettings.GlobalizePath(path));
        if (resource == null)
        {
            GD.PrintErr($"ERROR: Resource file not found: {path}");
            return null;
        }
        resource.ResourcePath = path;
        Cache[path] = resource;
        return resource;
    }

    public static T Load<T>(string path, string typeHint = null, CacheMode cacheMode = CacheMode.Reuse) where T : class => Load(path, typeHint, cacheMode) as T;

    /// <summary>
    /// Only the width and height are read from the PNG header, and the texture is blank, unlike
    /// Godot, which decodes the pixels.
    /// </summary>
    private static Texture2D LoadPng(string file)
    {
        var header = new byte[24];
        using (var stream = File.OpenRead(file)) stream.ReadExactly(header);
        int Read(int offset) => header[offset] << 24 | header[offset + 1] << 16 | header[offset + 2] << 8 | header[offset + 3];
        return new Texture2D(Read(16), Read(20));
    }
}
