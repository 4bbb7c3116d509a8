/*
 * Shows a two-grid menu where the player swaps books between their carried book stack and a shelf
 * or other book storage. Open must run first: it stores the player and storage, registers the menu
 * with UiStateManager, removes the controls that don't apply to this kind of storage, and rebuilds
 * both grids with one slot per book entry. It also wires each slot's focus, select and quick-move
 * events. The pending pick lives in the details panel as SourceBookSlot, and the next pick swaps
 * the two slots' books. CloseContext cancels a pending pick before it will close anything.
 */
using Godot;

public partial class ShelfMenu : BControl, IUiContext
{
    #region NodeRefs

    /// <summary>
    /// The details panel holds the selected source slot that every transfer reads and clears.
    /// </summary>
    [Export] private ShelfBookDetails _shelfBookDetailsMenu;
    [Export] private GridContainer _playerBooksContainer;
    [Export] private GridContainer _shelfBooksContainer;
    [Export] private PackedScene _shelfBookItemScene;
    [Export] private Button _closeButton;
    [Export] private TextureRect _genreBonusIcon;
    [Export] private Control _pointToShelfBinding;
    [Export] private Control _bonusGuideBox;
    [Export] private Control _playerPanel;
    [Export] private Control _shelfPanel;
    [Export] private Button _expandShelfSpacesButton;
    [Export] private Button _retractShelfSpacesButton;
    [Export] private Control _bindingsPanel;
    [Export] private Label _spaceLabel;

    #endregion

    #region PrimaryVars

    private Player _player;
    /// <summary>
    /// Storage being edited; only a Shelf instance allows pointing an NPC at it and hides the
    /// expand/retract buttons.
    /// </summary>
    private IBookStorage _shelf;
    private bool _isActive;

    #endregion

    public override void _Ready()
    {
        Visible = false;
        _pointToShelfBinding.Visible = false;
        _closeButton.ButtonUp += CloseContext;
        _expandShelfSpacesButton.ButtonDown += HandleExpandShelfSpaces;
        _retractShelfSpacesButton.ButtonDown += HandleRetractShelfSpaces;
    }

    /// <summary>
    /// Compact layout uses three columns in a smaller panel and shows the bindings panel again; the
    /// expand handler below reverses this with four columns and hidden bindings.
    /// </summary>
    private void HandleRetractShelfSpaces()
    {
        _shelfBooksContainer.Columns = 3;
        _shelfPanel.Size = new Vector2(164, 182);
        _bindingsPanel.Visible = true;
    }

    private void HandleExpandShelfSpaces()
    {
        _shelfBooksContainer.Columns = 4;
        _shelfPanel.Size = new Vector2(312, 252);
        _bindingsPanel.Visible = false;
    }

    public override void _Input(InputEvent @event)
    {
        // Cancel acts only while this menu is the current context, so a cancel aimed at another
        // menu is ignored here; with a pick pending, CloseContext only drops the pick.
        if (@event.IsActionPressed("gamepad_cancel_action") && UiStateManager.CurrentState == UiStateManager.State.ShelfMenu && UiStateManager.CurrentContext == this)
        {
            CloseContext();
        }

        // Pointing works only for a real Shelf: the following NPC is sent to it and then stops
        // following the player.
        if (Visible && @event.IsActionPressed("point_to_shelf") && Global.Player.FollowingNpc != null)
        {
            if (_shelf is Shelf shelf)
            {
                Global.Player.FollowingNpc.TargetShelf(shelf, true);
                Global.Player.StopNpcFollowing(Global.Player.FollowingNpc);
            }
        }
    }

