using Godot;

/// <summary>
/// By inheriting from BArea you also include access to singleton like global data AND all useful plugins.
/// </summary>
public partial class BArea : Area2D
{
    private Global _global;
    private UiStateManager _uiStateManager;
    private SoundPlayer _soundPlayer;
    public SoundPlayer SoundPlayer => _soundPlayer ??= (SoundPlayer)GetNode("/root/SoundPlayer");
    public Global Global => _global ??= (Global)GetNode("/root/Global");
    public UiStateManager UiStateManager => _uiStateManager ??= (UiStateManager)GetNode("/root/UiStateManager");
}
