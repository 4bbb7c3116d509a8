/*
 * Switches the scene background between genre looks: an event-bus message carrying a genre as an
 * int picks one of five setters. Each setter tints the _backgroundColour sprite and gives every
 * direct CpuParticles2D child that genre's texture at scale 1. _Ready first blanks the effect and
 * only then subscribes, so the particles carry no texture until a genre event arrives. The same
 * exported textures also serve as genre icons through GetGenreIcon and GetGenreMiniIcon.
 */
using System;
using Godot;

public partial class BackgroundEffect : BNode
{
	/// <summary>
	/// Full-size genre textures are used both as particle textures and as icons; the Mini variants
	/// are returned only by GetGenreMiniIcon.
	/// </summary>
	[Export] private Texture2D _scifiTexture;
	[Export] private Texture2D _scifiMiniTexture;
	[Export] private Color _sciFiBackgroundColour = new Color("3a3a50");
	[Export] private Texture2D _romanceTexture;
	[Export] private Texture2D _romanceMiniTexture;
	[Export] private Color _romanceBackgroundColour = new Color("ffa0a0");
	[Export] private Texture2D _thrillerTexture;
	[Export] private Texture2D _thrillerMiniTexture;
	[Export] private Color _thrillerBackgroundColour = new Color("9e2b2d");
	[Export] private Texture2D _nonFictionTexture;
	[Export] private Texture2D _nonFictionMiniTexture;
	[Export] private Color _nonFictionBackgroundColour = new Color("268b49");
	[Export] private Texture2D _fantasyTexture;
	[Export] private Texture2D _fantasyMiniTexture;
	[Export] private Color _fantasyBackgroundColour = new Color("974d9e");
	/// <summary>
	/// Sprite whose Modulate holds the genre tint; every setter writes to it, so it must be
	/// assigned in the inspector.
	/// </summary>
	[Export] private Sprite2D _backgroundColour;

	public override void _Ready()
	{
		// Runs before the subscription, so the blank state is in place even if no event ever
		// fires.
		SetBlank();
		
		Global.EventBus.UpdateBackgroundEffect +=
			(genreInt) => HandleUpdateBackground(genreInt);
	}

	private void HandleUpdateBackground(int genreInt) {
		// The int is cast straight to Book.Genre; None and any value outside the five handled
		// genres fall to default and throw, so senders must pass a real genre.
		switch ((Book.Genre)genreInt) {
		case Book.Genre.Fantasy:
			SetFantasy();
			break;
		case Book.Genre.SciFi:
			SetScifi();
			break;
		case Book.Genre.NonFiction:
			SetNonFiction();
			break;
		case Book.Genre.Romance:
			SetRomance();
			break;
		case Book.Genre.Thriller:
			SetThriller();
			break;
		default:
			throw new ArgumentOutOfRangeException();
		}
	}

	public void SetBlank()
	{
		// Same colour literal as the sci-fi default; only direct children are visited, not nested
		// particle nodes.
		_backgroundColour.Modulate = new Color("3a3a50");
		foreach (var c in GetChildren())
		{
			if (c is CpuParticles2D child)
			{
				child.Texture = null;
				// Only the maximum is zeroed here; each genre setter later sets both Min and Max
				// back to 1.
				child.ScaleAmountMax = 0;
			}
		}
	}
	
	public void SetScifi()
	{
		_backgroundColour.Modulate = _sciFiBackgroundColour;
		foreach (var c in GetChildren())
		{
			if (c is CpuParticles2D child)
			{
				child.Texture = _scifiTexture;
				child.ScaleAmountMin = 1;
				child.ScaleAmountMax = 1;
			}
		}
	}
	
	public void SetRomance()
	{
		_backgroundColour.Modulate = _romanceBackgroundColour;
		foreach (var c in GetChildren())
		{
			if (c is CpuParticles2D child)
			{
				child.Texture = _romanceTexture;
				child.ScaleAmountMin = 1;
				child.ScaleAmountMax = 1;
			}
		}
	}

	public void SetThriller()
	{
		_backgroundColour.Modulate = _thrillerBackgroundColour;
		foreach (var c in GetChildren())
		{
			if (c is CpuParticles2D child)
			{
				child.Texture = _thrillerTexture;
				child.ScaleAmountMin = 1;
				child.ScaleAmountMax = 1;
			}
		}
	}

	public void SetNonFiction()
	{
		_backgroundColour.Modulate = _nonFictionBackgroundColour;
		foreach (var c in GetChildren())
		{
			if (c is CpuParticles2D child)
			{
				child.Texture = _nonFictionTexture;
				child.ScaleAmountMin = 1;
				child.ScaleAmountMax = 1;
			}
		}
	}

	public void SetFantasy()
	{
		_backgroundColour.Modulate = _fantasyBackgroundColour;
		foreach (var c in GetChildren())
		{
			if (c is CpuParticles2D child)
			{
				child.Texture = _fantasyTexture;
				child.ScaleAmountMin = 1;
				child.ScaleAmountMax = 1;
			}
		}
	}

	public Texture2D GetGenreIcon(Book.Genre bookGenre) {
		// Here None is accepted and yields null, so callers must handle a missing icon; undefined
		// enum values still throw.
		return bookGenre switch {
			Book.Genre.None => null,
			Book.Genre.Fantasy => _fantasyTexture,
			Book.Genre.SciFi => _scifiTexture,
			Book.Genre.NonFiction => _nonFictionTexture,
			Book.Genre.Romance => _romanceTexture,
			Book.Genre.Thriller => _thrillerTexture,
			_ => throw new ArgumentOutOfRangeException(nameof(bookGenre), bookGenre, null)
		};
	}
	
	public Texture2D GetGenreMiniIcon(Book.Genre bookGenre) {
		// Mirrors GetGenreIcon case for case but returns the mini textures.
		return bookGenre switch {
			Book.Genre.None => null,
			Book.Genre.Fantasy => _fantasyMiniTexture,
			Book.Genre.SciFi => _scifiMiniTexture,
			Book.Genre.NonFiction => _nonFictionMiniTexture,
			Book.Genre.Romance => _romanceMiniTexture,
			Book.Genre.Thriller => _thrillerMiniTexture,
			_ => throw new ArgumentOutOfRangeException(nameof(bookGenre), bookGenre, null)
		};
	}
}
