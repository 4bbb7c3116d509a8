/*
 * A scripted NPC that appears through a path cutscene with particle clouds, vanishes in a cloud
 * burst, and drives a staged tutorial. It reacts to global event-bus events such as furniture
 * placed, order placed, book sold, end of day, shop opened and first letter found, several after a
 * one-second timer, and opens dialogs through DialogManager. Movement goes through a
 * NavigationAgent2D: Walk sends a desired velocity each physics frame, and the agent's
 * VelocityComputed callback applies it with MoveAndSlide. Position, navigation target, state,
 * tutorial step and dialog progress are written to a shared "ScriptedNpcs" save array and read
 * back by matching the scene file path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Godot;

public partial class Stefan : BCharacterBody2D, ISaveAble, IInteractable
{
    /// <summary>
    /// Walk feeds this agent a desired velocity, and its NavigationFinished and VelocityComputed
    /// signals drive ArrivedAtDestination and OnVelocityComputed, both wired in _Ready.
    /// </summary>
    [Export] private NavigationAgent2D _navigationAgent;

    [Export] private Sprite2D _mainSprite;
    [Export] private Area2D _clickArea;
    [Export] private Texture2D _portrait;
    [Export] private CpuParticles2D _clouds;
    [Export] private CpuParticles2D _followCloud;
    [Export] private AnimationPlayer _cutsceneAnimations;
    [Export] private Curve2D _appearOneCurve;
    [Export] private Path2D _appearPath;
    [Export] private PathFollow2D _pathFollow;
    [Export] private CollisionShape2D _clickAreaCollision;
    [Export] private AudioStreamPlayer2D _paperShakingSound;
    [Export] private AnimatedSprite2D _bubble;

    /// <summary>
    /// NextTutorial names the step whose trigger is awaited: for example StepOne plus a furniture
    /// placement opens the step-two dialog. Only Finished (999) enables talking, the attention
    /// bubble and disappearing on shop open.
    /// </summary>
    public enum Tutorial
    {
        None = 0,
        StepOne = 1,
        StepTwo = 2,
        StepThree = 3,
        StepFour = 4,
        StepFive = 5,
        StepSix = 6,
        Finished = 999
    }
    
    /// <summary>
    /// _currentDialogNumber is cast to this enum when a Stefan dialog opens, starting at One and
    /// rising by one per finished dialog.
    /// </summary>
    public enum StefanDialogKey
    {
        One = 1,
        Two = 2,
        Three = 3,
        Four = 4,
        Five = 5,
        Six = 6,
        Seven = 7,
        Eight = 8
    }

    /// <summary>
    /// Only Walk makes _PhysicsProcess do any work; None and Wait leave Stefan still.
    /// </summary>
    private State _state;
    public enum State
    {
        None,
        Wait,
        Walk
    }

    /// <summary>
    /// Decides what happens when navigation finishes: PlayerFollow picks a fresh target near the
    /// player, which keeps the follow loop going.
    /// </summary>
    private Intention _intention;
    public enum Intention
    {
        None,
        PlayerFollow
    }

    /// <summary>
    /// When true, Walk returns early and OnVelocityComputed forces a zero velocity.
    /// </summary>
    private bool _isFrozen;
    /// <summary>
    /// Effective speed is _movementSpeed times this modifier, so 30 units per second at the default
    /// of 1.
    /// </summary>
    private float _movementSpeedModifier = 1f;
    private float _movementSpeed = 30f;

    /// <summary>
    /// Day of the last end-of-day visit; with the default 0, regular visits start once the day
    /// counter reaches 4.
    /// </summary>
    private int _lastDayStefanVisited;

    private int _currentDialogNumber = (int)StefanDialogKey.One;

    /// <summary>
    /// Set by FinishDialog and cleared on every Appear, so each appearance allows one chat.
    /// </summary>
    private bool _hasChattedThisDay = false;
    /// <summary>
    /// Saved with the game so the workstation dialog opens at most once per save.
    /// </summary>
    private bool _hasHadWorkstationChat = false;

    public Tutorial NextTutorial { get; private set; } = Tutorial.None;

    public bool CanInteract => true;

    public override void _Ready()
    {
        CharacterName = "Stefan";
        _bubble.Visible = false;
        
        // Replaces the exported PathFollow2D with the path's child node; a ratio of 1 parks it at
        // the end of the path until Appear resets it to 0.
        _pathFollow = _appearPath.GetNode<PathFollow2D>("PathFollow2D");
        _pathFollow.ProgressRatio = 1;

        AddToGroup("Persist");
        base._Ready();
        
        // _animationTree and _stateMachinePlayback come from the base class, which must have
        // finished its own _Ready first.
        _stateMachinePlayback = (AnimationNodeStateMachinePlayback)_animationTree.Get("parameters/playback");
        
        _navigationAgent.NavigationFinished += ArrivedAtDestination;
        _navigationAgent.VelocityComputed += OnVelocityComputed;

        _clickArea.InputEvent += HandleClick;
        
        // Loading runs after the signal hookups and may move Stefan, restore his navigation target
        // or hide him.
        LoadSaveData();

        // Endless tween that bobs the sprite offset between y -20 and -12, one second each way,
        // giving a two-second cycle.
        var tween = GetTree().CreateTween().SetLoops();
        tween.Chain().TweenProperty(_mainSprite, "offset", new Vector2(0, -20), 1);
        tween.Chain().TweenProperty(_mainSprite, "offset", new Vector2(0, -12), 1);

        Portrait = new BCharacterBody2D.PortraitData(_portrait);
        
        Global.EventBus.FurniturePlaced += HandleFurniturePlaced;
        Global.EventBus.BookSold += HandleBookSold;
        Global.EventBus.EndOfDayStefanCue += HandleEndOfDay;
        Global.EventBus.OpenShop += HandleOpenShop;
        Global.EventBus.OrderPlaced += HandleOrderPlaced;
        Global.EventBus.FoundFirstLetter += FoundFirstLetter;
    }

    /// <summary>
    /// Waits one second on a timer that also runs while the tree is paused, then opens step four if
    /// step three was pending.
    /// </summary>
    private async void HandleOrderPlaced(Godot.Collections.Array<BookResource> books)
    {
        await ToSignal(GetTree().CreateTimer(1, true, false, false), SceneTreeTimer.SignalName.Timeout);
        if (NextTutorial == Tutorial.StepThree)
        {
            DialogManager.OpenStepFourTutorial();
        }
    }

    private async void HandleOpenShop()
    {
        // During the tutorial, or when already hidden, Stefan stays put when the shop opens.
        if (Visible == false || NextTutorial != Tutorial.Finished)
        {
            return;
        }

        await Disappear();
    }

    /// <summary>
    /// Accepts only a left-button press while no UI state is active; the event is marked canceled
    /// even when the player is too far away to talk.
    /// </summary>
    protected void HandleClick(Node node, InputEvent @event, long _)
    {
        if (@event is not InputEventMouseButton mouseEvent)
        {
            return;
        }

        if (!@event.IsPressed() || mouseEvent.ButtonIndex != MouseButton.Left ||
            UiStateManager.CurrentState != UiStateManager.State.None)
        {
            return;
        }

        mouseEvent.Canceled = true;

        // The player must be within 30 units of Stefan for a click to start a conversation.
        if (Global.Player.GlobalPosition.DistanceTo(GlobalPosition) <= 30)
        {
            Interact(Global.Player);
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        // Any value outside the enum, for instance a bad integer from a save, throws here.
        switch (_state)
        {
            case State.Walk:
                Walk();
                break;
            case State.None:
            case State.Wait:
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Called by the agent's NavigationFinished signal.
    /// </summary>
    private void ArrivedAtDestination()
    {
        switch (_intention)
        {
            case Intention.None:
                break;
            case Intention.PlayerFollow:
                InitiatePlayerFollow();
                break;
            default:
                throw new ArgumentOutOfRangeException();
        }
    }

    /// <summary>
    /// Receives the agent's avoidance-adjusted velocity, and a frozen Stefan ignores it.
    /// </summary>
    private void OnVelocityComputed(Vector2 safeVelocity)
    {
        if (_isFrozen)
        {
            Velocity = Vector2.Zero;
        }
        else
        {
            Velocity = safeVelocity;
        }

        if (Velocity != Vector2.Zero)
        {
            // The blend position changes only while moving, so the last facing direction stays
            // when Stefan stops.
            _animationTree.Set("parameters/Main/blend_position", Velocity);
        }
        else if(_cutsceneAnimations.IsPlaying() == false || Visible == false)
        {
            // Idle Stefan stops the paper sound, unless an appear cutscene is still playing while
            // he is visible.
            _paperShakingSound.Stop();
        }

        MoveAndSlide();
    }

    public void Interact(Player player)
    {
        // Talking needs Stefan visible, the tutorial finished and no chat yet since the last
        // appearance.
        if (!Visible ||NextTutorial != Tutorial.Finished || _hasChattedThisDay)
        {
            return;
        }
        
        _bubble.Stop();
        _bubble.Visible = false;
    
        DialogManager.OpenStefanDialog(this, (StefanDialogKey)_currentDialogNumber);
    }

    /// <summary>
    /// Click path without mouse-event checks, using the same UI-state and 30-unit distance rules.
    /// </summary>
    public void HandleClick()
    {
        if (UiStateManager.CurrentState != UiStateManager.State.None)
        {
            return;
        }

        if (Global.Player.GlobalPosition.DistanceTo(GlobalPosition) <= 30)
        {
            Interact(Global.Player);
        }
    }

    public void ShowInteractability(Player player)
    {
        // The prompt does not check _hasChattedThisDay, so it can show while Interact would still
        // refuse.
        if (!Visible || NextTutorial != Tutorial.Finished)
        {
            return;
        }

        player.Keybindings.ShowTalkToPerson();
    }

    public void HideInteractability(Player player)
    {
        player.Keybindings.HideTalkToPerson();
    }

    /// <summary>
    /// Moves on to the next dialog key for the next conversation and blocks further chats until the
    /// next Appear.
    /// </summary>
    public void FinishDialog()
    {
        _currentDialogNumber++;
        _hasChattedThisDay = true;
    }

    /// <summary>
    /// Starts the paper sound at -5 dB only when visible and not already playing.
    /// </summary>
    public void InitiatePlayerFollow()
    {
        if (!_paperShakingSound.IsPlaying() && Visible)
        {
            _paperShakingSound.VolumeDb = -5;
            _paperShakingSound.Play();
        }
        else if (!Visible)
        {
            _paperShakingSound.Stop();
        }

        // The target is 16 units from the player on Stefan's side: with Stefan at (100,0) and the
        // player at (0,0), it is (16,0). Arriving calls this method again through
        // ArrivedAtDestination.
        var normalizedVectorAwayFromPlayer = (GlobalPosition - Global.Player.GlobalPosition).Normalized() * 16;
        var newPosition = (Global.Player.GlobalPosition + normalizedVectorAwayFromPlayer);

        _navigationAgent.TargetPosition = newPosition;
        _state = State.Walk;
        _intention = Intention.PlayerFollow;

        Global.Player.BeginNpcFollowing(this);
    }

    /// <summary>
    /// State stays Walk, so any current target is still reached, but the None intention ends the
    /// re-targeting loop on arrival.
    /// </summary>
    public void StopPlayerFollow()
    {
        _state = State.Walk;
        _intention = Intention.None;

        Global.Player.StopNpcFollowing(this);
    }

    private void Walk()
    {
        // A zero target position counts as no target here.
        if (_navigationAgent.TargetPosition == Vector2.Zero ||
            _navigationAgent.IsNavigationFinished() ||
            _isFrozen)
        {
            return;
        }

        var newVelocity = (_navigationAgent.GetNextPathPosition() - GlobalPosition).Normalized() * _movementSpeed * _movementSpeedModifier;
        // The velocity goes to the agent rather than the body; it comes back through
        // VelocityComputed.
        _navigationAgent.Velocity = newVelocity;
    }

    public void SetNextTutorial(Tutorial nextTutorial)
    {
        NextTutorial = nextTutorial;
    }

    public async Task AppearNearPlayer()
    {
        GlobalPosition = Global.Player.GlobalPosition;
        await Appear();
    }

    public async Task AppearNearCashRegister()
    {
        var cashRegister = Global.Level.Shop.GetCashRegister();
        // Subtracting (-16,0) adds 16 to x, placing Stefan 16 units right of the register.
        GlobalPosition = cashRegister.GlobalPosition - new Vector2(-16, 0);

        await Appear();
    }

    /// <summary>
    /// Enables clicking, restarts the path at 0, shows Stefan and waits for the AppearOne animation
    /// to finish before the tutorial follow-ups run.
    /// </summary>
    public async Task Appear()
    {
        if (NextTutorial == Tutorial.None)
        {
            SoundPlayer.StartThreeSecondAction();
        }
        _paperShakingSound.Set("parameters/looping", true);
        _paperShakingSound.Play();
        _clickAreaCollision.Disabled = false;

        _appearPath.Curve = _appearOneCurve;
        _pathFollow.ProgressRatio = 0;

        Visible = true;

        _cutsceneAnimations.Play("AppearOne");
        _followCloud.Emitting = true;

        await ToSignal(_cutsceneAnimations, AnimationMixer.SignalName.AnimationFinished);
        
        _followCloud.Emitting = false;
        _paperShakingSound.Stop();

        // A new appearance allows a new chat.
        _hasChattedThisDay = false;

        if (NextTutorial == Tutorial.StepFive)
        {
            DialogManager.OpenStepSixTutorial();
        }

        if (NextTutorial == Tutorial.Finished)
        {
            _bubble.Visible = true;
            _bubble.Frame = 0;
            _bubble.Play("need_attention");
        }
    }

    /// <summary>
    /// Only the sprite is hidden first, so the cloud particles stay visible until they finish;
    /// Hidden then hides the node and restores the sprite.
    /// </summary>
    public async Task Disappear()
    {
        _bubble.Stop();
        _bubble.Visible = false;
        
        _mainSprite.Visible = false;
        _clouds.Emitting = true;
        await ToSignal(_clouds, CpuParticles2D.SignalName.Finished);
        Hidden();
    }

    /// <summary>
    /// Also used by LoadSaveData to put a saved-invisible Stefan in the same state: silent, not
    /// clickable and hidden.
    /// </summary>
    public void Hidden()
    {
        _paperShakingSound.Stop();
        _clickAreaCollision.Disabled = true;
        Visible = false;
        _mainSprite.Visible = true;
    }

    public void ShowBuildMenu()
    {
        Global.Player.Keybindings.ShowOpenBuildMenu();
    }

    public void HideBuildMenu()
    {
        Global.Player.Keybindings.HideOpenBuildMenu();
    }
    public void ShowGenreOverviewMenu()
    {
        Global.Player.Keybindings.ShowOpenGenreOverview();
    }

    public void HideGenreOverviewMenu()
    {
        Global.Player.Keybindings.HideOpenGenreOverview();
    }

    /// <summary>
    /// Looks left, then right, then down, one second apart, about two seconds in all.
    /// </summary>
    public async Task LookAround()
    {
        LookDirection(Direction.Left);

        await ToSignal(GetTree().CreateTimer(1, true, false, false), SceneTreeTimer.SignalName.Timeout);
        
        LookDirection(Direction.Right);

        await ToSignal(GetTree().CreateTimer(1, true, false, false), SceneTreeTimer.SignalName.Timeout);
        
        LookDirection(Direction.Down);
    }

    private async void HandleFurniturePlaced(Furniture furniture, bool onlevelload)
    {
        await ToSignal(GetTree().CreateTimer(1, true, false, false), SceneTreeTimer.SignalName.Timeout);
        // Placements made during level load never advance the tutorial; the branches are tried in
        // order, so tutorial steps one and two take precedence over the workstation chat.
        if (onlevelload == false && NextTutorial == Tutorial.StepOne)
        {
            DialogManager.OpenStepTwoTutorial();
        }
        else if (onlevelload == false && NextTutorial == Tutorial.StepTwo)
        {
            DialogManager.OpenStepThreeTutorial();
        }
        else if (furniture is Workstation && onlevelload == false && _hasHadWorkstationChat == false)
        {
            if (Visible == false)
            {
                // Appears 16 units right of the player if hidden, before the workstation dialog
                // opens.
                GlobalPosition = Global.Player.GlobalPosition - new Vector2(-16, 0);

                await Appear();
            }

            DialogManager.OpenWorkstationDialog();
            _hasHadWorkstationChat = true;
        }
    }

    private async void HandleBookSold(BookResource book, int price)
    {
        await ToSignal(GetTree().CreateTimer(1, true, false, false), SceneTreeTimer.SignalName.Timeout);
        
        if (NextTutorial == Tutorial.StepFour)
        {
            DialogManager.OpenStepFiveTutorial();
        }
    }

    private async void HandleEndOfDay()
    {
        // In step five Stefan appears wherever he stands, without the day-gap check or a change to
        // _lastDayStefanVisited.
        if (NextTutorial == Tutorial.StepFive)
        {
            await Appear();
            return;
        }

        var currentDay = Global.Level.TimeManager.Day;
        // Requires at least four days between visits: after a visit on day 3, day 6 gives 3 and is
        // skipped, day 7 gives 4 and he appears.
        if (currentDay - _lastDayStefanVisited < 4)
        {
            return;
        }

        var cashRegister = Global.Level.Shop.GetCashRegister();
        GlobalPosition = cashRegister.GlobalPosition - new Vector2(-16, 0);
        await Appear();

        // Stored only after the appearance animation has finished.
        _lastDayStefanVisited = currentDay;
    }

    /// <summary>
    /// Appears beside the player first if hidden, then opens the inspiration dialog.
    /// </summary>
    public async void FoundFirstLetter()
    {
        if (!Visible)
        {
            GlobalPosition = Global.Player.GlobalPosition - new Vector2(-16, 0);
            await Appear();
        }

        DialogManager.OpenInspirationDialog();
    }

    public void Save(Godot.Collections.Dictionary globalSaveData)
    {
        // Creates the shared array on first use, so each scripted NPC can append its own entry.
        if (globalSaveData.ContainsKey("ScriptedNpcs") == false)
        {
            globalSaveData["ScriptedNpcs"] = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        }

        var saveData = new Godot.Collections.Dictionary
        {
            { "Filename", SceneFilePath },
            { "x", GlobalPosition.X },
            { "y", GlobalPosition.Y },
            { "targetPos-x", _navigationAgent.TargetPosition.X },
            { "targetPos-y", _navigationAgent.TargetPosition.Y },
            { "intention", (int)_intention },
            { "state", (int)_state },
            { "tutorial", (int)NextTutorial },
            { "visible", Visible },
            { "_hasHadWorkstationChat", _hasHadWorkstationChat },
            { "_lastDayStefanVisited", _lastDayStefanVisited },
            { "_currentDialogNumber", _currentDialogNumber }
        };

        // When navigation has finished, the current position is saved as the target, overwriting
        // the values written above.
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

        // Each call appends a new entry; loading takes the first entry whose Filename matches.
        globalSaveData["ScriptedNpcs"].AsGodotArray().Add(saveData);
    }

    public void LoadSaveData()
    {
        // With no save, no NPC array or no matching entry, the defaults from field initializers
        // stay.
        if (!Global.IsExistingSave)
        {
            return;
        }

        var globalSaveData = Global.GlobalSaveData;

        if (globalSaveData.ContainsKey("ScriptedNpcs") == false)
        {
            return;
        }

        // Entries are matched by scene file path, so each scene keeps one slot.
        var myData = globalSaveData["ScriptedNpcs"].AsGodotArray<Godot.Collections.Dictionary>().FirstOrDefault(
            x => x["Filename"].AsString() == SceneFilePath
        );

        if (myData == null)
        {
            return;
        }

        //load real data
        var xPos = (float)myData["x"].AsDouble();
        // Position is read as a double and narrowed to float for Vector2.
        var yPos = (float)myData["y"].AsDouble();
        GlobalPosition = new Vector2(xPos, yPos);

        var targetXPos = (float)myData["targetPos-x"].AsDouble();
        var targetYPos = (float)myData["targetPos-y"].AsDouble();
        // Restores the navigation target; a Walk state read just below resumes moving toward it in
        // _PhysicsProcess.
        _navigationAgent.TargetPosition = new Vector2(targetXPos, targetYPos);

        _intention = (Intention)myData["intention"].AsInt32();
        _state = (State)myData["state"].AsInt32();
        _lastDayStefanVisited = myData["_lastDayStefanVisited"].AsInt32();
        _currentDialogNumber = myData["_currentDialogNumber"].AsInt32();
        NextTutorial = (Tutorial)myData["tutorial"].AsInt32();
        _hasHadWorkstationChat = myData["_hasHadWorkstationChat"].AsBool();

        // Restoring visibility alone would leave the click area active and sound playing, so
        // hidden Stefan also goes through Hidden.
        Visible = myData["visible"].AsBool();
        if (!Visible)
        {
            Hidden();
        }

        // Migration resets dialog progress to the first key whatever the save held.
        if (Global.NeedLoadMigrationForPointOne)
        {
            _currentDialogNumber = (int)StefanDialogKey.One;
        }
    }
}
