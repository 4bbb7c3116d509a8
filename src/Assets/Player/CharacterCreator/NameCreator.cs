/*
 * Builds an on-screen keyboard of letter buttons for typing a character name and strips newlines
 * and tabs from the name box. On accept, it stores the name on the global player, derives a save
 * file name from it, hides the panel and emits NameSelected. The panel stays hidden until Open is
 * called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

public partial class NameCreator : BControl
{
	[Export]
	private Button _acceptButton;
	[Export]
	private Button _removeButton;
	[Export]
	private TextEdit _nameBox;
	[Export]
	private Control _lettersRowOne;
	[Export]
	private Control _lettersRowTwo;
	[Export]
	private Control _lettersRowThree;
	[Export]
	private Control _extraRow;

	[Signal]
	public delegate void NameSelectedEventHandler();

	public override void _Ready()
	{
		this.Visible = false;

		foreach (string letter in new List<string>() { "Q", "W", "E", "R", "T", "Y", "U", "I", "O", "P" })
		{
			AddLetter(_lettersRowOne, letter);
		}
		foreach (string letter in new List<string>() { "A", "S", "D", "F", "G", "H", "J", "K", "L" })
		{
			AddLetter(_lettersRowTwo, letter);
		}
		foreach (string letter in new List<string>() { "Z", "X", "C", "V", "B", "N", "M" })
		{
			AddLetter(_lettersRowThree, letter);
		}

		AddLetter(_extraRow, "Space", " ");
		AddLetter(_extraRow, "-", "-");

		_acceptButton.ButtonDown += () =>
		{
			Global.Player.CharacterName = this._nameBox.Text;

			// Spaces become hyphens, and each invalid file-name character is replaced by an
			// underscore, e.g. "Ann Lee" gives "Ann-Lee.json".
			string playerFileName = string.Join("_", Global.Player.CharacterName.Replace(" ", "-").Split(System.IO.Path.GetInvalidFileNameChars())) + ".json";
			Global.GlobalSaveFileName = playerFileName;

			this.Visible = false;

			EmitSignal(SignalName.NameSelected);
		};
		_removeButton.ButtonDown += () =>
		{
			// Drops the last character; empty text stays empty.
			var shortenedText = new string(this._nameBox.Text.SkipLast(1).ToArray());
			this._nameBox.Text = shortenedText;
		};

		this._nameBox.TextChanged += () =>
		{
			_nameBox.Text = _nameBox.Text.Replace("\n", "");
			_nameBox.Text = _nameBox.Text.Replace("\t", "");
			// A large column moves the caret to the end of the text.
			_nameBox.SetCaretColumn(1000);
		};
	}

	private void AddLetter(Control parent, string letter, string value = "")
	{
		Button letterBox = new();

		letterBox.Text = letter;
		letterBox.ThemeTypeVariation = "SlimButton";

		letterBox.ButtonDown += () =>
		{
			// Keys with a value, like "Space", append that value instead of their label.
			_nameBox.Text += string.IsNullOrEmpty(value) ? letter : value;
		};

		parent.AddChild(letterBox);
	}

	public override void _Process(double delta)
	{
		// Runs every frame, so a blank or whitespace-only name can never be accepted.
		_acceptButton.Disabled = string.IsNullOrWhiteSpace(this._nameBox.Text);
	}

	internal void Open()
	{
		this.Visible = true;
	}
}
