/// <summary>
/// A marker with no members; types implement it only to declare themselves items.
/// </summary>
public interface IItem
{
}
