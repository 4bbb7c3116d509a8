// Stand-in for the Godot engine (GodotSharp): canvas items, 2D nodes and the user interface controls (state only).
using System;
using System.Linq;

namespace Godot;

public partial class CanvasItem : Node
{
    public bool Visible { get; set; } = true;
    public Color Modulate { get; set; } = Colors.White;
    public int ZIndex { get; set; }
    public void Hide() => Visible = false;
    public void Show() => Visible = true;
    /// <summary>
    /// Returns the raw mouse position, unlike Godot, which applies the canvas transform.
    /// </summary>
    public Vector2 GetGlobalMousePosition() => Input.MousePosition;

    public bool IsVisibleInTree()
    {
        for (Node node = this; node != null; node = node.GetParent())
        {
            if (node is CanvasItem { Visible: false } || node is CanvasLayer { Visible: false }) return false;
            if (node is CanvasLayer) break;
        }
        return IsInsideTree();
    }
}

public partial class CanvasLayer : Node
{
    public bool Visible { get; set; } = true;
}

public partial class Node2D : CanvasItem
{
    public Vector2 Position { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;

    /// <summary>
    /// Global transforms here combine only position and scale, while Godot's also include rotation
    /// and skew.
    /// </summary>
    private (Vector2 origin, Vector2 scale) ParentTransform() => GetParent() switch
    {
        Node2D parent => parent.GlobalTransform(),
        Control control => (control.GlobalPosition, Vector2.One),
        _ => (Vector2.Zero, Vector2.One)
    };

    internal (Vector2 origin, Vector2 scale) GlobalTransform()
    {
        var (origin, scale) = ParentTransform();
        return (origin + scale * Position, scale * Scale);
    }

    public Vector2 GlobalPosition
    {
        get => GlobalTransform().origin;
        set
        {
            var (origin, scale) = ParentTransform();
            Position = new Vector2((value.X - origin.X) / scale.X, (value.Y - origin.Y) / scale.Y);
        }
    }

    public Vector2 ToGlobal(Vector2 localPoint)
    {
        var (origin, scale) = GlobalTransform();
        return origin + scale * localPoint;
    }
}

public partial class Sprite2D : Node2D
{
    public Texture2D Texture { get; set; }
    public Vector2 Offset { get; set; }
}

public partial class Polygon2D : Node2D
{
    public Vector2[] Polygon { get; set; } = System.Array.Empty<Vector2>();
}

public partial class Path2D : Node2D
{
    public Curve2D Curve { get; set; }
}

public partial class PathFollow2D : Node2D
{
    public float ProgressRatio { get; set; }
}

public partial class Curve2D : Resource { }

public partial class Control : CanvasItem
{
    [Signal] public delegate void FocusEnteredEventHandler();
    [Signal] public delegate void MouseEnteredEventHandler();
    [Signal] public delegate void GuiInputEventHandler(InputEvent @event);

    public enum FocusModeEnum { None, Click, All }

    [Flags]
    public enum SizeFlags { ShrinkBegin = 0, Fill = 1, Expand = 2, ExpandFill = 3, ShrinkCenter = 4, ShrinkEnd = 8 }

    public Vector2 Position { get; set; }
    public Vector2 Size { get; set; }
    public Vector2 Scale { get; set; } = Vector2.One;
    public Vector2 PivotOffset { get; set; }
    public Vector2 CustomMinimumSize { get; set; }
    public SizeFlags SizeFlagsHorizontal { get; set; } = SizeFlags.Fill;
    public SizeFlags SizeFlagsVertical { get; set; } = SizeFlags.Fill;
    public StringName ThemeTypeVariation { get; set; } = "";
    public FocusModeEnum FocusMode { get; set; } = FocusModeEnum.All;

    /// <summary>
    /// Adds up parent Control positions only, ignoring scale and non-Control parents, unlike
    /// Godot's full canvas transform.
    /// </summary>
    public Vector2 GlobalPosition
    {
        get => GetParent() is Control parent ? parent.GlobalPosition + Position : Position;
        set => Position = GetParent() is Control parent ? value - parent.GlobalPosition : value;
    }

