/*
 * Swaps in a new MainLevel behind a fading panel. StartTransition instantiates the level hidden,
 * blocks GUI input, fades the panel to opaque black in 0.2 s, and then adds the level to the root.
 * The level's Ready signal runs Load, which shows the level, fades the panel out in 0.4 s,
 * restores input and emits TransitionCompleted.
 */
using Godot;

[Godot.ScriptPathAttribute("res://Assets/Misc/SceneTransition/SceneTransition.cs")]
public partial class SceneTransition : BNode{
	[Signal]
	public delegate void TransitionStartedEventHandler();

	[Signal]
	public delegate void TransitionCompletedEventHandler();

	[Export] private Control _panel;

	private MainLevel nextLevel;

	public void StartTransition(PackedScene nextLevelResource)
	{
		nextLevel = nextLevelResource.Instantiate<MainLevel>();
		Global.SetLevel(nextLevel);
		nextLevel.Visible = false;

		GetTree().Root.GuiDisableInput = true;
		var finalTween = GetTree().CreateTween();


		finalTween.Chain()
			.TweenProperty(_panel, "modulate", new Color("000000"), 0.2f);

		finalTween.Chain()
			.TweenCallback(Callable.From(() =>
			{
				EmitSignal(SignalName.TransitionStarted);

				// The connection is made before AddChild so the Ready signal, which fires on
				// entering the tree, is not missed; Load removes it again.
				nextLevel.Connect(Node.SignalName.Ready, Callable.From(Load));
				GetTree().Root.AddChild(nextLevel);
			}));
	}

	private void Load()
	{
		nextLevel.Disconnect(Node.SignalName.Ready, Callable.From(Load));
		nextLevel.Visible = true;

		Global.SetLevel(nextLevel);

		var finalTween = CreateTween();

		finalTween.Chain()
			.TweenProperty(_panel, "modulate", new Color("00000000"), 0.4f);

		finalTween.Chain()
			.TweenCallback(Callable.From(() =>
			{
				GetTree().Root.GuiDisableInput = false;
			}));

		finalTween.Chain().TweenCallback(Callable.From(() =>
		{
			EmitSignal(SignalName.TransitionCompleted);
		}));
	}
}