    public void Open(Player player, IBookStorage shelf)
    {
        // don't open if another menu is already open
        if (UiStateManager.CurrentState != UiStateManager.State.None)
        {
            return;
        }

        _player = player;
        _shelf = shelf;

        _isActive = true;
        Visible = true;

        UiStateManager.OpenMenu(this, UiStateManager.State.ShelfMenu, true);

        // A Shelf loses the expand/retract buttons, while other storage loses the bonus guide; the
        // IsInstanceValid checks skip nodes already freed by an earlier Open.
        if (_shelf is Shelf)
        {
            if (IsInstanceValid(_expandShelfSpacesButton))
            {
                _expandShelfSpacesButton?.QueueFree();
            }
            if (IsInstanceValid(_retractShelfSpacesButton))
            {
                _retractShelfSpacesButton?.QueueFree();
            }
            _spaceLabel.Text = "Shelf spaces";
        }
        else
        {
            if (IsInstanceValid(_bonusGuideBox))
            {
                _bonusGuideBox?.QueueFree();
            }
            // A two-column grid becomes three columns and both panels move; once it has three
            // columns, later opens skip this.
            if (_shelfBooksContainer.Columns == 2)
            {
                _shelfBooksContainer.Columns = 3;
                _playerPanel.Position = new Vector2(24, 82);
                _shelfPanel.Position = new Vector2(226, 82);
            }
            _spaceLabel.Text = "Storage spaces";
        }

        // clear player items
        foreach (Node node in _playerBooksContainer.GetChildren())
        {
            node.QueueFree();
        }

        // add player resources items
        ShelfBookSlot firstSlot = null;
        foreach (BookStackItem book in player.BookStack.Books)
        {
            var shelfBookItem = _shelfBookItemScene.Instantiate<ShelfBookSlot>();
            shelfBookItem.Instantiate(book);

            // Each local function captures this iteration's slot, so every slot's handlers act on
            // that slot; selection goes through the same transfer handler in both grids, and only
            // the quick-move flag differs.
            void ShelfBookItemHighlight() => _shelfBookDetailsMenu.Highlight(shelfBookItem);
            void BookSelectedCallback() => HandleBookTransferToShelf(shelfBookItem);
            void QuickMoveSelectedCallback() => HandleQuickMove(shelfBookItem, true);
            shelfBookItem.FocusEntered += ShelfBookItemHighlight;
            shelfBookItem.BookSelected += BookSelectedCallback;
            shelfBookItem.QuickMoveBookSelected += QuickMoveSelectedCallback;

            _playerBooksContainer.AddChild(shelfBookItem);

            // Only the first player slot takes focus; with an empty book stack, nothing is focused
            // here.
            if (firstSlot == null)
            {
                firstSlot = shelfBookItem;
                firstSlot.GrabFocus();
            }
        }

        // clear shelf items
        foreach (Node node in _shelfBooksContainer.GetChildren())
        {
            node.QueueFree();
        }
        
        // add shelf resources items
        foreach (BookStackItem book in shelf.BookSlots)
        {
            var shelfBookItem = _shelfBookItemScene.Instantiate<ShelfBookSlot>();
            shelfBookItem.Instantiate(book);

            void ShelfBookSlotHighlight() => _shelfBookDetailsMenu.Highlight(shelfBookItem);
            void ShelfBookItemSelectedCallback() => HandleBookTransferToShelf(shelfBookItem);
            void QuickMoveSelectedCallback() => HandleQuickMove(shelfBookItem, false);
            shelfBookItem.FocusEntered += ShelfBookSlotHighlight;
            shelfBookItem.BookSelected += ShelfBookItemSelectedCallback;
            shelfBookItem.QuickMoveBookSelected += QuickMoveSelectedCallback;

            _shelfBooksContainer.AddChild(shelfBookItem);
        }

        // The point-to-shelf hint appears only while an NPC follows the player, the same condition
        // _Input checks.
        _pointToShelfBinding.Visible = player.FollowingNpc != null;
    }

