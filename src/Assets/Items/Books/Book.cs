using Godot;

public partial class Book : Node
{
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
