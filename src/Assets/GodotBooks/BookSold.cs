/*
 * Records a sold book with its price and writes both to a string dictionary for saving.
 */
using Godot;

public partial class BookSold : GodotObject
{
    public BookResource Book { get; set; }

    public int Price { get; set; }

    public Godot.Collections.Dictionary<string, string> Save()
    {
        var save = new Godot.Collections.Dictionary<string, string>();

        save.Add("BookName", Book.BookName);
        // The dictionary holds only strings, so the integer price is stored as its decimal text.
        save.Add("Price", Price.ToString());

        return save;
    }
}
