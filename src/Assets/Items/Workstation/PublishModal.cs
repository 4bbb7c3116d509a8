/*
 * Shows a publish dialog for a book. Publishing stamps the chosen genre, registers the book with
 * Global.BookLoader, unlocks it in the shop and marks it published. It then shows a congratulation
 * for one second before closing.
 */
using Godot;

public partial class PublishModal : BControl
{
    [Export] private Button _closeButton;
    [Export] private Button _publishButton;
    [Export] private OptionButton _genreButton;
    [Export] private Label _congratsLabel;

    private BookData _currentBook;

    public override void _Ready()
    {
        _congratsLabel.Visible = false;
        Visible = false;
        _closeButton.ButtonDown += CloseContext;
        _publishButton.ButtonDown += HandlePublish;
    }

    public void Open(BookData bookData)
    {
        Visible = true;
        _currentBook = bookData;

        _congratsLabel.Visible = false;

        _closeButton.GrabFocus();
    }

    private async void HandlePublish()
    {
        // A book that is already published does nothing here, so repeated presses cannot add it
        // twice.
        if (_currentBook.IsPublished)
            return;

        // publish book
        var genre = (Book.Genre)_genreButton.GetItemId(_genreButton.Selected);
        // The genre comes from the selected item's id, not its index, so option ids must match
        // Book.Genre values.
        _currentBook.Genre = genre;

        var bookResource = Global.BookLoader.AddNewBook(_currentBook);
        Global.Level.Shop.UnlockBook(bookResource);

        _currentBook.IsPublished = true;

        _congratsLabel.Visible = true;

        SoundPlayer.Success();

        await ToSignal(GetTree().CreateTimer(1.0f), SceneTreeTimer.SignalName.Timeout);

        // The achievement is set only outside the demo, with Steam active and not flagged off
        // Steam.
        if (!Global.IsDemo && !Global.IsOffSteam && Global.IsSteamActive)
        {
            var achievement = "book_written";
            GodotSteam.Steam.SetAchievement(achievement);
            GodotSteam.Steam.StoreStats();
        }

        CloseContext();
    }

    private void CloseContext()
    {
        Visible = false;

        // Emitted both by the close button and after a publish.
        EmitSignal(SignalName.PublishModalClosed);
    }

    [Signal]
    public delegate void PublishModalClosedEventHandler();
}
