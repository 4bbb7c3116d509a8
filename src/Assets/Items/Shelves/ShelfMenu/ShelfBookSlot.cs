/*
 * A toggle button showing the small cover of the book held by its BookStackItem, whose Book it
 * reads and overwrites. A normal press emits BookSelected, and a right mouse button or joypad X
 * press emits QuickMoveBookSelected. Instantiate must run before PlaceBook or RemoveBook, because
 * both dereference BookStackItem.
 */
using Godot;

public partial class ShelfBookSlot : Button
{
    [Signal]
    public delegate void BookSelectedEventHandler();

    [Signal]
    public delegate void QuickMoveBookSelectedEventHandler();

    public BookStackItem BookStackItem { get; private set; }

    public override void _Ready()
    {
        ToggleMode = true;
        Pressed += () => EmitSignal(SignalName.BookSelected);
        GuiInput += HandleGuiInput;
    }

    private void HandleGuiInput(InputEvent @event)
    {
        // The IsPressed check keeps the button's release from emitting a second quick-move signal.
        if ((@event is InputEventMouseButton { ButtonIndex: MouseButton.Right } ||
             @event is InputEventJoypadButton { ButtonIndex: JoyButton.X }) && @event.IsPressed())
        {
            EmitSignal(SignalName.QuickMoveBookSelected);
        }
    }

    public void Instantiate(BookStackItem bookStackItem)
    {
        BookStackItem = bookStackItem;
        Icon = bookStackItem.Book?.CoverSmallTexture;
    }

    public void RemoveBook()
    {
        PlaceBook(null);
    }

    public void PlaceBook(BookResource book)
    {
        // Writes into the shared BookStackItem, so anything else holding that item sees the new
        // book.
        BookStackItem.Book = book;
        Icon = book?.CoverSmallTexture;
    }
}
