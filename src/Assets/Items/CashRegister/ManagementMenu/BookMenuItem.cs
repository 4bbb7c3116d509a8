/*
 * A button for one book that keeps a unit count the player adjusts. Left click or joypad A adds
 * one, and right click or joypad X removes one but never goes below zero. Each change, and the
 * first Instantiate call, rewrites the label and emits BookUpdated.
 */
using Godot;

public partial class BookMenuItem : Button
{
	#region Branched

	public BookResource Book {get; private set;}
	public int Units {get; private set;}

	[Signal]
	public delegate void BookUpdatedEventHandler();

	public override void _Ready()
	{
		GuiInput += HandleGuiInput;
	}

	private void HandleGuiInput(InputEvent @event)
    {
        // Only presses are handled, so releases change nothing; a press of any other button leaves
        // Units alone but still refreshes the text.
        if (@event is InputEventMouseButton eventButton && @event.IsPressed())
        {
			if (eventButton.ButtonIndex == MouseButton.Left)
            {
                Units++;
            }
            else if (eventButton.ButtonIndex == MouseButton.Right && Units != 0)
            {
                Units--;
            }
            UpdateText();
        }
        else if (@event is InputEventJoypadButton eventJoypadButton && @event.IsPressed())
        {
			if (eventJoypadButton.ButtonIndex == JoyButton.A)
            {
                Units++;
            }
            else if (eventJoypadButton.ButtonIndex == JoyButton.X && Units != 0)
            {
                Units--;
            }
            UpdateText();
        }
    }

	/// <summary>
	/// Must run before any input arrives, because UpdateText reads Book.
	/// </summary>
	internal void Instantiate(BookResource book)
	{
		Book = book;
		UpdateText();
	}

	public void UpdateText()
	{
		Text = $"{Book.BookName} - {Units}x";
		EmitSignal(SignalName.BookUpdated);
	}

	#endregion
}
