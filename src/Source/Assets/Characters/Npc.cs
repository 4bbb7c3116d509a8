using Godot;

/// <summary>
///     Any character that is non-player controlled (i.e. NPC)
/// </summary>
public partial class Npc : Node
{
}
