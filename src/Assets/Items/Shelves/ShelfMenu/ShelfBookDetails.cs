/*
 * Shows a shelf slot's book in a detail panel. Highlight only redraws the panel, while Select also
 * records the slot in SourceBookSlot. Clear unpresses that recorded slot and blanks every field.
 * Unlike the sell screen, the price comes from the book's own GetSellPrice.
 */
using Godot;

public partial class ShelfBookDetails : BControl
{
    [Export] private TextureRect _coverTextureRect;
    [Export] private Label _bookName;
    [Export] private Label _authorName;
    [Export] private Label _genre;
    [Export] private Label _price;

    public ShelfBookSlot SourceBookSlot { get; private set; }

    public void Highlight(ShelfBookSlot slot)
    {
        // A slot with no stack item, or with an empty stack, gives a null cover and empty texts
        // instead of throwing.
        var book = slot.BookStackItem?.Book;
        _coverTextureRect.Texture = book?.CoverBigTexture;
        _bookName.Text = book?.BookName ?? string.Empty;
        _authorName.Text = book?.AuthorName ?? string.Empty;
        _genre.Text = book?.Genre.ToString() ?? string.Empty;
        _price.Text = book == null ? string.Empty : $"£{book.GetSellPrice()}";
    }

    public void Select(ShelfBookSlot slot)
    {
        SourceBookSlot = slot;
        Highlight(slot);
    }

    public void Clear()
    {
        // Skips the unpress when the recorded slot is null or has been freed since it was
        // selected.
        if (IsInstanceValid(SourceBookSlot))
        {
            SourceBookSlot.ButtonPressed = false;
        }
        SourceBookSlot = null;
        _coverTextureRect.Texture = null;
        _bookName.Text = string.Empty;
        _authorName.Text = string.Empty;
        _genre.Text = string.Empty;
        _price.Text = string.Empty;
    }
}
