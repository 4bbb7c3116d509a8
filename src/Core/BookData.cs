/*
 * A player-written book as plain data that round-trips through a Godot Dictionary: GetSave writes
 * the six keys that the Dictionary constructor reads back, with Genre stored as its int value.
 */
using Godot;
using Godot.Collections;

/// <summary>
/// A book the player writes at the workstation.
/// </summary>
public partial class BookData : RefCounted
{
    public string Title = string.Empty;
    public string Author = string.Empty;
    public Array<string> Chapters = new();
    public Dictionary<string, int> CoverData = new();
    public Book.Genre Genre;
    public bool IsPublished;

    public BookData()
    {
    }

    public BookData(Dictionary saveData)
    {
        // Every key must be present, because the Godot Dictionary indexer throws on a missing one.
        Title = saveData["Title"].AsString();
        Author = saveData["Author"].AsString();
        Chapters = saveData["Chapters"].AsGodotArray<string>();
        CoverData = new Dictionary<string, int>();
        // Cover entries are copied one by one, converting each Variant key to a string and each
        // value to an int.
        foreach (var (key, value) in saveData["CoverData"].AsGodotDictionary())
        {
            CoverData[key.AsString()] = value.AsInt32();
        }
        Genre = (Book.Genre)saveData["Genre"].AsInt32();
        IsPublished = saveData["IsPublished"].AsBool();
    }

    public Dictionary GetSave()
    {
        return new Dictionary
        {
            { "Title", Title },
            { "Author", Author },
            { "Chapters", Chapters },
            { "CoverData", CoverData },
            { "Genre", (int)Genre },
            { "IsPublished", IsPublished }
        };
    }
}
