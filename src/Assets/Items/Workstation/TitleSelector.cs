/*
 * A popup for entering a book or chapter title, either by typing or by tapping word buttons. Open
 * sets the target book and the mode, fills the text box, and builds a random batch of word buttons
 * from a word list that _Ready loads. Every way of editing the text goes through
 * HandleTextChanged. It cuts the text to the mode's length limit and, for book titles, writes the
 * trimmed text straight into the book. Saving needs non-blank text. A book title must not clash
 * with another book's name. A chapter title is appended to the book and costs inspiration. A
 * successful save emits TitleFinished.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;

public partial class TitleSelector : BControl
{
	[Export]
	private Label _menuTitleLabel;
	[Export]
	private TextEdit _titleTextEdit;
	[Export]
	private Godot.Collections.Array<Button> _commonWordButtons;
	[Export()]
	private Control _randomWordContainer;
	[Export()]
	private Button _clearButton;
	[Export()]
	private Button _saveCloseButton;
	[Export()]
	private Button _randomiseButton;

	private Godot.Collections.Array<string> _randomAdjectivesNouns = new();
	private BookData _currentBook;

	private TitleMode _currentMode;

	public enum TitleMode
	{
		BookTitle,
		ChapterTitle
	}

	public override void _Ready()
	{
		using var file = FileAccess.Open("res://Assets/Items/Workstation/AdjectivesNouns.txt", FileAccess.ModeFlags.Read);
		// Each line of the word file becomes one entry in the shuffle pool.
		var content = file.GetAsText().Split('\n');
		_randomAdjectivesNouns.AddRange(content);
		Visible = false;
		_titleTextEdit.TextChanged += HandleTextChanged;
		_clearButton.ButtonDown += HandleClearButton;
		_saveCloseButton.ButtonDown += HandleSaveClose;
		_randomiseButton.ButtonDown += HandleRandomiseWords;
		foreach (var commonWordButton in _commonWordButtons)
		{
			// Each button inserts its own label text, so its label is what ends up in the title.
			commonWordButton.ButtonDown += () => HandleCommonWordPressed(commonWordButton.Text);
		}
	}

	[Signal]
	public delegate void TitleFinishedEventHandler();

	public override void _Process(double delta)
	{
		// This is checked every frame, so the save button stays disabled while the text is empty
		// or only whitespace.
		_saveCloseButton.Disabled = _titleTextEdit.Text.Trim() == string.Empty;
	}

	private void HandleRandomiseWords()
	{
		foreach (var child in _randomWordContainer.GetChildren())
		{
			// The old word buttons are removed before a new batch is added.
			child.QueueFree();        
		}
		_randomAdjectivesNouns.Shuffle();
		// The pool is shuffled in place and the first eight words become buttons. A shorter list
		// gives fewer buttons.
		foreach (var word in _randomAdjectivesNouns.Take(8))
		{
			var button = new Button
			{
				Text = word,
			};
			_randomWordContainer.AddChild(button);
			button.ButtonDown += () => HandleCommonWordPressed(word);
		}
	}

	private void HandleClearButton()
	{
		// Split() with no arguments splits on whitespace, so dropping the last element removes the
		// last word: "Dark Old Tower" becomes "Dark Old".
		var words = _titleTextEdit.Text.Split().SkipLast(1);
		_titleTextEdit.Text = string.Join(" ", words);
		// Text set from code is run through the same length cap and book update as typed edits.
		HandleTextChanged();
	}

	private void HandleTextChanged()
	{
		// Book titles are capped at 24 characters and chapter titles at 80. Longer text is cut and
		// the caret is moved to the cut point.
		var maxLength = _currentMode == TitleMode.BookTitle ? 24 : 80;
		if (_titleTextEdit.Text.Length > maxLength)
		{
			_titleTextEdit.Text = _titleTextEdit.Text.Remove(maxLength);
			_titleTextEdit.SetCaretColumn(maxLength);
		}
		
		if (_currentMode == TitleMode.BookTitle)
		{
			// Book titles update the book live. Chapter titles only take effect on save.
			_currentBook.Title = _titleTextEdit.Text.Trim();
		}
	}

	private void HandleCommonWordPressed(string text)
	{
		// A single space is added unless the field is empty, so "Dark" plus "Tower" gives "Dark
		// Tower".
		var space = _titleTextEdit.Text != string.Empty ? _titleTextEdit.Text + " " : "";
		_titleTextEdit.Text = space + text;
		HandleTextChanged();
	}

	/// <summary>
	/// The book and mode set here are read by every handler, so Open must run before the popup is
	/// used.
	/// </summary>
	public void Open(BookData book, TitleMode mode)
	{
		Visible = true;
		_currentBook = book;
		_currentMode = mode;
		if (mode == TitleMode.BookTitle)
		{
			_menuTitleLabel.Text = "Book Title";
			_titleTextEdit.Text = _currentBook.Title;
		}
		else if (mode == TitleMode.ChapterTitle)
		{
			_menuTitleLabel.Text = "Chapter Title";
			_titleTextEdit.Text = string.Empty;
		}
		HandleRandomiseWords();
		_saveCloseButton.GrabFocus();
	}

	private void HandleSaveClose()
	{
		if (_titleTextEdit.Text.Trim() == string.Empty)
		{
			return;
		}
		if (_currentMode == TitleMode.BookTitle)
		{
			// If another book already has this name, a notification is fired and the popup stays
			// open.
			if (Global.BookLoader.DoesBookWithNameExists(_currentBook, _titleTextEdit.Text))
			{
				Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "Book with this name already exists");
				return;
			}
		}
		if (_currentMode == TitleMode.ChapterTitle)
		{
			var title = _titleTextEdit.Text.Trim();
			_currentBook.Chapters.Add(title);
			// Inspiration is spent only for chapter titles, after the chapter is added.
			Global.Player.InspirationMeter.LoseInspiration(StaticValues.ChapterInspirationCost);
		}
		Visible = false;
		EmitSignal(SignalName.TitleFinished);
	}

	/// <summary>
	/// Hiding runs the save logic, so a blank or taken title leaves the popup visible.
	/// </summary>
	public new void Hide()
	{
		HandleSaveClose();
	}
}
