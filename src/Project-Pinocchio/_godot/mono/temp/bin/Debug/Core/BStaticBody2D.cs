/*
 * Gives a static 2D physics body cached access to global nodes at fixed /root paths, and a helper
 * that spawns auto-starting one-shot timers as its children.
 */
using Godot;
using Godot.Collections;
using ExportAttribute = Godot.ExportAttribute;
using SignalAttribute = Godot.SignalAttribute;
using ToolAttribute = Godot.ToolAttribute;

[ScriptPath("res://Core/BStaticBody2D.cs")]
public partial class BStaticBody2D : StaticBody2D
{
	private Global _global;
	private UiStateManager _uiStateManager;
	private SoundPlayer _soundPlayer;
	private SteamIntegration _steamIntegration;

	/// <summary>
	/// Each getter looks its node up on first read and reuses the stored reference afterwards, so
	/// the body must be in the scene tree by then.
	/// </summary>
	public SteamIntegration SteamIntegration => _steamIntegration ??= GetNode<SteamIntegration>("/root/SteamIntegration");
	public SoundPlayer SoundPlayer => _soundPlayer ??= GetNode<SoundPlayer>("/root/SoundPlayer");
	public Global Global => _global ??= GetNode<Global>("/root/Global");
	public UiStateManager UiStateManager => _uiStateManager ??= GetNode<UiStateManager>("/root/UiStateManager");

	protected BTimer CreateTimer(int waitTime)
	{
		return CreateTimer((float)waitTime);
	}

	protected BTimer CreateTimer(float waitTime)
	{
		// Autostart starts the timer once AddChild puts it in the tree, and it fires once after
		// waitTime seconds.
		var timer = new BTimer() { WaitTime = waitTime, OneShot = true, Autostart = true };
		AddChild(timer);
		return timer;
	}
}
