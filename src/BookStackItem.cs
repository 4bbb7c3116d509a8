/*
 * Pairs a slot position with its book, or null when empty.
 */
using Godot;

public partial class BookStackItem : Resource
{
	public int Index;
	public BookResource Book;
}
