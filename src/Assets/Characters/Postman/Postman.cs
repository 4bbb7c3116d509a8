/*
 * Drives a delivery character that walks from its spawn point to a drop-off node whenever an order
 * is placed, leaves the ordered books there as stacks, then walks back. The state decides what
 * each physics tick does, and the intention decides what happens on arrival. Walk only hands a
 * desired velocity to the navigation agent, and the agent's VelocityComputed callback moves the
 * body and picks the animation. Orders build up in _orderedBooks until dropped, and pending work
 * is saved per scene file and restored on the first navigation map change.
 */
using Godot;
using System;
using System.Linq;
using Godot.Collections;
using Array = System.Array;

public partial class Postman : BCharacterBody2D, ISaveAble
{
	[Export] private MainLevel _mainLevel;
	[Export] private Node2D _box;
	[Export] private Node2D _dropOffLocation;
	[Export] private NavigationAgent2D _navigationAgent;
	[Export] private PackedScene _bookStackScene;
	
	/// <summary>
	/// Taken from the spawn position in _Ready, before any saved position is loaded, so the return
	/// walk targets the scene's spawn point.
	/// </summary>
	protected Vector2 _offScreenWaitingPosition;

	private float _movementSpeedModifier = 1;
	private float _movementSpeed = 30;

	private State _state;
	private Intention _intention;
	public bool IsFrozen = false;
	Array<BookResource> _orderedBooks = new();

	private bool _isCarrying;
	
	[Signal] public delegate void ArrivedAtWalkDestinationEventHandler();

	public enum Intention
	{
		None,
		DropItems,
		Disappear
	}

	public enum State
	{
		None,
		Wait,
		Walk
	}

	public override void _Ready()
	{
		AddToGroup("Persist");
		// Each order that is placed goes through HandleOrderPlaced, even while a delivery is
		// already under way.
		Global.EventBus.OrderPlaced += HandleOrderPlaced;
		_offScreenWaitingPosition = GlobalPosition;
		
		base._Ready();
		_stateMachinePlayback = (AnimationNodeStateMachinePlayback)_animationTree.Get("parameters/playback");

		_navigationAgent.NavigationFinished += ArrivedAtDestination;
		_navigationAgent.VelocityComputed += OnVelocityComputed;
		_isCarrying = true;
		
		// Restoring waits for a navigation map change so a loaded target can be pathed. The
		// handler then unsubscribes itself, so the load runs once.
		NavigationServer2D.MapChanged += HandleMapChanged;
	}

	private void HandleMapChanged(Rid map)
	{
		LoadSaveData(); 
		NavigationServer2D.MapChanged -= HandleMapChanged;
	}

	private void HandleOrderPlaced(Array<BookResource> books)
	{
		if (!books.Any()) return;
		
		// Orders that arrive before a drop-off add to the same list and are delivered together.
		// Each new order restarts the walk toward the drop-off point.
		_orderedBooks.AddRange(books);
		InitiateDropOffIntention();
	}

	private void HandleInput(InputEvent @event)
	{
	}

