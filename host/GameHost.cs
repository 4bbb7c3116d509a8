/*
 * Runs the game without a window. Start builds a SceneTree, adds the autoload nodes under its root
 * and then the main menu, and runs one frame. Time only moves through Frames, which steps the tree
 * by a fixed 1/60 s and stops once a quit is requested. Every input, click, typing and slider
 * method ends by calling it, so the game has handled each command before the next one runs. The
 * query methods walk the root in pre-order and keep only controls that are visible and can
 * process, so the #n numbers printed by Screen are the same positions FindButton resolves.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Godot;

namespace ProjectPinocchio.Host;

/// <summary>
/// Does the engine's part: adds the autoloads to /root in Godot's order, then the main menu, runs frames at
/// 60 a second, and stands in for the devices and the screen with typed commands.
/// </summary>
public sealed class GameHost
{
    /// <summary>
    /// One frame's step in seconds (about 0.0167); Seconds divides by it to get a frame count.
    /// </summary>
    public const double FrameTime = 1.0 / 60;
    /// <summary>
    /// Static across hosts, so scene registration happens once per process even if Start is called
    /// again.
    /// </summary>
    private static bool _registered;

    public SceneTree Tree { get; }
    /// <summary>
    /// Looked up by node name on every access, so it depends on Start naming the node "Global".
    /// </summary>
    public Global Global => Tree.Root.GetNode<Global>("Global");

    private GameHost()
    {
        Tree = new SceneTree();
    }

    /// <summary>Starts the game as Godot would: autoloads, then the main menu, then one frame.</summary>
    public static GameHost Start()
    {
        // Registration has to happen before the first Build or scene load below, because those use
        // what it registers.
        if (!_registered)
        {
            Scenes.Register();
            _registered = true;
        }
        var host = new GameHost();
        var root = host.Tree.Root;
        // Global goes into the root first, then the other autoloads, and the main menu last.
        var global = SceneBuilder.Build<Global>();
        global.Name = "Global";
        root.AddChild(global);
        root.AddChild(SceneBuilder.Build<SoundPlayer>().Named("SoundPlayer"));
        var uiStateManager = SceneBuilder.Build<UiStateManager>().Named("UiStateManager");
        // With ProcessMode Always, the UI state manager keeps processing while the tree is paused.
        uiStateManager.ProcessMode = Node.ProcessModeEnum.Always;
        root.AddChild(uiStateManager);
        root.AddChild(SceneBuilder.Build<SteamIntegration>().Named("SteamIntegration"));
        root.AddChild(ResourceLoader.Load<PackedScene>(Scenes.MainMenu).Instantiate().Named("MainMenu"));
        // One frame runs so the freshly added nodes get a first step before the host is handed
        // back.
        host.Frames(1);
        return host;
    }

    public void Frames(int count)
    {
        // Stops early once a quit is requested. For example, Frames(10) with a quit during the
        // third frame runs only three.
        for (var i = 0; i < count && !Tree.QuitRequested; i++) Tree.Iterate(FrameTime);
    }

    /// <summary>
    /// Rounds a partial frame up. For example, 0.02 s is 1.2 frames, so 2 frames run.
    /// </summary>
    public void Seconds(double seconds) => Frames((int)Math.Ceiling(seconds / FrameTime));

    /// <summary>
    /// Builds the event for a named action. player_mouse_interact becomes a left mouse button at
    /// the current mouse position. Names starting with gamepad_ become the joypad A button.
    /// Everything else becomes a key event whose keycode is Escape for "escape" and None otherwise.
    /// The Action name travels with each event.
    /// </summary>
    private static InputEvent ActionEvent(string action, bool pressed) => action switch
    {
        "player_mouse_interact" => new InputEventMouseButton { Action = action, Pressed = pressed, ButtonIndex = MouseButton.Left, Position = Input.MousePosition },
        _ when action.StartsWith("gamepad_") => new InputEventJoypadButton { Action = action, Pressed = pressed, ButtonIndex = JoyButton.A },
        _ => new InputEventKey { Action = action, Pressed = pressed, Keycode = action == "escape" ? Godot.Key.Escape : Godot.Key.None }
    };

    /// <summary>
    /// The event is pushed, then one frame runs so the game processes it.
    /// </summary>
    public void Press(string action)
    {
        Tree.PushInput(ActionEvent(action, true));
        Frames(1);
    }

    public void Release(string action)
    {
        Tree.PushInput(ActionEvent(action, false));
        Frames(1);
    }

    /// <summary>
    /// Press and release land in two consecutive frames.
    /// </summary>
    public void Tap(string action)
    {
        Press(action);
        Release(action);
    }

    /// <summary>
    /// Takes one frame for the press, the frames for the given seconds, and one frame for the
    /// release.
    /// </summary>
    public void Hold(string action, double seconds)
    {
        Press(action);
        Seconds(seconds);
        Release(action);
    }

    /// <summary>
    /// A raw key event with no action name, as the dev keys need.
    /// </summary>
    public void PressKey(Godot.Key key, bool pressed)
    {
        Tree.PushInput(new InputEventKey { Keycode = key, Pressed = pressed });
        Frames(1);
    }

    public void MoveMouse(Vector2 position)
    {
        Tree.PushInput(new InputEventMouseMotion { Position = position });
        Frames(1);
    }

    /// <summary>A left or right click at the mouse position, in the world.</summary>
    public void MouseClick(bool right = false)
    {
        // A right click gets an empty action, so only a left click counts as
        // player_mouse_interact. The press and the release each get their own frame.
        var button = right ? MouseButton.Right : MouseButton.Left;
        Tree.PushInput(new InputEventMouseButton { Pressed = true, ButtonIndex = button, Position = Input.MousePosition, Action = right ? "" : "player_mouse_interact" });
        Frames(1);
        Tree.PushInput(new InputEventMouseButton { Pressed = false, ButtonIndex = button, Position = Input.MousePosition, Action = right ? "" : "player_mouse_interact" });
        Frames(1);
    }

    /// <summary>
    /// A control counts as usable only when it is visible in the tree and its process mode lets it
    /// run at the moment, so buttons in a paused part of the tree are left out.
    /// </summary>
    private static bool CanUse(Control control) => control.IsVisibleInTree() && control.CanProcess();

    public List<BaseButton> VisibleButtons() =>
        Tree.Root.PreOrderNodes().OfType<BaseButton>().Where(CanUse).ToList();

    /// <summary>
    /// Other BaseButton types have no text here and give "".
    /// </summary>
    private static string ButtonText(BaseButton button) => button switch
    {
        Button b => b.Text,
        LinkButton l => l.Text,
        _ => ""
    };

    /// <summary>Finds a visible button by its text (case-insensitive) or by its number on the screen (#n).</summary>
    public BaseButton FindButton(string text)
    {
        var buttons = VisibleButtons();
        // "#n" is 1-based and counts the list from VisibleButtons. An out-of-range number gives
        // null. "#" followed by something that isn't a number falls through to the text match.
        if (text.StartsWith('#') && int.TryParse(text[1..], out var index))
            return index >= 1 && index <= buttons.Count ? buttons[index - 1] : null;
        // A button matches on its whole text with line breaks read as spaces, or on its first line
        // alone. For example, "Continue\nDay 3" matches both "continue day 3" and "continue".
        bool Matches(BaseButton b) => string.Equals(ButtonText(b).Replace('\n', ' '), text, StringComparison.OrdinalIgnoreCase)
                                      || string.Equals(ButtonText(b).Split('\n')[0], text, StringComparison.OrdinalIgnoreCase);
        // When several buttons match, the last one in pre-order wins.
        return buttons.LastOrDefault(Matches);
    }

    public bool Click(string text, bool right = false)
    {
        // While the root has GUI input disabled, no click goes through; false makes the caller
        // report the button as missing.
        if (Tree.Root.GuiDisableInput) return false;
        var button = FindButton(text);
        if (button == null) return false;
        // Sends hover, then a gui_input mouse press, then Click for a left click only. A right
        // click therefore reaches the button only through its gui_input signal.
        button.EmitSignal(Control.SignalName.MouseEntered);
        var click = new InputEventMouseButton { Pressed = true, ButtonIndex = right ? MouseButton.Right : MouseButton.Left };
        button.EmitSignal(Control.SignalName.GuiInput, click);
        if (!right) button.Click();
        Frames(1);
        return true;
    }

    /// <summary>Types into the focused text box (or the only visible one).</summary>
    public bool Type(string text)
    {
        // Uses the focus owner if it is a TextEdit; otherwise it uses the last usable TextEdit in
        // pre-order.
        var box = Tree.Root.GuiGetFocusOwner() as TextEdit
                  ?? Tree.Root.PreOrderNodes().OfType<TextEdit>().LastOrDefault(CanUse);
        if (box == null) return false;
        box.InsertTextAtCaret(text);
        Frames(1);
        return true;
    }

    public bool Slide(string name, double value)
    {
        // Sliders are matched by node name, not by any text, and the last usable match wins.
        var slider = Tree.Root.PreOrderNodes().OfType<Godot.Range>().LastOrDefault(r => r.Name == name && CanUse(r));
        if (slider == null) return false;
        slider.Value = value;
        Frames(1);
        return true;
    }

    /// <summary>The screen as text: the visible labels, text boxes, sliders and (numbered) buttons.</summary>
    public string Screen()
    {
        var sb = new StringBuilder();
        var number = 0;
        // The focused control is marked with ">" in front of its button line.
        var focus = Tree.Root.GuiGetFocusOwner();
        foreach (var node in Tree.Root.PreOrderNodes())
        {
            switch (node)
            {
                // Labels whose parent is a 2D node sit in the world rather than in a menu, so they
                // are skipped.
                case Label label when label.IsVisibleInTree() && !string.IsNullOrWhiteSpace(label.Text) && label.GetParent() is not Node2D:
                    sb.AppendLine(label.Text);
                    break;
                case TextEdit box when box.IsVisibleInTree():
                    // Text box contents are printed inside braces.
                    sb.AppendLine($"{{{box.Text}}}");
                    break;
                // Only Slider ranges are printed. The invariant culture keeps a decimal point, for
                // example "<_musicSlider: 0.8>".
                case Godot.Range range when range is Slider && range.IsVisibleInTree():
                    sb.AppendLine($"<{range.Name}: {range.Value.ToString(CultureInfo.InvariantCulture)}>");
                    break;
                case BaseButton button when CanUse(button):
                    // The counter moves only for usable buttons, in the same order VisibleButtons
                    // gives them, so these numbers match FindButton's #n.
                    number++;
                    var state = (button.Disabled ? " (disabled)" : "") + (button.ToggleMode && button.ButtonPressed ? " (on)" : "");
                    sb.AppendLine($"{(button == focus ? ">" : " ")}#{number} [{ButtonText(button).Replace('\n', ' ')}]{state}");
                    break;
            }
        }
        return sb.ToString();
    }
}

internal static class HostExtensions
{
    /// <summary>
    /// Sets the name and returns the same node, so it can be chained inside an AddChild call.
    /// </summary>
    public static T Named<T>(this T node, string name) where T : Node
    {
        node.Name = name;
        return node;
    }
}