    /// <summary>
    /// Unlike Godot, this ignores FocusMode and sends no focus_exited to the previous focus owner.
    /// </summary>
    public void GrabFocus()
    {
        var viewport = GetTree()?.Root;
        if (viewport == null || viewport.FocusOwner == this) return;
        viewport.FocusOwner = this;
        EmitSignal(SignalName.FocusEntered);
    }

}

public partial class Container : Control { }
public partial class BoxContainer : Container { }
public partial class HBoxContainer : BoxContainer { }
public partial class VBoxContainer : BoxContainer { }
public partial class PanelContainer : Container { }
public partial class GridContainer : Container { public int Columns { get; set; } = 1; }
public partial class ColorRect : Control { public Color Color { get; set; } = Colors.White; }
public partial class TextureRect : Control { public Texture2D Texture { get; set; } }
public partial class Label : Control { public string Text { get; set; } = ""; }

public partial class Range : Control
{
    [Signal] public delegate void ValueChangedEventHandler(double value);

    private double _value;
    public double MinValue { get; set; }
    public double MaxValue { get; set; } = 100;
    public double Step { get; set; } = 1;

    public double Value
    {
        get => _value;
        set
        {
            // Clamps the value but, unlike Godot, does not round it to Step.
            var clamped = Math.Clamp(value, MinValue, MaxValue);
            if (clamped == _value) return;
            _value = clamped;
            EmitSignal(SignalName.ValueChanged, _value);
        }
    }
}

public partial class ProgressBar : Range { }
public partial class Slider : Range { }
public partial class HSlider : Slider { }
public partial class VSlider : Slider { }

public partial class BaseButton : Control
{
    [Signal] public delegate void ButtonDownEventHandler();
    [Signal] public delegate void ButtonUpEventHandler();
    [Signal] public delegate void PressedEventHandler();
    [Signal] public delegate void ToggledEventHandler(bool toggledOn);

    private bool _pressed;
    public bool Disabled { get; set; }
    public bool ToggleMode { get; set; }

    public bool ButtonPressed
    {
        get => _pressed;
        set
        {
            if (_pressed == value) return;
            _pressed = value;
            if (ToggleMode) EmitSignal(SignalName.Toggled, value);
        }
    }

    public void SetPressed(bool pressed) => ButtonPressed = pressed;

    /// <summary>A click on the button, as the stand-in's pointer delivers it.</summary>
    public virtual void Click()
    {
        if (Disabled) return;
        GrabFocus();
        EmitSignal(SignalName.ButtonDown);
        if (ToggleMode) ButtonPressed = !ButtonPressed;
        EmitSignal(SignalName.ButtonUp);
        EmitSignal(SignalName.Pressed);
    }
}

public partial class Button : BaseButton
{
    public string Text { get; set; } = "";
    public Texture2D Icon { get; set; }
}

public partial class CheckButton : Button { public CheckButton() => ToggleMode = true; }
public partial class LinkButton : BaseButton { public string Text { get; set; } = ""; }

public partial class OptionButton : Button
{
    [Signal] public delegate void ItemSelectedEventHandler(long index);

    private readonly System.Collections.Generic.List<(string text, int id)> _items = new();
    public int Selected { get; private set; } = -1;

    public void AddItem(string label, int id = -1)
    {
        _items.Add((label, id < 0 ? _items.Count : id));
        if (Selected < 0) Select(0);
    }

    public int GetItemId(int idx) => idx >= 0 && idx < _items.Count ? _items[idx].id : -1;

    /// <summary>A click picks the next item, as choosing it from the popup would.</summary>
    public override void Click()
    {
        if (Disabled || _items.Count == 0) return;
        base.Click();
        Select((Selected + 1) % _items.Count);
        EmitSignal(SignalName.ItemSelected, Selected);
    }

    public void Select(int idx)
    {
        Selected = idx;
        Text = idx >= 0 && idx < _items.Count ? _items[idx].text : "";
    }
}

public partial class TextEdit : Control
{
    [Signal] public delegate void TextChangedEventHandler();

    public string Text { get; set; } = "";
    /// <summary>
    /// Empty here, whereas Godot moves the caret.
    /// </summary>
    public void SetCaretColumn(int column, bool adjustViewport = true, int caretIndex = 0) { }

    /// <summary>Typing into the text box, as the stand-in's keyboard delivers it.</summary>
    public void InsertTextAtCaret(string text, int caretIndex = -1)
    {
        // Appends at the end and ignores caretIndex, whereas Godot inserts the text at the caret.
        Text += text;
        EmitSignal(SignalName.TextChanged);
    }
}
