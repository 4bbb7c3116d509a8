using Godot;

/// <summary>
/// The one-shot timer that CreateTimer adds; whoever holds it frees it.
/// </summary>
public partial class BTimer : Timer
{
}
