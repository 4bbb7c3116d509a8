/*
 * Lets the player build a book cover from a set of part changers and saves the result into the
 * book. Open gives each part the book's saved variation or a random one. Each part change rebuilds
 * the preview through Global.BookLoader.GenerateCover. The save button writes the chosen ids back
 * into the book and emits CoverSelected.
 */
using Godot;
using Godot.Collections;

public partial class CoverSelector : BControl
{
    [Export] private Array<CoverPartChanger> _coverPartChangers;

    [Export] private Button _saveCloseButton;
    [Export] private TextureRect _currentCover;

    private BookData _currentBook;

    public override void _Ready()
    {
        Hide();

        _saveCloseButton.ButtonDown += HandleClose;
        foreach (var changer in _coverPartChangers)
        {
            changer.CoverPartChanged += HandleCoverChanged;
        }
    }

    private void HandleCoverChanged()
    {
        // Textures are keyed by part name, so a changer is needed for each of Background and
        // Accent1 through Accent4. They are read in mixed order but passed to GenerateCover as
        // accents 1, 2, 3, 4.
        var buttonData = new Dictionary<string, Texture2D>();

        foreach (var changer in _coverPartChangers)
        {
            var texture = changer.GetTexture();
            buttonData.Add(changer.CurrentCoverPart.ToString(), texture);
        }

        var backgroundTexture = buttonData[CoverPartChanger.CoverPart.Background.ToString()];
        var accent1Texture = buttonData[CoverPartChanger.CoverPart.Accent1.ToString()];
        var accent3Texture = buttonData[CoverPartChanger.CoverPart.Accent3.ToString()];
        var accent4Texture = buttonData[CoverPartChanger.CoverPart.Accent4.ToString()];
        var accent2Texture = buttonData[CoverPartChanger.CoverPart.Accent2.ToString()];
        var texture2D = Global.BookLoader.GenerateCover(backgroundTexture, accent1Texture, accent2Texture, accent3Texture, accent4Texture);

        _currentCover.Texture = texture2D;
    }

    private void HandleClose()
    {
        // Open must have run first to set _currentBook. CoverData is replaced before the signal so
        // listeners see the new choice.
        _currentBook.CoverData = GetCoverData();
        Hide();
        EmitSignal(SignalName.CoverSelected);
    }

    [Signal]
    public delegate void CoverSelectedEventHandler();

    public void Open(BookData currentBook)
    {
        Visible = true;
        _currentBook = currentBook;

        foreach (var changer in _coverPartChangers)
        {
            var coverPart = changer.CurrentCoverPart;
            // Keys are part enum names, the same ones GetCoverData writes, so a saved cover
            // reopens unchanged. A part missing from the saved data gets a random variation.
            if (currentBook.CoverData.ContainsKey(coverPart.ToString()))
            {
                int variation = currentBook.CoverData[coverPart.ToString()];
                changer.Load(variation);
            }
            else
            {
                changer.LoadRandom();
            }
        }
        
        _saveCloseButton.GrabFocus();
    }

    public void Hide()
    {
        Visible = false;
    }

    public Dictionary<string, int> GetCoverData()
    {
        var data = new Dictionary<string, int>();
        foreach (var changer in _coverPartChangers)
        {
            var type = changer.CurrentCoverPart.ToString();
            var index = changer.CurrentId;
            data.Add(type, index);
        }

        return data;
    }
}
