/*
 * Keeps the indoor shop's state: the placed furniture grouped by kind, whether the shop is open,
 * the day's sales, purchases and furniture changes, the unlocked book titles and the two expansion
 * wings. Handlers registered on the EventBus in _Ready update this state. Each change that alters
 * walkable space adds to a pending-bake counter, and _PhysicsProcess works that counter off by
 * rebaking the navigation polygon one bake at a time. Closing the shop shows the end-of-day
 * screens in turn, waiting for the UI between them, then clears the daily lists and saves the
 * game. Save and LoadSaveData share one "Shop" dictionary, storing books by name and furniture
 * resources by path.
 */
using Godot;
using System;
using System.Linq;
using System.Collections.Generic;

public partial class Shop : BNode, ISaveAble
{
	[Export]
	public Node2D OutdoorEntranceLocation;
	[Export]
	public Node2D IndoorEntranceLocation;
	[Export]
	public Area2D WallArea;

	[Export]
	private Area2D _area;
	[Export]
	private NavigationRegion2D _navRegion;
	[Export]
	private Texture2D _shopOpenTexture;
	[Export]
	private Texture2D _shopClosedTexture;
	[Export]
	private Sprite2D _shopOpenClosedSprite;
	[Export]
	private CpuParticles2D _shopOpenClosedParticles;
	[Export]
	private EndOfDayScreen _endOfDayScreen;
	[Export]
	private NewBookReleasesMenu _newBookReleasesMenu;
	[Export]
	private Sprite2D _gridLines;
	[Export]
	private Sprite2D _gridLinesLeft;
	[Export]
	private Sprite2D _gridLinesRight;
	[Export]
	public BackgroundEffect BackgroundEffect;
	[Export]
	public RubbishManager RubbishManager;
	[Export]
	private TileMapLayer _leftWall;
	[Export]
	private Area2D _leftWallArea;
	[Export]
	private Node2D _leftExpansion;
	[Export]
	private TileMapLayer _leftBackground;
	[Export]
	private TileMapLayer _rightWall;
	[Export]
	private Area2D _rightWallArea;
	[Export]
	private Node2D _rightExpansion;
	[Export]
	private TileMapLayer _rightBackground;

	public bool IsShopOpen { get; private set; }
	public Godot.Collections.Array<string> AvailableBookTitles { get; private set; } = new();
	/// <summary>
	/// Builds a new array on each read from shelves and seats only, so the cash register and
	/// self-checkouts are not part of it, and changing the result does not change the shop's own
	/// lists.
	/// </summary>
	public Godot.Collections.Array<Furniture> Furnitures
	{
		get{
			Godot.Collections.Array<Furniture> furnitures = new Godot.Collections.Array<Furniture>();
			furnitures.AddRange(_shelves);
			furnitures.AddRange(_seats);
			return furnitures;
		}
	}
	public Godot.Collections.Dictionary<BookResource, int> BookSoldCounter { get; private set; } = new();
	private Godot.Collections.Array<Shelf> _shelves = new();
	private Godot.Collections.Array<Seat> _seats = new();
	private CashRegister _cashRegister;
	private Godot.Collections.Array<SelfCheckout> _selfCheckouts = new();

	/// <summary>
	/// Counts bakes still owed. Three placements in one frame raise it to 3, and _PhysicsProcess
	/// then starts three bakes one after another, each BakeFinished taking off one.
	/// </summary>
	private int _navBakeCounter = 0; // this acts as a "semaphore" system to allow thread-safe nav bakes
	private bool _leftExpansionUnlocked;
	private bool _rightExpansionUnlocked;
	
	private Godot.Collections.Array<BookResource> _booksBoughtToday = new();
	private Godot.Collections.Array<BookSold> _booksSoldToday = new();
	private Godot.Collections.Array<ItemResource> _furniturePlacedToday = new();
	private Godot.Collections.Array<ItemResource> _furnitureSoldToday = new();
	/// <summary>
	/// Holds one name per copy, so a title can repeat; GetBookOwnedCount counts these repeats.
	/// </summary>
	private Godot.Collections.Array<string> _allBooksOwned = new(); // total collection we have (placed out + in storage) 
	/// <summary>
	/// Unlike Furnitures, this list takes every placed piece, including registers and
	/// self-checkouts.
	/// </summary>
	private Godot.Collections.Array<Furniture> _furniture = new();
	
