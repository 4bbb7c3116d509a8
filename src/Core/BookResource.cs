/*
 * Describes one book as a Godot resource: its name, author, genre, price and a single sprite
 * sheet. The texture properties cut fixed regions out of that sheet as AtlasTextures, building
 * each one on first access and caching it in a private field. CreateItem instantiates the exported
 * scene as a Book and passes this resource to it.
 */
using Godot;

[GlobalClass]
public partial class BookResource : Resource
{
    [Export] public PackedScene ItemScene;
    [Export] public string BookName;
    [Export] public string AuthorName;
    [Export] public int Price;
    [Export] public Book.Genre Genre;
    /// <summary>
    /// Every cropped texture reads from this sheet; once a crop is cached, reassigning this field
    /// does not change that crop.
    /// </summary>
    [Export] public Texture2D AllTextures;

    private Texture2D _worldUpTexture;
    private Texture2D _worldLeftTexture;
    private Texture2D _worldRightTexture;
    private Texture2D _worldDownTexture;
    private Texture2D _coverSmallTexture;
    private Texture2D _coverBigTexture;
    
    /// <summary>
    /// Regions are x, y, width and height in sheet pixels; the four 16x16 world sprites sit on the
    /// row at y 48, ordered down, up, left, right from x 0.
    /// </summary>
    private Rect2 _worldUpRect = new Rect2(16, 48, 16, 16);
    private Rect2 _worldLeftRect = new Rect2(32, 48, 16, 16);
    private Rect2 _worldRightRect = new Rect2(48, 48, 16, 16);
    private Rect2 _worldDownRect = new Rect2(0, 48, 16, 16);
    private Rect2 _coverSmallRect = new Rect2(0, 32, 16, 16);
    
    /// <summary>
    /// ItemScene is not set here, so CreateItem needs it assigned separately.
    /// </summary>
    public BookResource(string bookName, string authorName,
        Book.Genre genre, int price,
        Texture2D allTexturesForBook)
    {
        BookName = bookName;
        AuthorName = authorName;
        Genre = genre;
        Price = price;
        AllTextures = allTexturesForBook;
    }
    
    public Texture2D WorldUpTexture => GetAtlasTexture(ref _worldUpTexture, _worldUpRect);

    public Texture2D WorldLeftTexture => GetAtlasTexture(ref _worldLeftTexture, _worldLeftRect);

    public Texture2D WorldRightTexture => GetAtlasTexture(ref _worldRightTexture, _worldRightRect);

    public Texture2D WorldDownTexture => GetAtlasTexture(ref _worldDownTexture, _worldDownRect);

    public Texture2D CoverSmallTexture => GetAtlasTexture(ref _coverSmallTexture, _coverSmallRect);


    /// <summary>
    /// existing is passed by ref, so the new AtlasTexture is stored straight into the caller's
    /// backing field and later calls return that same instance.
    /// </summary>
    private Texture2D GetAtlasTexture(ref Texture2D existing, Rect2 region)
    {
        if (existing is not null) return existing;
        var atlas = new AtlasTexture
        {
            Atlas = AllTextures,
            Region = region
        };
        return existing = atlas;
    }

    public Texture2D CoverBigTexture
    {
        get
        {
            if (_coverBigTexture is not null) return _coverBigTexture;
            var atlas = new AtlasTexture
            {
                Atlas = AllTextures,
                Region = new Rect2(16, 0, 32, 32)
            };
            return _coverBigTexture = atlas;
        }
    }
    
    public Book CreateItem()
    {
        // The root node of ItemScene must be a Book for this cast to succeed.
        var item = ItemScene.Instantiate<Book>();
        item.Initiate(this);
        return item;
    }
    
    public int GetSellPrice()
    {
        // The sell price is twice Price; for example, 7 becomes 14.
        return (int)Mathf.Round(Price * 2f);
    }
}
