// Stand-in for the Godot engine (GodotSharp): input events, the Input singleton's action and key state.
using System.Collections.Generic;

namespace Godot;

public enum Key { None = 0, Escape = 4194305, F2 = 4194333, F3 = 4194334 }
public enum MouseButton { None = 0, Left = 1, Right = 2, Middle = 3 }
public enum JoyButton { Invalid = -1, A = 0, B = 1, X = 2, Y = 3 }

public partial class InputEvent : Resource
{
    /// <summary>The input action this event stands for (the stand-in's input map: one action an event).</summary>
    public StringName Action { get; set; } = "";
    public bool Pressed { get; set; }

    public bool IsPressed() => Pressed;
    /// <summary>
    /// allowEcho and exactMatch are ignored here, as this stub has no echo events or modifier
    /// matching.
    /// </summary>
    public bool IsActionPressed(StringName action, bool allowEcho = false, bool exactMatch = false) => Pressed && Action == action;
    public bool IsActionReleased(StringName action, bool exactMatch = false) => !Pressed && Action == action;
}

public partial class InputEventFromWindow : InputEvent { }
public partial class InputEventWithModifiers : InputEventFromWindow { }
public partial class InputEventKey : InputEventWithModifiers { public Key Keycode { get; set; } }
public partial class InputEventMouse : InputEventWithModifiers { public Vector2 Position { get; set; } }

public partial class InputEventMouseButton : InputEventMouse
{
    public MouseButton ButtonIndex { get; set; }
    public bool Canceled { get; set; }
}

public partial class InputEventMouseMotion : InputEventMouse { }
public partial class InputEventJoypadButton : InputEvent { public JoyButton ButtonIndex { get; set; } }
public partial class InputEventJoypadMotion : InputEvent { public float AxisValue { get; set; } }

public static class Input
{
    public enum MouseModeEnum { Visible, Hidden, Captured, Confined }

    private static readonly Dictionary<string, (bool pressed, ulong frame)> Actions = new();
    private static readonly HashSet<Key> Keys = new();
    private static ulong _frame;

    public static MouseModeEnum MouseMode { get; set; }

    /// <summary>Where the stand-in's mouse is, in global coordinates.</summary>
    public static Vector2 MousePosition { get; set; }

    internal static void Reset()
    {
        Actions.Clear();
        Keys.Clear();
        MousePosition = Vector2.Zero;
    }

    internal static void ParseInputEvent(InputEvent @event, ulong frame)
    {
        _frame = frame;
        if (@event is InputEventKey key)
        {
            if (key.Pressed) Keys.Add(key.Keycode);
            else Keys.Remove(key.Keycode);
        }
        if (@event is InputEventMouse mouse) MousePosition = mouse.Position;
        if (string.IsNullOrEmpty(@event.Action)) return;
        var current = Actions.GetValueOrDefault(@event.Action);
        if (current.pressed != @event.Pressed) Actions[@event.Action] = (@event.Pressed, frame);
    }

    public static bool IsActionPressed(StringName action, bool exactMatch = false) => Actions.GetValueOrDefault(action).pressed;

    public static bool IsActionJustPressed(StringName action, bool exactMatch = false)
    {
        var state = Actions.GetValueOrDefault(action);
        return state.pressed && state.frame == SceneTree.Current?.Frame;
    }

    /// <summary>
    /// Strength here is only 0 or 1; Godot also reports partial strength for analog input such as a
    /// joystick axis.
    /// </summary>
    public static float GetActionStrength(StringName action, bool exactMatch = false) => IsActionPressed(action) ? 1 : 0;
    public static bool IsKeyPressed(Key keycode) => Keys.Contains(keycode);
}