	public override void _PhysicsProcess(double delta)
	{
		// Only Walk does work here, and it only sets the agent's desired velocity. The body moves
		// in OnVelocityComputed.
		switch (_state)
		{
			case State.None:
			case State.Wait:
				return;
			case State.Walk:
				Walk();
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	/// <summary>
	/// Raised by the agent's NavigationFinished. DropOffItems is async, so in the DropItems case
	/// the signal fires at its first await, before any books appear.
	/// </summary>
	private void ArrivedAtDestination()
	{
		switch (_intention)
		{
			case Intention.DropItems:
				DropOffItems();
				EmitSignal(SignalName.ArrivedAtWalkDestination);
				break;
			case Intention.None:
				EmitSignal(SignalName.ArrivedAtWalkDestination);
				break;
			case Intention.Disappear:
				Wait();
				EmitSignal(SignalName.ArrivedAtWalkDestination);
				break;
			default:
				throw new ArgumentOutOfRangeException();
		}
	}

	private async void DropOffItems()
	{
		_box.Visible = false;
		_isCarrying = false;
		Wait();

		await ToSignal(GetTree().CreateTimer(1, true, false, false), SceneTreeTimer.SignalName.Timeout);
		Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "Book order has arrived outside");
		// Worked example: 9 books give Ceiling(2.25) = 3 loops, which make stacks of 4, 4 and 1.
		// An empty list gives 0 loops and no stacks.
		var loops = (int)Math.Ceiling(_orderedBooks.Count / 4f);
		foreach (var loop in Enumerable.Range(1, loops))
		{
			// Split ordered books into stacks of up to 4 books and place them outside
			var bookArray = new Array<BookResource>(_orderedBooks.Skip((loop - 1) * 4).Take(4).ToList());
			var bookStack = _bookStackScene.Instantiate<BookStack>();
			bookStack.GlobalPosition = GlobalPosition + RandomOffset();
			// The stack is added through the grandparent node, which has to be a MainLevel for
			// this cast to work.
			GetParent().GetParent<MainLevel>().AddBookStack(bookStack);
			bookStack.Instantiate(bookArray);
		}

		// The list is emptied only after every stack has been created, so a save made earlier
		// still holds the books.
		_orderedBooks = new Array<BookResource>();

		await ToSignal(GetTree().CreateTimer(1, true, false, false), SceneTreeTimer.SignalName.Timeout);
		InitiateDisappearIntention();
	}

	protected void Wait()
	{
		Velocity = Vector2.Zero;
		_stateMachinePlayback.Travel("Idle");
		_state = State.Wait;
		LookDirection(Vector2.Down);
	}

	private void Walk()
	{
		// A zero target is treated as no target set, so a character with no destination stays put.
		if (_navigationAgent.TargetPosition == Vector2.Zero ||
		    _navigationAgent.IsNavigationFinished() ||
		    IsFrozen)
			return;


		var currentAgentPosition = GlobalPosition;
		var nextLocation = _navigationAgent.GetNextPathPosition();

		// At the defaults, the speed is 30 × 1 = 30 units per second toward the next path corner.
		var newVelocity = (nextLocation - currentAgentPosition).Normalized() * _movementSpeed * _movementSpeedModifier;

		// The agent answers through VelocityComputed, possibly with an avoidance-adjusted
		// velocity.
		_navigationAgent.Velocity = newVelocity;
	}

	public void InitiateDropOffIntention()
	{
		var drop_off_location = _dropOffLocation.GlobalPosition;
		_navigationAgent.TargetPosition = drop_off_location;

		_state = State.Walk;
		_intention = Intention.DropItems;
		_box.Visible = true;
		_isCarrying = true;
	}

	public void InitiateDisappearIntention()
	{
		var locationOffscreen = _offScreenWaitingPosition;
		_navigationAgent.TargetPosition = locationOffscreen;

		_state = State.Walk;
		_intention = Intention.Disappear;
	}

	private void OnVelocityComputed(Vector2 safeVelocity)
	{
		if (IsFrozen)
			Velocity = Vector2.Zero;
		else
			Velocity = safeVelocity;

		if (Velocity == Vector2.Zero)
		{
			_stateMachinePlayback.Travel("Idle");
		}
		else
		{
			// All three blend positions are set so the facing stays correct whichever animation
			// plays next.
			_animationTree.Set("parameters/Idle/blend_position", Velocity);
			_animationTree.Set("parameters/Run/blend_position", Velocity);
			_animationTree.Set("parameters/Run_Carry/blend_position", Velocity);

			if (_isCarrying)
				_stateMachinePlayback.Travel("Run_Carry");
			else
				_stateMachinePlayback.Travel("Run");
		}

		MoveAndSlide();
	}

	public new void Save(Dictionary globalSaveData)
	{
		if (!globalSaveData.ContainsKey("ScriptedNpcs"))
		{
			// The first saver creates the shared array, and each scripted NPC then appends its own
			// dictionary.
			globalSaveData["ScriptedNpcs"] = new Array<Dictionary>();
		}

		// Books are stored by name and looked up again through Global.BookLoader on load.
		var orderedBooks = new Array<string>(_orderedBooks.Select(x => x.BookName));

		var saveData = new Dictionary
		{
			{"Filename", SceneFilePath},
			{"x", GlobalPosition.X},
			{"y", GlobalPosition.Y},
			{"targetPos-x", _navigationAgent.TargetPosition.X},
			{"targetPos-y", _navigationAgent.TargetPosition.Y},
			{"intention", (int)_intention},
			{"state",(int)_state},
			{"orderedBooks", orderedBooks}
			
		};

		// In case the map is disposed of at the time of pausing, then if the NavigationAgent is not finished,
		// a new path cant be made..so we set the target position to the current position instead
		if (_navigationAgent.IsNavigationFinished())
		{
			saveData["targetPos-x"] = GlobalPosition.X;
			saveData["targetPos-y"] = GlobalPosition.Y;
		}
		else
		{
			saveData["targetPos-x"] = _navigationAgent.TargetPosition.X;
			saveData["targetPos-y"] = _navigationAgent.TargetPosition.Y;
		}

		globalSaveData["ScriptedNpcs"].AsGodotArray().Add(saveData);
	}

	public void LoadSaveData()
	{
		if (!Global.IsExistingSave)
			return;


		var globalSaveData = Global.GlobalSaveData;

		if (!globalSaveData.ContainsKey("ScriptedNpcs"))
			return;

		// find the current npc instance data
		var saveData = globalSaveData["ScriptedNpcs"].AsGodotArray<Dictionary>()
			.FirstOrDefault(x => x["Filename"].AsString() == SceneFilePath);
		if (saveData == null) return;

		var posX = (float)saveData["x"].AsDouble();
		var posY = (float)saveData["y"].AsDouble();
		GlobalPosition = new Vector2(posX, posY);

		var targetPosX = (float)saveData["targetPos-x"].AsDouble();
		var targetPosY = (float)saveData["targetPos-y"].AsDouble();
		_navigationAgent.TargetPosition = new Vector2(targetPosX, targetPosY);

		_intention = (Intention)saveData["intention"].AsInt32();
		_state = (State)saveData["state"].AsInt32();
		
		var bookNames = saveData["orderedBooks"].AsGodotArray<string>();
		foreach (var bookName in bookNames)
		{
			// Empty names are skipped rather than looked up.
			if (string.IsNullOrEmpty(bookName)) continue;
			var bookResource = Global.BookLoader.GetBook(bookName);
			_orderedBooks.Add(bookResource);
		}

		// A save taken during the drop-off wait resumes the drop, which spawns stacks for the
		// restored books and then walks back.
		if (_state == State.Wait && _intention == Intention.DropItems)
			DropOffItems();
	}

	internal static Vector2 RandomOffset()
	{
		// The integer overload of RandRange gives whole-unit offsets from -8 to 8 on each axis, so
		// stacks do not sit exactly on top of each other.
		return new Vector2(GD.RandRange(-8, 8), GD.RandRange(-8, 8));
	}
}
