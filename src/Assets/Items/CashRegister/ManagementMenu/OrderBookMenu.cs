/*
 * Builds and runs a book ordering menu: Open replaces the container's items with one BookMenuItem
 * per title the shop offers, and each item reports focus and unit changes back here. Focus changes
 * feed the details panel, unit changes recompute the displayed total, and the genre buttons hide
 * items and show the first match's details. Placing an order sums price times units across all
 * items, then either signals a failed balance check or emits the order with one book entry per
 * unit.
 */
using Godot;
using System.Linq;

public partial class OrderBookMenu : BControl
{
	[Export]
	private PackedScene _bookMenuItemScene;

	[Export]
	private Control _booksContainer;
	[Export]
	private BookDetailsMenu _bookDetailsMenu;
	[Export]
	private Label _priceTotalLabel;

	[Export]
	private Button _placeOrderButton;

	[Export]
	private Button _allFilters;
	[Export]
	private Button _nonFicFilter;
	[Export]
	private Button _sciFiFilter;
	[Export]
	private Button _romanceFilter;
	[Export]
	private Button _thrillerFilter;
	[Export]
	private Button _fantasyFilter;

	public override void _Ready()
	{
		// Starts hidden along with the details panel; Open makes both visible.
		this.Visible = false;
		_bookDetailsMenu.Visible = false;

		_placeOrderButton.ButtonDown += HandlePlaceOrder;

		_allFilters.ButtonDown += HandleAllFilters;
		_nonFicFilter.ButtonDown += () => HandleGenreFilter(Book.Genre.NonFiction);
		_sciFiFilter.ButtonDown += () => HandleGenreFilter(Book.Genre.SciFi);
		_romanceFilter.ButtonDown += () => HandleGenreFilter(Book.Genre.Romance);
		_thrillerFilter.ButtonDown += () => HandleGenreFilter(Book.Genre.Thriller);
		_fantasyFilter.ButtonDown += () => HandleGenreFilter(Book.Genre.Fantasy);
	}

	private async void HandleGenreFilter(Book.Genre genre)
	{
		BookMenuItem firstItem = null;

		foreach (var child in _booksContainer.GetChildren())
		{
			if (child is BookMenuItem item)
			{
				item.Visible = item.Book.Genre == genre;
				// Keeps the first item left visible so its details can be shown after filtering;
				// if nothing matches, the details panel keeps its previous content.
				if (item.Visible && firstItem is null) { firstItem = item; }
			}
		}

		// The focus handler is called directly, so the details panel updates without moving
		// keyboard focus.
		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		if (firstItem is not null) { HandleBookMenuItemFocused(firstItem); }
	}

	private async void HandleAllFilters()
	{
		BookMenuItem firstItem = null;

		foreach (var child in _booksContainer.GetChildren())
		{
			if (child is BookMenuItem item)
			{
				item.Visible = true;
				if (firstItem is null) { firstItem = item; }
			}
		}

		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		if (firstItem is not null) { HandleBookMenuItemFocused(firstItem); }
	}

	internal async void Open()
	{
		Visible = true;
		_bookDetailsMenu.Visible = true;

		foreach (var child in _booksContainer.GetChildren())
		{
			// QueueFree deletes the old items only at the end of the frame, which is why the focus
			// grab below waits one frame.
			child.QueueFree();
		}

		BookMenuItem firstItem = null;

		foreach (var bookTitle in Global.Level.Shop.AvailableBookTitles)
		{
			var bookResource = Global.BookLoader.GetBook(bookTitle);
			var instance = _bookMenuItemScene.Instantiate<BookMenuItem>();

			instance.Instantiate(bookResource);
			_booksContainer.AddChild(instance);

			instance.FocusEntered += () => HandleBookMenuItemFocused(instance);
			instance.BookUpdated += UpdatePriceTotal;

			if (firstItem is null) { firstItem = instance; }
		}

		// A freshly built list has no units chosen, so the total shows zero until an item raises
		// BookUpdated.
		_priceTotalLabel.Text = $"£{0}";

		await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
		firstItem?.GrabFocus();
	}

	private void UpdatePriceTotal()
	{
		var priceTotal = 0;

		// Every child is cast, so the container must hold only BookMenuItem nodes.
		foreach (var item in _booksContainer.GetChildren().Cast<BookMenuItem>())
		{
			priceTotal += item.Book.Price * item.Units;
		}

		_priceTotalLabel.Text = $"£{priceTotal}";
	}

	private void HandleBookMenuItemFocused(BookMenuItem instance)
	{
		_bookDetailsMenu.Update(instance);
	}

	private void HandlePlaceOrder()
	{
		// CALCULATE PRICE TOTAL
		var priceTotal = 0;
		var books = new Godot.Collections.Array<BookResource>();

		foreach (var item in _booksContainer.GetChildren().Cast<BookMenuItem>())
		{
			priceTotal += item.Book.Price * item.Units;

			// Adds the book once per unit, so 3 units of a £5 book add 15 to the total and three
			// entries to the order.
			for (int i = 0; i < item.Units; i++)
			{
				books.Add(item.Book);
			}
		}

		var playerCanPurchase = Global.Player.HasEnoughMoneyToBuy(priceTotal);

		if (!playerCanPurchase)
		{
			// An unaffordable order is not placed; the balance signal and failure sound are its
			// only effects.
			Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
			SoundPlayer.Failure();
			return;
		}

		Global.EventBus.EmitSignal(EventBus.SignalName.OrderPlaced, books);
		SoundPlayer.Success();
	}
}
