// Stand-in for the Godot engine (GodotSharp): files (res:// is src/, user:// a folder PINOCCHIO_USER_DIR names),
// OS, display and audio server state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Godot;

public static class ProjectSettings
{
    private static string _resDir;

    /// <summary>res:// is the src/ folder (PINOCCHIO_RES_DIR, else found above the program); user:// is
    /// PINOCCHIO_USER_DIR, else Godot's per-user default.</summary>
    public static string GlobalizePath(string path)
    {
        if (path.StartsWith("res://")) return Path.Combine(ResDir, path["res://".Length..]);
        if (path.StartsWith("user://"))
        {
            var user = System.Environment.GetEnvironmentVariable("PINOCCHIO_USER_DIR");
            if (string.IsNullOrEmpty(user))
                user = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "godot", "app_userdata", "Project Pinocchio");
            Directory.CreateDirectory(user);
            return Path.Combine(user, path["user://".Length..]);
        }
        return path;
    }

    private static string ResDir
    {
        get
        {
            if (_resDir != null) return _resDir;
            _resDir = System.Environment.GetEnvironmentVariable("PINOCCHIO_RES_DIR");
            for (var dir = new DirectoryInfo(AppContext.BaseDirectory); string.IsNullOrEmpty(_resDir) && dir != null; dir = dir.Parent)
                if (File.Exists(Path.Combine(dir.FullName, "src", "ProjectPinocchio.csproj"))) _resDir = Path.Combine(dir.FullName, "src");
            return _resDir ??= "src";
        }
    }
}

public partial class FileAccess : RefCounted
{
    public enum ModeFlags { Read = 1, Write = 2, ReadWrite = 3, WriteRead = 7 }

    private readonly string _file;
    private readonly ModeFlags _mode;
    private string _text = "";

    private FileAccess(string file, ModeFlags mode)
    {
        _file = file;
        _mode = mode;
        if (mode == ModeFlags.Read || mode == ModeFlags.ReadWrite) _text = File.ReadAllText(file);
    }

    public static FileAccess Open(string path, ModeFlags flags)
    {
        var file = ProjectSettings.GlobalizePath(path);
        if ((flags == ModeFlags.Read || flags == ModeFlags.ReadWrite) && !File.Exists(file)) return null;
        if (!Directory.Exists(Path.GetDirectoryName(file))) return null;
        return new FileAccess(file, flags);
    }

    public static bool FileExists(string path) => File.Exists(ProjectSettings.GlobalizePath(path));
    public string GetAsText(bool skipCr = false) => _text;

    /// <summary>
    /// Text is only appended to a buffer and reaches the disk when Close or Dispose runs, and in
    /// ReadWrite mode it goes after the existing text; Godot writes at the file cursor, which
    /// starts at the beginning.
    /// </summary>
    public bool StoreString(string @string)
    {
        _text += @string;
        return true;
    }

    private bool _closed;

    public void Close()
    {
        if (_closed) return;
        _closed = true;
        if (_mode != ModeFlags.Read) File.WriteAllText(_file, _text);
    }

    protected override void Dispose(bool disposing) => Close();
}

public partial class DirAccess : RefCounted
{
    private readonly string _dir;
    private DirAccess(string dir) => _dir = dir;

    public static DirAccess Open(string path)
    {
        var dir = ProjectSettings.GlobalizePath(path);
        return Directory.Exists(dir) ? new DirAccess(dir) : null;
    }

    public string[] GetFiles() => Directory.GetFiles(_dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToArray();

    public Error MakeDirRecursive(string path)
    {
        Directory.CreateDirectory(path.Contains("://") ? ProjectSettings.GlobalizePath(path) : Path.Combine(_dir, path));
        return Error.Ok;
    }

    public static Error MakeDirRecursiveAbsolute(string path)
    {
        Directory.CreateDirectory(ProjectSettings.GlobalizePath(path));
        return Error.Ok;
    }

    public static Error RemoveAbsolute(string path)
    {
        var file = ProjectSettings.GlobalizePath(path);
        // Only files are removed in this stub, so an empty directory gives FileNotFound, while
        // Godot's RemoveAbsolute also deletes empty directories.
        if (!File.Exists(file)) return Error.FileNotFound;
        File.Delete(file);
        return Error.Ok;
    }
}

public static class OS
{
    /// <summary>The stand-in runs the game as the editor does: a debug build.</summary>
    public static bool IsDebugBuild() => true;
    public static string GetEnvironment(string variable) => System.Environment.GetEnvironmentVariable(variable) ?? "";
    public static void SetEnvironment(string variable, string value) => System.Environment.SetEnvironmentVariable(variable, value);
}

public static class DisplayServer
{
    public enum WindowMode { Windowed = 0, Minimized = 1, Maximized = 2, Fullscreen = 3, ExclusiveFullscreen = 4 }
    private static WindowMode _mode = WindowMode.Windowed;
    public static WindowMode WindowGetMode(int windowId = 0) => _mode;
    public static void WindowSetMode(WindowMode mode, int windowId = 0) => _mode = mode;
}

public static class AudioServer
{
    private static readonly List<string> Buses = new() { "Master", "Music", "Sound" };
    private static readonly Dictionary<int, float> Volumes = new();

    public static int GetBusIndex(StringName busName) => Buses.IndexOf(busName);
    public static void SetBusVolumeDb(int busIdx, float volumeDb) => Volumes[busIdx] = volumeDb;
    public static float GetBusVolumeDb(int busIdx) => Volumes.GetValueOrDefault(busIdx);
}
