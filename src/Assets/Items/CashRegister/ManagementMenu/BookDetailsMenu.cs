/*
 * Fills the book details panel from a BookMenuItem's book: cover, name, author, price and genre,
 * plus sold and owned counts queried from the level's shop.
 */
using Godot;

public partial class BookDetailsMenu : BControl
{
	#region Branched

    [Export]
	private TextureRect _coverTextureRect;

	[Export]
	private Label _bookName;

	[Export]
	private Label _authorName;

	[Export]
	private Label _price;

	[Export]
	private Label _genre;

	[Export]
	private Label _previouslySold;

	[Export]
	private Label _currentlyStockedLabel;

    public override void _Ready()
    {
    }

	internal void Update(BookMenuItem instance)
	{
		_coverTextureRect.Texture = instance.Book.CoverBigTexture;
        _bookName.Text = instance.Book.BookName;
        _authorName.Text = instance.Book.AuthorName;
        _price.Text = $"£{instance.Book.Price}";
        _genre.Text = instance.Book.Genre.ToString();

        // The sold count is looked up with the book resource itself, while the owned count is
        // looked up by the book's name.
        int previouslySold = Global.Level.Shop.GetBookSoldCounter(instance.Book);
        int currentlySelling = Global.Level.Shop.GetBookOwnedCount(instance.Book.BookName);

		// A count of 0 shows "Never sold"; a count of 3 shows "Sold 3x".
		_previouslySold.Text = previouslySold == 0 ? "Never sold" : $"Sold {previouslySold}x";
		_currentlyStockedLabel.Text = $"{currentlySelling}x owned";
	}

	#endregion
}
