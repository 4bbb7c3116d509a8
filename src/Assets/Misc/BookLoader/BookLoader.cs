/*
 * Reads the shop's book catalogue from a CSV file, keeps the list of books the player writes,
 * builds cover textures from 64-pixel-wide atlas strips, and saves and restores the player's
 * books. _Ready fills AllBookResources. AddNewPlayerBookData starts a player book with random
 * cover indices. AddNewBook(BookData) turns a finished book into a catalogue entry with a composed
 * cover and a price. Save and LoadSaveData move player books through Global.GlobalSaveData, and
 * loading re-adds published books to the catalogue and the shop. LoadSaveData must run after
 * _Ready, because outside demo mode _Ready replaces AllBookResources and would drop any books
 * already added to it.
 */
using System;
using System.Linq;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;
using Dictionary = Godot.Collections.Dictionary;

public partial class BookLoader : BNode, ISaveAble
{
    [Export] private Texture2D _allBooksTexture;
    /// <summary>
    /// Each cover-part atlas is a horizontal strip of 64x64 frames, so frame i starts at x = i *
    /// 64.
    /// </summary>
    [Export] private Texture2D _allBackgroundTexture;
    [Export] private Texture2D _allAccentOneTexture;
    [Export] private Texture2D _allAccentTwoTexture;
    [Export] private Texture2D _allAccentThreeTexture;
    [Export] private Texture2D _allAccentFourTexture;

    /// <summary>
    /// Books the player is writing or has written. PlayerBooks hands out this same list, not a
    /// copy.
    /// </summary>
    private Array<BookData> _playerBooks = new Array<BookData>();

    public Array<BookData> PlayerBooks => _playerBooks;

    /// <summary>
    /// The catalogue of purchasable books: CSV entries plus player books added through AddNewBook.
    /// </summary>
    public Array<BookResource> AllBookResources { get; private set; } = new Array<BookResource>();

	public override void _Ready()
	{
		AddToGroup("Persist");
       using var sr = FileAccess.Open("res://Assets/Misc/BookLoader/BooksDatabase.csv", FileAccess.ModeFlags.Read);
       // Skip(1) drops the CSV header row.
       var lines = sr.GetAsText().Split('\n').Skip(1);
       var allBooks=new Array<BookResource>();
       foreach (var line in lines)
       {
           // Columns are number, title, author, price, genre and cover id. A plain comma split
           // means no field may contain a comma.
           var parts = line.Split(',');
           var number = parts[0];
           var bookName = parts[1];
           var authorName = parts[2];
           var price = int.Parse(parts[3]);
           var genre = parts[4];
           var id = int.Parse(parts[5]);
           // The cover art comes from the book-arts folder, named by the id column, for example
           // 12.png.
           var texture = ResourceLoader.Load<Texture2D>($"res://Assets/Misc/BookCoverGenerator/book-arts/{id}.png");
           // If the genre text does not parse, genreParse keeps the enum's default value, and the
           // book is still created with that value.
           var genreEnum = Enum.TryParse(genre, out Book.Genre genreParse);
           var book=new BookResource(bookName, authorName, genreParse, price,texture);
           allBooks.Add(book);
       }

       if (Global.IsDemo)
       {
           // Demo mode keeps only the first BooksInDemoGenre books of each of the two demo genres,
           // in CSV order.
           AllBookResources.AddRange(allBooks.Where(x=>x.Genre == StaticValues.DemoGenreOne).Take(StaticValues.BooksInDemoGenre));
           AllBookResources.AddRange(allBooks.Where(x=>x.Genre ==StaticValues.DemoGenreTwo).Take(StaticValues.BooksInDemoGenre));
       }
       else
       {
           // This swaps the list instance, so a reference to AllBookResources taken earlier no
           // longer sees the catalogue.
           AllBookResources = allBooks;
       }
    }
    
