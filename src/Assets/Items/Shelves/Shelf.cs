/*
 * Tracks a shelf's book slots and keeps its world sprites, genre particle effect and menu bonus
 * display in step with them. UpdateSprites must run after the slots change, and the genre bonus
 * used for the multiplier follows the same rule as the effect. The player can open the menu only
 * when standing below the shelf on screen, and the shelf fades when the player is behind it. On
 * demolish, its books are dropped as a stack at its position. Saving and loading store one book
 * name per slot, so books return to the same slots.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class Shelf : Furniture, IInteractable, IBookStorage
{
    [Export] ShelfMenu _shelfMenu;
    [Export] private Godot.Collections.Array<Sprite2D> _worldBookSlotsTextures;
    /// <summary>
    /// Slot capacity: _Ready creates this many empty entries in BookSlots, and HasSpace compares
    /// the filled count against it.
    /// </summary>
    [Export] int Slots;
    public Godot.Collections.Array<BookStackItem> BookSlots = new();
    [Export] public Godot.Collections.Array<Node2D> CustomerPositions;
    /// <summary>
    /// Picks a random marker on every read, so two reads can return different positions.
    /// </summary>
    public Node2D CustomerPosition => CustomerPositions.PickRandom();

    [Export] CpuParticles2D _genreEffect;
    [Export] private Color _sciFi = new("7d7f99");
    [Export] private Color _fantasy = new("7758ab");
    [Export] private Color _nonFiction = new("50a7e8");
    [Export] private Color _thriller = new("3d56d2");
    [Export] private Color _romance = new("d6779d");

    [Export] PackedScene _bookStackScene;

    /// <summary>
    /// Godot's 2D Y axis grows downward, so this holds only while the player stands lower on screen
    /// than the shelf, in front of it.
    /// </summary>
    public bool CanInteract => GlobalPosition.Y < Global.Player.GlobalPosition.Y;

    Godot.Collections.Array<BookStackItem> IBookStorage.BookSlots => BookSlots;

    public override void _Ready()
    {
        _genreEffect.Emitting = false;
        for (int i = 0; i < Slots; i++)
        {
            // Each slot entry exists from the start with a null Book; the other methods treat a
            // null Book as an empty slot rather than removing entries.
            BookSlots.Add(new BookStackItem { Index = 1, Book = null });
        }
        base._Ready();
        ClickArea.BodyEntered += HandleBodyEnteredIntoClickArea;
        ClickArea.BodyExited += HandleBodyExitedClickArea;
    }
    private void HandleBodyExitedClickArea(Node2D body)
    {
        if (body is not Player)
            return;

        Modulate = new Color("ffffff");
    }

    private void HandleBodyEnteredIntoClickArea(Node2D body)
    {
        if (body is not Player player)
            return;

        bool playerIsBehind = player.GlobalPosition.Y < GlobalPosition.Y;
        // When the player's Y is above the shelf's, the player is behind it, so the shelf becomes
        // partly transparent to keep the player visible.
        Modulate = playerIsBehind ? new Color("ffffff59") : new Color("ffffff");
    }

    public override void _Process(double delta)
    {

    }

    public override void Interact(Player player)
    {
        if (!IsPlacedInLevel)
            return;

        if (UiStateManager.CurrentState != UiStateManager.State.None)
            return;

        // The same in-front check as CanInteract, repeated so a direct call cannot open the menu
        // from behind.
        if (GlobalPosition.Y >= player.GlobalPosition.Y)
            return;

        _shelfMenu.Open(player, this);

    }

    internal bool HasSpace()
    {
        // Counts filled slots against capacity: with 4 slots and 3 books this is true, and with 4
        // books it is false.
        return Slots > BookSlots.Count(x => x.Book != null);
    }

    internal void UpdateSprites()
    {
        for (int i = 0; i < BookSlots.Count; i++)
        {
            // Slot i drives sprite i, and an empty slot sets a null texture, which clears the
            // picture.
            _worldBookSlotsTextures[i].Texture = BookSlots[i]?.Book?.CoverSmallTexture;
        }

        if (IsGenreBonusActivate())
        {
            Book.Genre genre = BookSlots.First(x => x.Book != null).Book.Genre;
            int bookSameGenre = BookSlots.Count(x => x.Book?.Genre == genre);
            // The number of particles equals the number of matching books, so a fuller
            // single-genre shelf shows more particles.
            _genreEffect.Amount = bookSameGenre;
            _genreEffect.Emitting = true;
            _genreEffect.Texture = Global.Level.Shop.BackgroundEffect.GetGenreMiniIcon(genre);
            _shelfMenu.ActivateBonus(genre);
        }
        else
        {
            _genreEffect.Emitting = false;
            _shelfMenu.ActivateBonus(Book.Genre.None);

        }
    }

    public double GetGenreBonusMultiplier()
    {
        if (IsGenreBonusActivate())
        {
            Book.Genre genre = BookSlots.First(x => x.Book != null).Book.Genre;
            int bookSameGenre = BookSlots.Count(x => x.Book?.Genre == genre);
            // Each book of the shared genre adds 0.5: three fantasy books give 1 + 3 × 0.5 = 2.5,
            // and 3.0 if the shelf's own genre is also fantasy.
            double bonus = 1 + bookSameGenre * 0.5;
            if (this.ItemResource.Genre == genre)
                bonus += 0.5;

            return bonus;
        }
        else
        {
            return 1;
        }
    }

    public bool IsGenreBonusActivate()
    {
        // A bonus needs at least two books, and all books present must share the first book's
        // genre; empty slots are ignored.
        if (BookSlots.Count(x => x.Book != null) > 1)
        {
            Book.Genre genre = BookSlots.First(x => x.Book != null).Book.Genre;
            if (BookSlots.Where(x => x.Book != null).All(slotWithBook => slotWithBook.Book.Genre == genre))
                return true;
        }

        return false;
    }

    internal Godot.Collections.Array<BookStackItem> GetAllBookSlots()
    {
        return BookSlots;
    }

    public void ShowInteractability(Player player)
    {
        if (!CanInteract)
            return;

        player.Keybindings.ShowOpenShelf();
        if (player.FollowingNpc != null)
        {
            player.Keybindings.ShowPointToShelf();
        }
    }

    public void HideInteractability(Player player)
    {
        player.Keybindings.HideOpenShelf();
        player.Keybindings.HidePointToShelf();
    }

    internal bool HasBook(BookResource bookWanted)
    {
        return BookSlots.Any(x => x.Book == bookWanted);
    }

    public override void Demolish()
    {
       // Collects only the filled slots' books; an empty shelf spawns no stack.
       var books = BookSlots.Where(x=> x.Book != null).Select(x => x.Book).ToGodotArray();
        if (books.Any())
        {
            BookStack bookStack = _bookStackScene.Instantiate<BookStack>();
            bookStack.GlobalPosition = this.GlobalPosition;
            GetParent<MainLevel>().AddBookStack(bookStack);
            bookStack.Instantiate(books);
        }
        base.Demolish();
    }

    protected override Godot.Collections.Dictionary GetAdditionalSaveData()
    {
        var bookInSlots = new Godot.Collections.Array<string>();
        foreach (var slot in BookSlots)
        {
            // Empty slots are saved as null so every name keeps its slot index.
            bookInSlots.Add(slot.Book?.BookName);
        }
        return new Godot.Collections.Dictionary {
            { "books", bookInSlots },
        };
    }

    protected override void LoadAdditionalSaveData(Godot.Collections.Dictionary additionalSaveData)
    {
        if (additionalSaveData.TryGetValue("books", out Variant value))
        {
            Godot.Collections.Array<string> bookInSlots = value.AsGodotArray<string>();
            // Reads by slot index, relying on _Ready having already created Slots entries to
            // receive the books.
            for (int i = 0; i < Slots; i++)
            {
                string slot = bookInSlots[i];
                if (!string.IsNullOrEmpty(slot))
                {
                    var book = Global.BookLoader.GetBook(slot);
                    BookSlots[i].Book = book;
                }
            }

            UpdateSprites();
        }
    }

    public bool HasAnyBook()
    {
        return BookSlots.Any(x => x.Book != null);
    }

    void IBookStorage.UpdateSprites()
    {
        UpdateSprites();
    }
}
