/*
 * Fills the sell screen's detail panel from a book plus a price supplied by the caller rather than
 * read from the book, prefixing the price with a pound sign, so 12 shows as "£12".
 */
using Godot;

public partial class BookDetails : BControl
{
    [Export] private TextureRect _coverTextureRect;
    [Export] private Label _bookName;
    [Export] private Label _authorName;
    [Export] private Label _genre;
    [Export] private Label _price;

    public void Select(BookResource book, int price)
    {
        _coverTextureRect.Texture = book.CoverBigTexture;
        _bookName.Text = book.BookName;
        _authorName.Text = book.AuthorName;
        _genre.Text = book.Genre.ToString();
        _price.Text = $"£{price}";
    }
}