    /// <summary>
    /// Returns the atlas strip for a cover part. Any value outside the five listed parts throws.
    /// </summary>
    public Texture2D GetPartsTexture(CoverPartChanger.CoverPart coverPart)
    {
        return coverPart switch
        {
            CoverPartChanger.CoverPart.Background => _allBackgroundTexture,
            CoverPartChanger.CoverPart.Accent1 => _allAccentOneTexture,
            CoverPartChanger.CoverPart.Accent2 => _allAccentTwoTexture,
            CoverPartChanger.CoverPart.Accent3 => _allAccentThreeTexture,
            CoverPartChanger.CoverPart.Accent4 => _allAccentFourTexture,
            _ => throw new ArgumentOutOfRangeException(nameof(coverPart), coverPart, null)
        };
    }

    internal bool DoesBookWithNameExists(BookData currentBook, string text)
    {
        // Both names are trimmed but compared case-sensitively, so "  Dune " clashes with "Dune"
        // but not with "dune". Skipping currentBook lets a book keep its own title.
        var allBooksBooks = AllBookResources.Any(x => x.BookName.Trim().Equals(text.Trim()));
        var playerBooks = PlayerBooks.Any(x => x != currentBook && x.Title.Trim().Equals(text.Trim()));
        return allBooksBooks || playerBooks;
    }

    public BookResource GetBook(string bookName)
    {
        // An exact, untrimmed match. Returns null when no entry has that name.
        return AllBookResources.FirstOrDefault(x => x.BookName == bookName);
    }

    public BookResource AddNewBook(string bookName, string authorName, Book.Genre genre, int price, Texture2D texture)
    {
        var newBook = new BookResource(bookName, authorName, genre, price, texture);
        // Appended with no duplicate check.
        AllBookResources.Add(newBook);
        return newBook;
    }

    public BookResource AddNewBook(BookData currentBook)
    {
        Texture2D cover = GenerateCover(currentBook);
        // Four plus two per chapter: a 3-chapter book costs 4 + 6 = 10.
        var price = 4 + (currentBook.Chapters.Count * 2);
        // The catalogue author is the current player's name, not the BookData's Author field.
        var hisName = Global.Player.CharacterName;
        return AddNewBook(currentBook.Title, hisName, currentBook.Genre, price, cover);
        
        
    }

    public Texture2D GenerateCover(BookData currentBook)
    {
        // Each stored value is a frame index into its strip. Index 2 selects x 128 to 191.
        var cover = currentBook.CoverData[CoverPartChanger.CoverPart.Background.ToString()];
        var accentOne = currentBook.CoverData[CoverPartChanger.CoverPart.Accent1.ToString()];
        var accentTwo = currentBook.CoverData[CoverPartChanger.CoverPart.Accent2.ToString()];
        var accentThree = currentBook.CoverData[CoverPartChanger.CoverPart.Accent3.ToString()];
        var accentFour = currentBook.CoverData[CoverPartChanger.CoverPart.Accent4.ToString()];
        var coverTexture = new AtlasTexture()
        {
            Atlas = _allBackgroundTexture, Region = new Rect2(cover * 64, 0, 64, 64)
        };
        var accentOneTexture = new AtlasTexture()
        {
            Atlas = _allAccentOneTexture, Region = new Rect2(accentOne * 64, 0, 64, 64)
        };
        var accentTwoTexture = new AtlasTexture()
        {
            Atlas = _allAccentTwoTexture, Region = new Rect2(accentTwo * 64, 0, 64, 64)
        };
        var accentThreeTexture = new AtlasTexture()
        {
            Atlas = _allAccentThreeTexture, Region = new Rect2(accentThree * 64, 0, 64, 64)
        };
        var accentFourTexture = new AtlasTexture()
        {
            Atlas = _allAccentFourTexture, Region = new Rect2(accentFour * 64, 0, 64, 64)
        };
        // Composition goes through the shared Global.BookLoader instance.
        return Global.BookLoader.GenerateCover(
            coverTexture,
            accentOneTexture,
            accentTwoTexture,
            accentThreeTexture,
            accentFourTexture
        );
    }

