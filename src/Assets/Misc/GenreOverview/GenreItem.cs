/*
 * Shows what percentage of one genre's books have been sold, and enables its button only when that
 * reaches 100%. Pressing the button sends the genre to the event bus for the background effect and
 * emits GenreSelected.
 */
using Godot;
using Godot.Collections;
using System.Linq;

public partial class GenreItem : BControl
{	
	[Export] private Book.Genre _genre;
	[Export] private Label _title;
	[Export] private Label _percentage;
	[Export] private Button _activate;
	[Signal] public delegate void GenreSelectedEventHandler(int genre);
	public override void _Ready()
	{
		_activate.ButtonDown += HandleActivate;
	}
	
	public void Update(Array<BookResource> booksSold)
	{
		int booksSoldInGenre = booksSold.Where(x => x.Genre == _genre).ToList().Count;
		
		int totalInGenre = StaticValues.BooksInGenre;
		
		// Float division avoids integer truncation. For example, 3 sold out of 4 gives 75, shown
		// as "75.00%".
		float percentage = (float) booksSoldInGenre / (float) totalInGenre * 100;
		
		_activate.Disabled = percentage < 100;
		// Below 100% the button is also unfocusable, so keyboard or gamepad navigation skips it.
		_activate.FocusMode = percentage < 100 ? FocusModeEnum.None : FocusModeEnum.All;
		
		_percentage.Text = $"{percentage:F2}%";	
		
		_title.Text = _genre.ToString();
	}
	
	private void HandleFocusEntered()
	{
	}

	public void HandleActivate()
	{
		Global.EventBus.EmitSignal(EventBus.SignalName.UpdateBackgroundEffect, (int) _genre);
		EmitSignal(SignalName.GenreSelected, (int) _genre);
	}
}
