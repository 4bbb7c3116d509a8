/*
 * Menu for writing player books. It lists unpublished books as buttons and shows the chosen book's
 * title, generated cover and chapters. Title, cover and publishing are handed to sub-dialogs whose
 * finishing signals call Refresh. _currentBook is the shared state: new-book and list buttons set
 * it, and Refresh drops it once the book is published. Refresh rebuilds every child control, so
 * each edit ends by calling it.
 */
using Godot;

public partial class WorkstationMenu : BControl, IUiContext
{
    [Export] private Control _booksContainer;
    [Export] private Button _newBookButton;
    [Export] private Control _bookPanel;
    [Export] private Label _titleLabel;
    [Export] private TextureRect _coverTextureRect;
    [Export] private Control _chaptersContainer;
    [Export] private PackedScene _chapterEntryScene;
    [Export] private Button _titleButton;
    [Export] private Button _addChapterButton;
    [Export] private Button _coverButton;
    [Export] private Button _publishButton;
    [Export] private Button _closeButton;
    [Export] private TitleSelector _titleSelector;
    [Export] private CoverSelector _coverSelector;
    [Export] private PublishModal _publishModal;

    /// <summary>
    /// Null means no book is chosen, and Refresh then hides the book panel.
    /// </summary>
    private BookData _currentBook;

    public override void _Ready()
    {
        Visible = false;
        _newBookButton.ButtonDown += HandleNewBook;
        _titleButton.ButtonDown += () => _titleSelector.Open(_currentBook, TitleSelector.TitleMode.BookTitle);
        _addChapterButton.ButtonDown += HandleAddChapter;
        _coverButton.ButtonDown += () => _coverSelector.Open(_currentBook);
        _publishButton.ButtonDown += HandlePublish;
        _closeButton.ButtonDown += CloseContext;
        _titleSelector.TitleFinished += Refresh;
        _coverSelector.CoverSelected += Refresh;
        _publishModal.PublishModalClosed += Refresh;
    }

    public void Open()
    {
        // Opening is refused while any other menu state is active.
        if (UiStateManager.CurrentState != UiStateManager.State.None)
        {
            return;
        }

        Visible = true;
        UiStateManager.OpenMenu(this, UiStateManager.State.WorkstationMenu);
        Refresh();
        _newBookButton.GrabFocus();
    }

    private void HandleNewBook()
    {
        _currentBook = Global.BookLoader.AddNewPlayerBookData();
        Refresh();
    }

    private void HandleAddChapter()
    {
        // Only checks the inspiration amount against the chapter cost; if it is below, a
        // notification and failure sound follow and no chapter dialog opens.
        if (Global.Player.InspirationMeter.InspirationAmount < StaticValues.ChapterInspirationCost)
        {
            Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "Not enough inspiration for a chapter");
            SoundPlayer.Failure();
            return;
        }

        _titleSelector.Open(_currentBook, TitleSelector.TitleMode.ChapterTitle);
    }

    private void HandlePublish()
    {
        // Publishing needs a non-empty title and at least one chapter.
        if (_currentBook.Title == string.Empty || _currentBook.Chapters.Count == 0)
        {
            Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "A book needs a title and a chapter");
            SoundPlayer.Failure();
            return;
        }

        _publishModal.Open(_currentBook);
    }

    private void Refresh()
    {
        // After the publish modal closes, a published book is deselected so the panel hides and
        // the book leaves the list.
        if (_currentBook?.IsPublished == true)
        {
            _currentBook = null;
        }

        foreach (var child in _booksContainer.GetChildren())
        {
            // QueueFree defers deletion, so the old buttons linger until the end of the frame
            // alongside the new ones.
            child.QueueFree();
        }

        foreach (var book in Global.BookLoader.PlayerBooks)
        {
            if (book.IsPublished)
            {
                continue;
            }

            var bookButton = new Button { Text = book.Title == string.Empty ? "Untitled" : book.Title };
            // Each button's closure captures its own foreach book and selects it.
            bookButton.ButtonDown += () =>
            {
                _currentBook = book;
                Refresh();
            };
            _booksContainer.AddChild(bookButton);
        }

        _bookPanel.Visible = _currentBook != null;
        if (_currentBook == null)
        {
            return;
        }

        _titleLabel.Text = _currentBook.Title == string.Empty ? "Untitled" : _currentBook.Title;
        _coverTextureRect.Texture = Global.BookLoader.GenerateCover(_currentBook);

        foreach (var child in _chaptersContainer.GetChildren())
        {
            child.QueueFree();
        }

        var chapters = _currentBook.Chapters;
        for (var i = 0; i < chapters.Count; i++)
        {
            // Copies the loop counter because the for variable is shared across iterations;
            // without the copy, every closure would see chapters.Count.
            var index = i;
            var entry = _chapterEntryScene.Instantiate<ChapterEntry>();
            _chaptersContainer.AddChild(entry);
            entry.Initiate(chapters[index]);
            // Edge moves are ignored by SwapChapters. With 3 chapters, MoveUp on index 0 asks for
            // -1 and MoveDown on index 2 asks for 3, and both return without a swap.
            entry.MoveUp += () => SwapChapters(index, index - 1);
            entry.MoveDown += () => SwapChapters(index, index + 1);
            entry.DeletedChapter += () =>
            {
                // The list is the book's own Chapters, so the removal edits the book directly, and
                // Refresh rebuilds the entries so later indices are fresh.
                chapters.RemoveAt(index);
                Refresh();
            };
        }
    }

    private void SwapChapters(int index, int otherIndex)
    {
        var chapters = _currentBook.Chapters;
        if (otherIndex < 0 || otherIndex >= chapters.Count)
        {
            return;
        }

        (chapters[index], chapters[otherIndex]) = (chapters[otherIndex], chapters[index]);
        Refresh();
    }

    /// <summary>
    /// Hides the sub-dialogs as well, so none stay open after the menu closes, then releases the UI
    /// state.
    /// </summary>
    public void CloseContext()
    {
        Visible = false;
        _titleSelector.Visible = false;
        _coverSelector.Hide();
        _publishModal.Visible = false;
        UiStateManager.ClosedMenu();
    }
}
