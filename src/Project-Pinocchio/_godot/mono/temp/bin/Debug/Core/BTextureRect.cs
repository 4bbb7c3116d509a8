/*
 * Gives a texture UI control lazily cached access to the SoundPlayer, Global and UiStateManager
 * nodes at fixed /root paths.
 */
using Godot;
using Godot.Collections;
using ExportAttribute = Godot.ExportAttribute;
using SignalAttribute = Godot.SignalAttribute;
using ToolAttribute = Godot.ToolAttribute;

[ScriptPath("res://Core/BTextureRect.cs")]
public partial class BTextureRect : TextureRect
{
	private Global _global;
	private UiStateManager _uiStateManager;
	private SoundPlayer _soundPlayer;

	/// <summary>
	/// Each lookup runs only on first read, and later reads return the stored node.
	/// </summary>
	public SoundPlayer SoundPlayer => _soundPlayer ??= GetNode<SoundPlayer>("/root/SoundPlayer");
	public Global Global => _global ??= GetNode<Global>("/root/Global");
	public UiStateManager UiStateManager => _uiStateManager ??= GetNode<UiStateManager>("/root/UiStateManager");
}
