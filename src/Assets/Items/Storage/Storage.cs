/*
 * Furniture that holds a fixed number of book slots, opens a shelf menu for the player, and saves
 * and restores which book sits in each slot. _Ready fills BookSlots with empty entries before the
 * base setup, so the save and load methods can index slots by position. Saving writes one book
 * name per slot, null for an empty one, and loading looks each name up through Global.BookLoader
 * and puts it back in the same position.
 */
using Godot;
using Godot.Collections;

public partial class Storage : Furniture, IInteractable, IBookStorage
{
    public bool CanInteract => true;

    [Export] private ShelfMenu _shelfMenu;
    [Export] private int Slots;

    Array<BookStackItem> IBookStorage.BookSlots { get => BookSlots; }

    public Array<BookStackItem> BookSlots = new Array<BookStackItem>();

    public override void _Ready()
    {

        for (int i = 0; i < Slots; i++)
        {
            BookSlots.Add(new BookStackItem()
            {
                Index = 1,
                Book = null
            });
        }

        base._Ready();
    }

    public override void Interact(Player player)
    {
        // The menu opens only once this piece is placed in the level and no other UI state is
        // active.
        if (IsPlacedInLevel && UiStateManager.CurrentState == UiStateManager.State.None)
        {
            _shelfMenu.Open(player, this);
        }
    }

    public void ShowInteractability(Player player)
    {
        player.Keybindings.ShowOpenStorage();
    }

    public void HideInteractability(Player player)
    {
        player.Keybindings.HideOpenStorage();
    }

    public void UpdateSprites()
    {

    }

    protected override Dictionary GetAdditionalSaveData()
    {
        Array<string> bookNames = new();
        foreach (var slot in BookSlots)
        {
            bookNames.Add(slot.Book?.BookName);
        }

        return new Dictionary
        {
            { "books", bookNames },
        };
    }

    protected override void LoadAdditionalSaveData(Dictionary additionalSaveData)
    {
        if (additionalSaveData.TryGetValue("books", out Variant bookNames))
        {
            var bookArray = bookNames.AsGodotArray<string>();

            for (int i = 0; i < Slots; i++)
            {
                var bookName = bookArray[i];

                // Null or empty names mark empty slots, and those slots are left unchanged.
                if (!string.IsNullOrEmpty(bookName))
                {
                    var book = Global.BookLoader.GetBook(bookName);
                    BookSlots[i].Book = book;
                }
            }

            UpdateSprites();
        }
    }
}
