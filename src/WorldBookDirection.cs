/// <summary>
/// Four facing directions: up, down, left and right.
/// </summary>
public enum WorldBookDirection
{
	Up,
	Down,
	Left,
	Right
}
