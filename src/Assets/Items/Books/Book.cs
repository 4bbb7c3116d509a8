/*
 * Holds a book resource assigned through Initiate, and defines the available book genres.
 */
using Godot;

public partial class Book : Node
{
	public BookResource BookResource { get; private set; }

	public void Initiate(BookResource bookResource)
	{
		BookResource = bookResource;
	}

	public enum Genre
	{
		None,
		Fantasy,
		SciFi,
		NonFiction,
		Romance,
		Thriller
	}
}
