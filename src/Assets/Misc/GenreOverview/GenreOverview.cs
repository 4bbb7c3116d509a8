/*
 * Records each sold book once and derives per-genre completion percentages, demo completion and a
 * completed-genre list from that record. The panel starts hidden and opens on an input action,
 * refreshing every GenreItem child with the sold list each time it opens. Sales arrive through the
 * BookSold event. The list is saved as book names with the selected genre, restored one frame
 * after _Ready, and the matching genre item is then reactivated.
 */
using Godot;
using Godot.Collections;
using System.Linq;

public partial class GenreOverview : BControl, IUiContext, ISaveAble
{
    /// <summary>
    /// Sale-ordered list with no duplicates from sales, since HandleBookSold skips books already
    /// present; saved by BookName.
    /// </summary>
    private Array<BookResource> _booksSold = new();

    [Export] private GenreItem _sciFi;
    [Export] private GenreItem _fantasy;
    [Export] private GenreItem _romance;
    [Export] private GenreItem _thriller;
    [Export] private GenreItem _nonFiction;

    [Export] private Control _genreContainer;
    
    [Export] private Button _closeButton;
    
    [Export] private Control _demoNote;

    /// <summary>
    /// Genre index reported by a GenreItem, cast back to Book.Genre on load; 0 until something is
    /// selected or loaded.
    /// </summary>
    private int _currentGenre = 0;

    public override void _Ready()
    {
        AddToGroup("Persist");

        Global.EventBus.BookSold += HandleBookSold;

        _closeButton.ButtonDown += CloseContext;

        Visible = false;

        // Only GenreItem children are wired; other children of the container are ignored.
        foreach (var node in _genreContainer.GetChildren())
        {
            if (node is GenreItem ele)
            {
                ele.GenreSelected += HandleGenreSelected;
            }
        }

        _demoNote.Visible = Global.IsDemo;

        LoadSaveData();
    }

    public double GetPercentage(Book.Genre genre)
    {
        var count = _booksSold.Where(x => x.Genre == genre).ToList().Count;
        var total = StaticValues.BooksInGenre;

        // The float cast avoids integer division: 3 sold of 12 gives 0.25 * 100 = 25.
        return (float)count / total * 100f;
    }

    public Dictionary<Book.Genre, int> GetGenrePercentages()
    {
        var dict = new Dictionary<Book.Genre, int>();

        // Each value is truncated by the int cast, so 33.3 becomes 33.
        dict.Add(Book.Genre.Fantasy, (int)GetPercentage(Book.Genre.Fantasy));
        dict.Add(Book.Genre.NonFiction, (int)GetPercentage(Book.Genre.NonFiction));
        dict.Add(Book.Genre.Thriller, (int)GetPercentage(Book.Genre.Thriller));
        dict.Add(Book.Genre.SciFi, (int)GetPercentage(Book.Genre.SciFi));
        dict.Add(Book.Genre.Romance, (int)GetPercentage(Book.Genre.Romance));

        return dict;
    }

    public bool IsDemoCompleted()
    {
        var genreOneCount = _booksSold.Count(x => x.Genre == StaticValues.DemoGenreOne);
        var genreTwoCount = _booksSold.Count(x => x.Genre == StaticValues.DemoGenreTwo);

        // Exact equality: both demo genres must each have exactly BooksInDemoGenre sold books.
        return genreOneCount == StaticValues.BooksInDemoGenre && genreTwoCount == StaticValues.BooksInDemoGenre;
    } 