    /// <summary>
    /// Quick move scans the opposite grid for the first slot whose entry has no book, selects the
    /// clicked slot through the details panel, and passes that empty slot to the transfer handler.
    /// If the other grid has no empty slot, nothing happens.
    /// </summary>
    private void HandleQuickMove(ShelfBookSlot shelfBookItem, bool isPlayerInventory)
    {
        if (isPlayerInventory)
        {
            foreach (Node child in _shelfBooksContainer.GetChildren())
            {
                if (child is ShelfBookSlot slot)
                {
                    if (slot.BookStackItem?.Book == null)
                    {
                        _shelfBookDetailsMenu.Select(shelfBookItem);
                        HandleBookTransferToShelf(slot);
                        return;
                    }
                }
            }
        }
        else
        {
            foreach (Node child in _playerBooksContainer.GetChildren())
            {
                if (child is ShelfBookSlot slot)
                {
                    if (slot.BookStackItem?.Book == null)
                    {
                        _shelfBookDetailsMenu.Select(shelfBookItem);
                        HandleBookTransferToShelf(slot);
                        return;
                    }
                }
            }
        }
    }

    /** Callback for when a shelf spot is selected, or when a reource is in the process of being moved  */
    private async void HandleBookTransferToShelf(ShelfBookSlot selectedShelfBookItem)
    {
        // select item if none is selected
        if (_shelfBookDetailsMenu.SourceBookSlot == null &&
            selectedShelfBookItem?.BookStackItem?.Book != null)
        {
            // Clicking an empty slot with nothing selected does nothing.
            _shelfBookDetailsMenu.Select(selectedShelfBookItem);
        }
        else if (_shelfBookDetailsMenu.SourceBookSlot != null)
        {
            // otherwise, perform transfer
            ShelfBookSlot sourceBookSlot = _shelfBookDetailsMenu.SourceBookSlot;
            // The swap moves whatever each slot holds. If book A moves onto an empty slot, the
            // source is given the empty slot's cached resource (null) and the destination gets A.
            BookStackItem sourceBook = sourceBookSlot.BookStackItem;
            BookStackItem destinationBook = selectedShelfBookItem.BookStackItem;

            // Cache the books before removing them
            BookResource sourceBookResource = sourceBook.Book;
            BookResource destinationBookResource = destinationBook.Book;

            // Remove the book from both slots
            sourceBookSlot.RemoveBook();
            // Both resources are cached before either slot is cleared, so neither is lost during
            // the swap.
            selectedShelfBookItem.RemoveBook();

            // swap the cached books
            sourceBookSlot.PlaceBook(destinationBookResource);
            selectedShelfBookItem.PlaceBook(sourceBookResource);

            // clear selection
            await ToSignal(GetTree(), "physics_frame");
            sourceBookSlot.ButtonPressed = false;
            selectedShelfBookItem.ButtonPressed = false;
            _shelfBookDetailsMenu.Clear();

            // update storage and inventory
            _player.BookStack.UpdateSprites();
            _shelf.UpdateSprites();

            Global.Player.CharacterComposition.PlayPickUpSound();
        }
    }

    public void ActivateBonus(Book.Genre bookGenre)
    {
        // The genre icon comes from the shop's background effect and replaces the bonus icon's
        // texture.
        Texture2D genreIcon = Global.Level.Shop.BackgroundEffect.GetGenreIcon(bookGenre);
        _genreBonusIcon.Texture = genreIcon;
    }

    public async void CloseContext()
    {
        // if in the middle of transferring a book, exit transfering book. Don't close menu.
        if (_shelfBookDetailsMenu.SourceBookSlot != null)
        {
            _shelfBookDetailsMenu.Clear();
            return;
        }

        // if not in the middle of transfering a book, close menu
        Visible = false;
        _isActive = false;
        // UiStateManager learns of the close only after the next process frame, so CurrentState
        // still reports the shelf menu for that frame even though the menu is hidden.
        await ToSignal(GetTree(), "process_frame");
        UiStateManager.ClosedMenu();
    }
}
