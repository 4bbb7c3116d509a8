/*
 * Lets the player cycle one part type's textures with its buttons, left or right mouse clicks, or
 * gamepad A or X on the control. Index changes refresh the label; stepping and Random also emit
 * PartSelected, while Load does not. The index selects from both texture arrays, which must line
 * up entry for entry.
 */
using Godot;
using System;
using System.Collections.Generic;

public partial class PartSelector : HBoxContainer
{
	[Export] private Godot.Collections.Array<Texture2D> _parts;
	[Export] private Godot.Collections.Array<Texture2D> _portraitParts;
	[Export] private PartType _partType;
	[Export] private Label _label;
	[Export] private Button _increaseButton;
	[Export] private Button _decreaseButton;

	public int CurrentIndex { get; private set; } = 0;
	public Texture2D CurrentTexture => _parts[CurrentIndex];
	/// <summary>
	/// Uses the same index as the part texture, so _portraitParts needs at least as many entries as
	/// _parts.
	/// </summary>
	public Texture2D CurrentPortraitTexture => _portraitParts[CurrentIndex];

	[Signal]
	public delegate void PartSelectedEventHandler();

	public override void _Ready()
	{
		GuiInput += HandleGuiInput;
		_increaseButton.ButtonDown += IncreaseValue;
		_decreaseButton.ButtonDown += DecreaseValue;
		UpdateLabel();
	}

	private void HandleGuiInput(InputEvent @event)
	{
		if (@event is InputEventMouseButton mouseButton && @event.IsPressed())
		{
			if (mouseButton.ButtonIndex == MouseButton.Left)
			{
				IncreaseValue();
			}
			else if (mouseButton.ButtonIndex == MouseButton.Right)
			{
				DecreaseValue();
			}
		}
		else if (@event is InputEventJoypadButton joyPadButton && @event.IsPressed())
		{
			if (joyPadButton.ButtonIndex == JoyButton.A)
			{
				IncreaseValue();
			}
			else if (joyPadButton.ButtonIndex == JoyButton.X)
			{
				DecreaseValue();
			}
		}
	}

	private void IncreaseValue()
	{
		// Wraps to the start: with 5 parts, index 4 goes to 0.
		if (_parts.Count <= CurrentIndex + 1)
		{
			CurrentIndex = 0;
		}
		else
		{
			CurrentIndex++;
		}
		UpdateLabel();
		EmitSignal(SignalName.PartSelected);
	}

	private void DecreaseValue()
	{
		// Wraps to the end: with 5 parts, index 0 goes to 4.
		if (CurrentIndex - 1 < 0)
		{
			CurrentIndex = _parts.Count - 1;
		}
		else
		{
			CurrentIndex--;
		}

		UpdateLabel();
		EmitSignal(SignalName.PartSelected);
	}

	public void Load(int index)
	{
		CurrentIndex = index;
		UpdateLabel();
	}

	private void UpdateLabel()
	{
		_label.Text = $"{_partType.ToString()} ({CurrentIndex})";
	}

	public void Random()
	{
		var value = _parts.PickRandom();
		// IndexOf returns the first match, so a texture listed twice always resolves to its
		// earlier index.
		CurrentIndex = _parts.IndexOf(value);
		UpdateLabel();
		EmitSignal(SignalName.PartSelected);
	}

	public int GetRandomId()
	{
		var value = _parts.PickRandom();
		var index = _parts.IndexOf(value);

		List<int> advertisingIds = new List<int>() { 36, 37, 38, 39, 40, 41 };

		// For accessories, keeps redrawing until the index falls outside 36 to 41; other part
		// types keep the first draw.
		while (_partType == PartType.Accessory && advertisingIds.Contains(index))
		{
			value = _parts.PickRandom();
			index = _parts.IndexOf(value);
		}

		return index;
	}

	public Texture2D GetTexture(int index)
	{
		return _parts[index];
	}

	public void GainFocus()
	{
		_increaseButton.GrabFocus();
	}

	public Texture2D GetPortrait(int id)
	{
		return _portraitParts[id];
	}
}
