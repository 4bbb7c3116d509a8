/*
 * Shows one new book release as a card with a select button. Initiate fills the labels from a
 * BookResource and enables the button. Pressing the button emits NewBookOptionClicked with that
 * resource. Reset blanks the card and disables it, and ChangeToPay changes only the button text.
 */
using Godot;

public partial class NewBookOption : VBoxContainer
{
	[Export] private TextureRect _coverTextureRect;
	[Export] private Label _bookNameLabel;
	[Export] private Label _authorLabel;
	[Export] private Label _genreLabel;
	[Export] private Label _priceLabel;
	[Export] private Button _selectButton;

	/// <summary>
	/// Only Initiate sets this, and Reset leaves it in place.
	/// </summary>
	public BookResource BookResource { get; private set; }
	
	[Signal]
	public delegate void NewBookOptionClickedEventHandler(BookResource bookResource);
	
	public override void _Ready()
	{
	    // ButtonDown fires on press, not on release.
	    _selectButton.ButtonDown += () =>
	    {
	        EmitSignal(SignalName.NewBookOptionClicked, BookResource);
	    };
	}
	
	
	public void Initiate(BookResource bookResource)
	{
	    _selectButton.Text = "Unlock";
	    
	    // Turns the button back on in case Reset or Disable switched it off.
	    _selectButton.Disabled = false;
	    _selectButton.FocusMode = FocusModeEnum.All;
	    
	    BookResource = bookResource;
	    _coverTextureRect.Texture = BookResource.CoverBigTexture;
	    _bookNameLabel.Text = BookResource.BookName;
	    _authorLabel.Text = "by " + BookResource.AuthorName;
	    _genreLabel.Text = BookResource.Genre.ToString();
	    _priceLabel.Text = "£" + BookResource.Price;
	}

	public void Reset()
	{
	    _selectButton.Text = "Unlock";
	    _coverTextureRect.Texture = null;
	    _bookNameLabel.Text = string.Empty;
	    _authorLabel.Text = string.Empty;
	    _genreLabel.Text = string.Empty;
	    _priceLabel.Text = string.Empty;
	    Disable();
	}

	public void ChangeToPay()
	{
	    _selectButton.Text = "£50 to unlock";
	}

	/// <summary>
	/// Shares its name with Control.GrabFocus but sends focus to the select button instead of the
	/// container.
	/// </summary>
	public void GrabFocus()
	{
	    _selectButton.GrabFocus();
	}

	public void Disable()
	{
	    _selectButton.Disabled = true;
	    // With FocusMode None, keyboard or controller navigation skips the disabled button.
	    _selectButton.FocusMode = FocusModeEnum.None;
	}
}