    /// <summary>
    /// The parameter named title receives the Accent2 texture.
    /// </summary>
    public Texture2D GenerateCover(
        Texture2D cover,
        Texture2D accentOne,
        Texture2D title,
        Texture2D accentThree,
        Texture2D accentFour)
    {
        // Each layer is blended from its top-left 64x64 area.
        var region = new Rect2I(Vector2I.Zero, new Vector2I(64, 64));
        var image = Image.CreateEmpty(64, 64, false, Image.Format.Rgba8);
        image.BlendRect(cover.GetImage(), region, Vector2I.Zero);
        image.BlendRect(accentOne.GetImage(), region, Vector2I.Zero);
        image.BlendRect(accentThree.GetImage(), region, Vector2I.Zero);
        image.BlendRect(accentFour.GetImage(), region, Vector2I.Zero);
        // Layers are blended in order, so the Accent2 layer goes on last and sits on top of
        // Accent3 and Accent4.
        image.BlendRect(title.GetImage(), region, Vector2I.Zero);
        return ImageTexture.CreateFromImage(image);
    }

   public BookData AddNewPlayerBookData()
   {
       BookData newBook = new BookData();
       // The highest frame index in the strip. A 320-pixel strip holds 5 frames, giving 0..4, and
       // GD.RandRange includes both ends.
       var maxBackground = _allBackgroundTexture.GetWidth() / 64 -1;
       var maxAccentOne = _allAccentOneTexture.GetWidth() / 64 -1;
       var maxAccentTwo = _allAccentTwoTexture.GetWidth() / 64 -1;
       var maxAccentThree = _allAccentThreeTexture.GetWidth() / 64 -1;
       var maxAccentFour = _allAccentFourTexture.GetWidth() / 64 -1;
       
       Dictionary<string, int> cover = new Dictionary<string, int>()
       {
           {CoverPartChanger.CoverPart.Background.ToString(),GD.RandRange(0,maxBackground)},
           {CoverPartChanger.CoverPart.Accent1.ToString(), GD.RandRange(0, maxAccentOne)},
           {CoverPartChanger.CoverPart.Accent2.ToString(), GD.RandRange(0, maxAccentTwo)},
           {CoverPartChanger.CoverPart.Accent3.ToString(), GD.RandRange(0, maxAccentThree)},
           {CoverPartChanger.CoverPart.Accent4.ToString(), GD.RandRange(0, maxAccentFour)},
       };
       newBook.Author = Global.Player.CharacterName;
       newBook.CoverData = cover;
       // The book is registered at once, so name checks and Save already include it.
       _playerBooks.Add(newBook);
       return newBook;
   }

   /// <summary>
   /// Writes under Global.GlobalSaveData["BookLoader"] a "BookData" array holding each player
   /// book's GetSave dictionary.
   /// </summary>
   public void Save(Dictionary globalSaveData)
   {
       Array<Dictionary> booksData = new Array<Dictionary>();
       foreach (var book in _playerBooks)
       {
          booksData.Add(book.GetSave()); 
       }

       Global.GlobalSaveData["BookLoader"] = new Dictionary()
       {
           {"BookData", booksData},
       };
   }

   public void LoadSaveData()
   {
       var saveData = Global.GlobalSaveData;
       // With no saved BookLoader entry, nothing is restored.
       if(!saveData.ContainsKey("BookLoader")) return;
       var thisSaveData = saveData["BookLoader"];
       
       thisSaveData = thisSaveData.AsGodotDictionary()["BookData"];
       // Restored books are appended to whatever _playerBooks already holds.
       foreach (var bookRaw in thisSaveData.AsGodotArray<Dictionary>())
       {
           var book = new BookData(bookRaw);
           _playerBooks.Add(book);
       }

       foreach (var book in _playerBooks)
       {

           // Each published book gets a catalogue entry with a regenerated cover and is unlocked
           // in the shop.
           if (book.IsPublished)
           {
               var thisBook  = AddNewBook(book);
               Global.Level.Shop.UnlockBook(thisBook);
           }
       }
   }
}