	public override void _Ready()
	{
		 _gridLines.Visible = false;
		 _gridLinesLeft.Visible = false;
		 _gridLinesRight.Visible = false;
		
		AddToGroup("Persist");
		
		Global.EventBus.FurniturePlaced += HandleFurniturePlaced;
		Global.EventBus.FurnitureDemolished += HandleFurnitureDemolished;
		Global.EventBus.FurnitureMoved += HandleFurnitureMoved;
		// A change to a book stack also asks for a navigation rebake.
		Global.EventBus.BookStackUpdate += () => _navBakeCounter++;
		_navRegion.BakeFinished += () =>
		{
			// The zero check keeps the counter from going negative when a bake finishes that no
			// request asked for.
			if (_navBakeCounter != 0)
			{
				_navBakeCounter--;
			}
		};
		Global.EventBus.OpenShop += HandleOpenShop;
		Global.EventBus.CloseShop += HandleCloseShop;
		Global.EventBus.BookSold += HandleBookSold;
		Global.EventBus.OrderPlaced += HandleOrderPlaced;
		Global.EventBus.LeftShopExpansionUnlocked += HandleLeftShopExpansion;
		Global.EventBus.RightShopExpansionUnlocked += HandleRightShopExpansion;
		
		Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "End of day auto-save on");
	}
	
	/// <summary>
	/// Starts a bake only when one is owed and none is running. It waits one physics frame before
	/// baking, so the bake begins on the next frame rather than inside this callback.
	/// </summary>
	public override async void _PhysicsProcess(double delta)
	{
		// Bake NavPoly if it has to do so, this uses a semaphore to avoid multiple concurrently running bakes
		if (_navBakeCounter != 0 && !_navRegion.IsBaking())
		{
			await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
			_navRegion.BakeNavigationPolygon();
		}
	}

	public int GetBookSoldCounter(BookResource instanceBook)
	{
		// Books that have never been sold give 0.
		return BookSoldCounter.GetValueOrDefault(instanceBook);
	}

	public void ShowFurnitureGridLines()
	{
		_gridLines.Visible = true;
		_gridLinesLeft.Visible = true;
		_gridLinesRight.Visible = true;
	}
	
	public void HideFurnitureGridLines()
	{
		_gridLines.Visible = false;
		_gridLinesLeft.Visible = false;
		_gridLinesRight.Visible = false;
	}

	/// <summary>
	/// Each bought copy goes to today's purchase report and adds one name to the owned collection.
	/// </summary>
	private void HandleOrderPlaced(Godot.Collections.Array<BookResource> books)
	{
		_booksBoughtToday.AddRange(books);
		_allBooksOwned.AddRange(books.Select(x => x.BookName));
	}

	/// <summary>
	/// Logs the sale with its price for the end-of-day report, adds to the lifetime per-book count
	/// and takes one copy's name out of the owned collection.
	/// </summary>
	private void HandleBookSold(BookResource book, int bookPrice)
	{
		_booksSoldToday.Add(new BookSold
		{
			Book = book,
			Price = bookPrice
		});
		
		// TryAdd puts in 1 on a book's first sale. Only when the key already exists does the
		// indexer increment it, so the first sale is counted exactly once.
		if (!BookSoldCounter.TryAdd(book, 1))
		{
			BookSoldCounter[book]++;
		}
		
		// Array.Remove takes out only the first matching name, so one sale drops one copy.
		_allBooksOwned.Remove(book.BookName);
		SoundPlayer.Success();
	}

	private void HandleFurnitureMoved(Furniture furniture)
	{
		_navBakeCounter++;
	}
	
	/// <summary>
	/// The type checks are separate ifs, so an object matching several kinds is removed from each
	/// list. The rebake request, the sold-today record and the removal from _furniture happen only
	/// after the next physics frame.
	/// </summary>
	private async void HandleFurnitureDemolished(Furniture furniture)
	{	
		if (furniture is Shelf shelf)
		{
			_shelves.Remove(shelf);
		}
		
		if (furniture is Seat seat)
		{
			_seats.Remove(seat);
		}

		if (furniture is CashRegister)
		{
			_cashRegister = null;
		}
		
		if (furniture is SelfCheckout self_checkout)
		{
			_selfCheckouts.Remove(self_checkout);
		}
		
		await ToSignal(GetTree(), SceneTree.SignalName.PhysicsFrame);
		_navBakeCounter++;
		_furnitureSoldToday.Add(furniture.ItemResource);
		_furniture.Remove(furniture);
	}

	internal CashRegister GetCashRegister()
	{
		return _cashRegister;
	}
	
	internal Shelf GetRandomShelf()
	{
		// Returns null when no shelf is placed, so callers must check for it.
		if (_shelves.Count == 0)
		{
			return null;
		}

		return _shelves.PickRandom();
	}

	public bool HasSeats()
	{
		return _seats.Any();
	}
	
	public Seat GetRandomSeat()
	{
		// A seat counts as free when no NPC sits in it. With four seats and three taken, the one
		// free seat is always the one returned; with none free the result is null.
		var freeSeats = _seats.Where(x => x.CurrentNpc == null);
		
		if (!freeSeats.Any())
		{
			return null;
		}
		
		return freeSeats.ToGodotArray().PickRandom();
	}

	/// <summary>
	/// Builds the bounding box of the shop area's collision polygon points, converts its corners to
	/// global space through this node, and clamps the proposed point inside it.
	/// </summary>
	public Vector2 GetFixedRubbishGlobalPosition(Vector2 proposed)
	{
		var collisionPolygon = _area.GetNode<CollisionPolygon2D>("CollisionPolygon2D");
		var collisionPointsSortedX = collisionPolygon.Polygon.OrderBy(vec => vec.X);
		var collisionPointsSortedY = collisionPolygon.Polygon.OrderBy(vec => vec.Y);
		
		var xMin = collisionPointsSortedX.First().X;
		var xMax = collisionPointsSortedX.Last().X;
		
		var yMin = collisionPointsSortedY.First().Y;
		var yMax = collisionPointsSortedY.Last().Y;
		
		var minPos = ToGlobal(new Vector2(xMin, yMin));
		var maxPos = ToGlobal(new Vector2(xMax, yMax));

		// X keeps a 10-unit margin on both sides. With a box from 0 to 200, a proposed X of 5
		// becomes 10 and 195 becomes 190.
		proposed.X = Mathf.Clamp(proposed.X, minPos.X + 10, maxPos.X - 10);
		// Y is held 12 units above the bottom edge but may reach the top edge.
		proposed.Y = Mathf.Clamp(proposed.Y, minPos.Y, maxPos.Y - 12);

		return proposed;
	}

	/// <summary>
	/// Only one cash register is tracked, so placing another replaces the stored reference.
	/// </summary>
	private void HandleFurniturePlaced(Furniture furniture, bool onLevelLoad)
	{
		if (furniture is Shelf shelf)
		{
			_shelves.Add(shelf);
		}
		
		if (furniture is CashRegister cashRegister)
		{
			_cashRegister = cashRegister;
		}
		
		if (furniture is Seat seat)
		{
			_seats.Add(seat);
		}
		
		if (furniture is SelfCheckout selfCheckout)
		{
			_selfCheckouts.Add(selfCheckout);
		}
		
		_navBakeCounter++;
		
		if (!onLevelLoad)
		{
			// We don't want to add it to the "furnitures places today" list because we visually do nothing new here
			_furniturePlacedToday.Add(furniture.ItemResource);
		}

		// Every piece is recorded here, whether it was placed on load or during play.
		_furniture.Add(furniture);
	}

	/// <summary>
	/// LoadSaveData also calls this to restore the open look, which plays the success sound again.
	/// </summary>
	internal void HandleOpenShop()
	{
		IsShopOpen = true;
		_shopOpenClosedSprite.Texture = _shopOpenTexture;
		_shopOpenClosedParticles.Color = new Color("49a92f");
		_shopOpenClosedParticles.Emitting = true;
		SoundPlayer.Success();
	}

	/// <summary>
	/// The three UI steps run in a fixed order: the end-of-day screen, the new-releases menu, then
	/// the end-of-day cue. Before each step it waits for UiIsFree if any UI state is active, so the
	/// screens never overlap.
	/// </summary>
	private async void HandleCloseShop()
	{
		IsShopOpen = false;
		_shopOpenClosedParticles.Color = new Color("e63f38");
		_shopOpenClosedParticles.Emitting = true;
		_shopOpenClosedSprite.Texture = _shopClosedTexture;
		
		if (UiStateManager.CurrentState != UiStateManager.State.None)
		{
			await ToSignal(Global.EventBus, EventBus.SignalName.UiIsFree);
		}
		
		// The daily lists are passed in while still full; they are cleared only after all the
		// screens have finished.
		_endOfDayScreen.Open(_booksSoldToday, _furniturePlacedToday, _furnitureSoldToday, _booksBoughtToday);
		
		if (UiStateManager.CurrentState != UiStateManager.State.None)
		{
			await ToSignal(Global.EventBus, EventBus.SignalName.UiIsFree);
		}
		
		_newBookReleasesMenu.Open();
		
		if (UiStateManager.CurrentState != UiStateManager.State.None)
		{
			await ToSignal(Global.EventBus, EventBus.SignalName.UiIsFree);
		}
		
		Global.EventBus.EmitSignal(EventBus.SignalName.EndOfDayStefanCue);
		
		// now that we just closed the shop and the "end of day" screenflow, we can reset the tracking variables
		_booksSoldToday.Clear();
		// These lists are cleared before the save below, so the saved daily lists are empty after
		// a day ends.
		_furniturePlacedToday.Clear();
		_furnitureSoldToday.Clear();
		_booksBoughtToday.Clear();
		SoundPlayer.DayEnded();
		
		Global.SaveGame();
	}

	/// <summary>
	/// Titles already present are skipped, so each title appears only once through this path.
	/// </summary>
	public void UnlockBook(BookResource bookResource)
	{
		if (AvailableBookTitles.Contains(bookResource.BookName))
		{
			return;
		}
		AvailableBookTitles.Add(bookResource.BookName);
	}

	/// <summary>
	/// Frees the blocking wall and background, shows the expansion area, lets its wall area be
	/// detected and asks for a rebake so navigation covers the new space.
	/// </summary>
	private void HandleLeftShopExpansion()
	{
		_leftBackground.QueueFree();
		_leftWall.QueueFree();
		_leftExpansion.Visible = true;
		_leftExpansionUnlocked = true;
		_navBakeCounter++;
		_leftWallArea.Monitorable = true;
	}
	
	private void HandleRightShopExpansion()
	{
		_rightBackground.QueueFree();
		_rightWall.QueueFree();
		_rightExpansion.Visible = true;
		_rightExpansionUnlocked = true;
		_navBakeCounter++;
		_rightWallArea.Monitorable = true;
	}

	/// <summary>
	/// Book references are stored by name and furniture by resource path. The sale counts are saved
	/// as strings, and LoadSaveData turns them back with int.Parse.
	/// </summary>
	public void Save(Godot.Collections.Dictionary globalSaveData)
	{
		Godot.Collections.Array<Godot.Collections.Dictionary<string, string>> booksSoldToday = new(_booksSoldToday.Select(x => x.Save()));
		Godot.Collections.Array<string> furniturePlacedToday = new(_furniturePlacedToday.Select(x => x.ResourcePath));
		Godot.Collections.Array<string> furnitureSoldToday = new(_furnitureSoldToday.Select(x => x.ResourcePath));
		Godot.Collections.Array<string> booksBoughtToday = new(_booksBoughtToday.Select(x => x.BookName));
		Godot.Collections.Array<Godot.Collections.Dictionary<string, string>> bookSoldCounter = new(BookSoldCounter.Select(x =>
		{
			Godot.Collections.Dictionary<string, string> dict = new();
			dict.Add("BookName", x.Key.BookName);
			dict.Add("Counter", x.Value.ToString());
			return dict;
		}));
		
		globalSaveData.Add("Shop", new Godot.Collections.Dictionary
		{
			{ "isShopOpen", IsShopOpen },
			{ "booksSoldToday", booksSoldToday},
			{ "furniturePlacedToday", furniturePlacedToday},
			{ "furnitureSoldToday", furnitureSoldToday},
			{ "booksBoughtToday", booksBoughtToday},
			{ "AvailableBookTitles", AvailableBookTitles},
			{ "BookSoldCounter", bookSoldCounter},
			{ "_allBooksOwned", _allBooksOwned},
			{ "_leftExpansionUnlocked", _leftExpansionUnlocked},
			{ "_rightExpansionUnlocked", _rightExpansionUnlocked},
		});
	}
	
	/// <summary>
	/// Unlocks up to two different random titles for each of the five genres. A genre with one book
	/// adds one title and an empty genre adds none. Titles already in AvailableBookTitles are not
	/// checked for.
	/// </summary>
	public void LoadInitialBooks()
	{
		void AddBooksFromGenre(Book.Genre genre)
		{
			var bookResources = new Godot.Collections.Array<BookResource>(Global.BookLoader.AllBookResources.Where(x => x.Genre == genre));
			
			if (!bookResources.Any())
			{
				return;
			}
			
			var firstBook = bookResources.PickRandom();
			// Taking out the first pick means the second pick cannot be the same book.
			bookResources.Remove(firstBook);
			AvailableBookTitles.Add(firstBook.BookName);
			
			if (!bookResources.Any())
			{
				return;
			}
			
			var secondBook = bookResources.PickRandom();
			AvailableBookTitles.Add(secondBook.BookName);
		}
		
		AddBooksFromGenre(Book.Genre.SciFi);
		AddBooksFromGenre(Book.Genre.Fantasy);
		AddBooksFromGenre(Book.Genre.NonFiction);
		AddBooksFromGenre(Book.Genre.Thriller);
		AddBooksFromGenre(Book.Genre.Romance);
	}
	/// <summary>
	/// Nothing changes when there is no existing save or no "Shop" entry. The first six keys are
	/// read directly, while the last three are optional and leave their defaults when missing.
	/// </summary>
	public void LoadSaveData()
	{
		if (!Global.IsExistingSave)
		{
			return;
		}
		if (Global.GlobalSaveData.TryGetValue("Shop", out var _shopSaveData))
		{
			var shopSaveData = _shopSaveData.AsGodotDictionary();
			IsShopOpen = shopSaveData["isShopOpen"].AsBool();
			
			if (IsShopOpen)
			{
				HandleOpenShop();
			}

			foreach (var bookEntry in shopSaveData["BookSoldCounter"].AsGodotArray<Godot.Collections.Dictionary<string, string>>())
			{
				var book = Global.BookLoader.GetBook(bookEntry["BookName"]);
				// Add is used because the counter is expected to be empty at load time.
				BookSoldCounter.Add(book, int.Parse(bookEntry["Counter"]));
			}
			
			// Replaces the whole array rather than merging, so titles added earlier, for example
			// by LoadInitialBooks, are dropped.
			AvailableBookTitles = shopSaveData["AvailableBookTitles"].AsGodotArray<string>();
			
			foreach (var bookEntry in shopSaveData["booksSoldToday"].AsGodotArray<Godot.Collections.Dictionary<string, string>>())
			{
				var book = Global.BookLoader.GetBook(bookEntry["BookName"]);
				_booksSoldToday.Add(new BookSold
				{
					Book = book,
					Price = int.Parse(bookEntry["Price"])
				});
			}
			
			foreach (var resourcePath in shopSaveData["furniturePlacedToday"].AsGodotArray<string>())
			{
				_furniturePlacedToday.Add(GD.Load<ItemResource>(resourcePath));
			}
			
			foreach (var resourcePath in shopSaveData["furnitureSoldToday"].AsGodotArray<string>())
			{
				_furnitureSoldToday.Add(GD.Load<ItemResource>(resourcePath));
			}
			
			foreach (var bookName in shopSaveData["booksBoughtToday"].AsGodotArray<string>())
			{
				var book = Global.BookLoader.GetBook(bookName);
				_booksBoughtToday.Add(book);
			}

			if (shopSaveData.ContainsKey("_allBooksOwned"))
			{
				_allBooksOwned = shopSaveData["_allBooksOwned"].AsGodotArray<string>();
			}

			if (shopSaveData.ContainsKey("_leftExpansionUnlocked"))
			{
				_leftExpansionUnlocked = shopSaveData["_leftExpansionUnlocked"].AsBool();
				// Running the expansion handler again frees the walls and requests the rebake that
				// the unlock needs.
				if (_leftExpansionUnlocked)
				{
					HandleLeftShopExpansion();
				}
			}
			
			if (shopSaveData.ContainsKey("_rightExpansionUnlocked"))
			{
				_rightExpansionUnlocked = shopSaveData["_rightExpansionUnlocked"].AsBool();
				if (_rightExpansionUnlocked)
				{
					HandleRightShopExpansion();
				}
			}
		}
	}

	public Godot.Collections.Array<Shelf> GetAllShelves()
	{
		// Returns the live internal array, so changes made by the caller affect the shop's shelf
		// tracking.
		return _shelves;
	}

	internal Godot.Collections.Array<BookResource> GetCurrentlyStockedBooks()
	{
		var result = new Godot.Collections.Array<BookResource>();
		// Flattens every filled slot on every shelf, so a title stocked in two slots appears
		// twice.
		var allBooks = _shelves.SelectMany(x => x.BookSlots.Where(y => y.Book != null).Select(z => z.Book));
		result.AddRange(allBooks);
		return result;
	}

	internal int GetBookOwnedCount(string bookName)
	{
		return _allBooksOwned.Count(x => x == bookName);
	}

	public bool HasAnySelfCheckout()
	{
		return _selfCheckouts.Any();
	}
	
	internal bool HasAvailableSelfCheckout()
	{
		// Uses the same rule as GetSelfCheckout: a checkout is free when it has no current
		// customer.
		return _selfCheckouts.Any(x => x.CurrentCustomer == null);
	}

	internal SelfCheckout GetSelfCheckout()
	{
		// Returns the first free checkout in placement order, or null when all are busy or none
		// exist.
		return _selfCheckouts.FirstOrDefault(x => x.CurrentCustomer == null);
	}
}