    public Array<Book.Genre> GetCompletedGenres()
    {
        var arr = new Array<Book.Genre>();

        // Because of truncation a genre counts only once the int percentage reaches 100; 99.9 is
        // not enough.
        if ((int)GetPercentage(Book.Genre.Fantasy) >= 100) arr.Add(Book.Genre.Fantasy);
        if ((int)GetPercentage(Book.Genre.Romance) >= 100) arr.Add(Book.Genre.Romance);
        if ((int)GetPercentage(Book.Genre.Thriller) >= 100) arr.Add(Book.Genre.Thriller);
        if ((int)GetPercentage(Book.Genre.NonFiction) >= 100) arr.Add(Book.Genre.NonFiction);
        if ((int)GetPercentage(Book.Genre.SciFi) >= 100) arr.Add(Book.Genre.SciFi);

        return arr;
    }

    private void HandleGenreSelected(int genre)
    {
        _currentGenre = genre;
    }

    private void HandleBookSold(BookResource book, int price)
    {
        // A repeated sale of the same book is dropped before SteamIntegration is told again.
        if (_booksSold.Contains(book)) return;
        _booksSold.Add(book);

        // The count includes the book just added, so the first sale in a genre passes 1.
        var count = _booksSold.Where(x => x.Genre == book.Genre).ToList().Count;

        SteamIntegration.HandleBook(book, count);
    }

    public bool HasBookSold(BookResource book)
    {
        return _booksSold.Contains(book);
    }

    public override void _Input(InputEvent @event)
    {
        // Opening needs no other menu open and the tutorial to have reached StepSix.
        if (@event.IsActionPressed("open_genre_overview") && UiStateManager.CurrentState == UiStateManager.State.None && Global.Level.Stefan.NextTutorial >= Stefan.Tutorial.StepSix)
        {
          Open();
        }
        
        if (@event.IsActionPressed("gamepad_cancel_action") && UiStateManager.CurrentState == UiStateManager.State.GenreOverview)
        {
            CloseContext();
        }
    }

    private void Open()
    {
        if (UiStateManager.CurrentState != UiStateManager.State.None) return;

        // Focus goes to the close button so gamepad input has a target.
        _closeButton.GrabFocus();

        Visible = true;
        UiStateManager.OpenMenu(this, UiStateManager.State.GenreOverview, true);

        foreach (var node in _genreContainer.GetChildren())
        {
            if (node is GenreItem ele)
            {
                // Items are refreshed only here, so they show the sold list as of opening.
                ele.Update(_booksSold);
            }
        }
    }

    public async void CloseContext()
    {
        Visible = false;

        // UI state stays GenreOverview until the next frame, so input handled later this frame
        // still sees the overview as open.
        await ToSignal(GetTree(), "process_frame");
        UiStateManager.ClosedMenu();
    }

    public void Save(Dictionary globalSaveData)
    {
        // Only names are stored; loading resolves them back through BookLoader.
        var booksSold = new Array<string>(_booksSold.Select(x => x.BookName));

        globalSaveData.Add("GenreOverview", new Dictionary
        {
            {"booksSold", booksSold},
            {"currentGenre", _currentGenre}
        });
    }

    public async void LoadSaveData()
    {
        // On a new game the list stays empty and no genre item is activated.
        if (!Global.IsExistingSave) return;

        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        if (Global.GlobalSaveData.TryGetValue("GenreOverview", out var variant))
        {
            var dictionary = variant.AsGodotDictionary();
            var books = dictionary["booksSold"];

            foreach (string book in books.AsGodotArray<string>())
            {
                // Loaded entries are appended without the duplicate check used for sales.
                _booksSold.Add(Global.BookLoader.GetBook(book));
            }

            _currentGenre = dictionary["currentGenre"].AsInt32();
        }

        // A stored value matching none of these cases activates no item.
        switch ((Book.Genre)_currentGenre)
        {
            case Book.Genre.Fantasy:
                _fantasy.HandleActivate();
                break;
            case Book.Genre.SciFi:
                _sciFi.HandleActivate();
                break;
            case Book.Genre.NonFiction:
                _nonFiction.HandleActivate();
                break;
            case Book.Genre.Romance:
                _romance.HandleActivate();
                break;
            case Book.Genre.Thriller:
                _thriller.HandleActivate();
                break;
        }
    }

}
