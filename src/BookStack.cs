/*
 * Models a stack of book slots, one per exported sprite, that is either the player's carried stack
 * or a world stack the player clicks to take books from. Slots are created in _Ready, so filling
 * calls must follow it; every change to slots ends in UpdateSprites, which redraws textures for
 * the current facing direction. World stacks free themselves once emptied, and GetSaveData and
 * Load round-trip slot contents by index.
 */
using Godot;
using Godot.Collections;
using System;
using System.Linq;

public partial class BookStack : BStaticBody2D, IInteractable
{
	[Export]
	private Godot.Collections.Array<Sprite2D> _bookSprites;

	[Export]
	public Area2D ClickArea;
	[Export]
	private Godot.Collections.Array<CollisionShape2D> _clickAreaShapes;
	[Export]
	private bool _isPlayerStack;

	public bool CanInteract => true;

	public Godot.Collections.Array<BookStackItem> Books { get; private set; } = new Godot.Collections.Array<BookStackItem>();
	private WorldBookDirection _direction = WorldBookDirection.Down;

	public override void _Ready()
	{
		if (_isPlayerStack)
		{
			// The player's stack is never clicked, so its click area is removed.
			ClickArea.QueueFree();
		}

		for (int i = 0; i < _bookSprites.Count; i++)
		{
			Books.Add(new BookStackItem
			{
				Index = i,
				Book = null,
			});
		}

		UpdateSprites();
	}

	public async void Instantiate(BookResource bookResource)
	{
		// Books slots only exist after _Ready, so filling waits for it.
		await ToSignal(this, SignalName.Ready);

		Instantiate(new Godot.Collections.Array<BookResource>
		{
			bookResource
		});
		Global.EventBus.EmitSignal(EventBus.SignalName.BookStackUpdate);
	}

	/// <summary>
	/// orderedBooks must not be longer than Books, or indexing throws.
	/// </summary>
	internal void Instantiate(Godot.Collections.Array<BookResource> orderedBooks)
	{
		for (int i = 0; i < orderedBooks.Count; i++)
		{
			Books[i].Book = orderedBooks[i];
		}
		UpdateSprites();
	}

	public override void _Process(double delta)
	{
		if (_isPlayerStack)
		{
			if (Books.Any(x => x.Book != null))
			{
				Global.Player.Keybindings.ShowDropBook();
			}
			else
			{
				Global.Player.Keybindings.HideDropBook();
			}
		}
	}

	internal void ChangeSpriteDirection(Vector2 velocity)
	{
		// Vertical checks run first, so a diagonal such as (1,1) picks Down; a vector that rounds
		// to zero matches no branch and keeps the previous direction.
		Vector2 vector = velocity.Normalized().Round();
		if (vector == Vector2.Down || vector.Y == 1f)
		{
			_direction = WorldBookDirection.Down;
		}
		else if (vector == Vector2.Up || vector.Y == -1)
		{
			_direction = WorldBookDirection.Up;
		}
		else if (vector == Vector2.Left || vector.X == -1)
		{
			_direction = WorldBookDirection.Left;
		}
		else if (vector == Vector2.Right || vector.X == 1)
		{
			_direction = WorldBookDirection.Right;
		}
		UpdateSprites();
	}

	public void UpdateSprites()
	{
		for (int i = 0; i < _bookSprites.Count; i++)
		{
			_bookSprites[i].Texture = null;
			if (!_isPlayerStack)
			{
				_clickAreaShapes[i].Disabled = true;
			}
		}

		// Sprites are filled compactly while click shapes follow slot positions: slots [empty, A,
		// empty, B] draw A and B on sprites 0 and 1 but enable shapes 1 and 3.
		var index = 0;
		for (int i = 0; i < Books.Count; i++)
		{
			BookStackItem bookStackItem = Books.ElementAtOrDefault(i);
			if (bookStackItem?.Book != null)
			{
				if (!_isPlayerStack)
				{
					_clickAreaShapes[i].Disabled = false;
				}
				_bookSprites[index++].Texture = _direction switch
				{
					WorldBookDirection.Up => bookStackItem.Book.WorldUpTexture,
					WorldBookDirection.Down => bookStackItem.Book.WorldDownTexture,
					WorldBookDirection.Left => bookStackItem.Book.WorldLeftTexture,
					WorldBookDirection.Right => bookStackItem.Book.WorldRightTexture,
					_ => throw new NotImplementedException(),
				};
			}
		}
	}

	public void Interact(Player player)
	{
		if (_isPlayerStack)
		{
			return;
		}
		if (player.AvailableStackSpace() > 0)
		{
			// Takes the highest-index filled slot, the top of the stack.
			for (int i = Books.Count - 1; i >= 0; i--)
			{
				BookStackItem bookStackItem = Books[i];
				if (bookStackItem.Book != null)
				{
					player.ReceiveBook(bookStackItem.Book);
					bookStackItem.Book = null;
					break;
				}
			}
		}

		UpdateSprites();

		// Runs even when the player had no space, so an already empty stack is still removed.
		if (Books.All(x => x.Book == null))
		{
			QueueFree();
			Global.EventBus.EmitSignal(EventBus.SignalName.BookStackUpdate);
		}
	}

	public void RemoveLastBook()
	{

	}

	public void Add(BookResource book)
	{
		// Fills the first empty slot; on a full stack the book is not placed.
		foreach (BookStackItem bookStackItem in Books)
		{
			if (bookStackItem.Book == null)
			{
				bookStackItem.Book = book;
				break;
			}
		}
		UpdateSprites();
	}

	public void HandleClick()
	{
		if (UiStateManager.CurrentState == UiStateManager.State.None)
		{
			if (!_isPlayerStack)
			{
				var distance = Global.Player.GlobalPosition.DistanceTo(GlobalPosition);
				// Clicks only act within 30 units of the player.
				if (distance <= 30)
				{
					Interact(Global.Player);
				}
			}
		}
	}

	internal bool HasSpace()
	{
		// Reports space unless exactly four slots hold books.
		return Books.Count(x => x.Book != null) != 4;
	}

	internal BookStackItem GetLastBookSlotWithBook()
	{
		for (int i = Books.Count - 1; i >= 0; i--)
		{
			BookStackItem bookStackItem = Books[i];
			if (bookStackItem.Book != null)
			{
				return bookStackItem;
			}
		}
		return null;
	}

	public void ShowInteractability(Player player)
	{
		player.Keybindings.ShowPickUpBook();
	}

	public void HideInteractability(Player player)
	{
		player.Keybindings.HidePickUpBook();
	}

	internal void Load(Godot.Collections.Array<string> books)
	{
		for (int i = 0; i < _bookSprites.Count; i++)
		{
			// Reads one id per sprite slot; null or empty ids leave that slot unchanged.
			string bookId = books[i];
			if (!string.IsNullOrEmpty(bookId))
			{
				var book = Global.BookLoader.GetBook(bookId);
				Books[i].Book = book;
			}
		}
		UpdateSprites();
	}

	internal Godot.Collections.Dictionary GetSaveData()
	{
		// Stores one entry per slot in order, null for empty slots, matching Load's indexing.
		var books = new Godot.Collections.Array<string>(Books.Select(x => x.Book?.BookName));
		return new Godot.Collections.Dictionary
		{
			{ "Filename", SceneFilePath },
			{ "x", GlobalPosition.X },
			{ "y", GlobalPosition.Y },
			{ "books", books }
		};
	}
}
