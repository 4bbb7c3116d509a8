/// <summary>
/// Anything that holds book stacks in slots and redraws its sprites when asked.
/// </summary>
public interface IBookStorage
{
    Godot.Collections.Array<BookStackItem> BookSlots { get; }
    void UpdateSprites();
}
