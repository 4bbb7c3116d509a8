/*
 * Drives a scripted NPC that dresses itself from the player's character creator, reacts to the
 * shop closing by walking somewhere, and keeps its progress in the save data. Each time the shop
 * closes, HandleCloseShop picks an intention. One of the Initiate methods then sets a navigation
 * target and the Walk state. _PhysicsProcess steps Walk every frame until the agent's
 * NavigationFinished signal calls ArrivedAtDestination, which makes the NPC talkable only for the
 * Talk intention. Save and LoadSaveData keep one entry per CharacterName, and loading runs once,
 * on the first navigation map change after _Ready.
 */
using System;
using System.Threading.Tasks;
using Godot;
using GodotSteam;

public partial class ScriptedNpc : BCharacterBody2D, ISaveAble, IInteractable {
    [Export] private int _accessoryId;
    [Export] private int _bodyId;
    [Export] private int _eyesId;
    [Export] private int _hairId;
    [Export] private int _outfitId;
    [Export] private Sprite2D _accessorySprite;
    [Export] private Sprite2D _bodySprite;
    [Export] private Sprite2D _eyesSprite;
    [Export] private Sprite2D _hairStylesSprite;
    [Export] private Sprite2D _outfitsSprite;
    [Export] private NavigationAgent2D _navigationAgent;
    [Export] private AnimatedSprite2D _bubble;
    [Export] private Area2D _clickArea;
    [Export] private CollisionShape2D _clickAreaCollision;
    [Export] private Sprite2D _emoteSprite;
    [Export] private Texture2D _happyEmote;
    [Export] private Texture2D _neutralEmote;
    [Export] private Texture2D _sadEmote;
    [Export] public string CharacterName;
    [Export] private Node2D _onScreenWait;
    [Export] private Node2D _offScreenWait;

    /// <summary>
    /// Set only by CutSceneTeleported and Teleported; InitiateDisappear reads it to choose between
    /// leaving the shop and walking to the off-screen point.
    /// </summary>
    public DoorTeleporter.Location Location { get; private set; }

    /// <summary>
    /// Starts at 1; FinishDialog raises it while it is at most 40, so it stops at 41.
    /// </summary>
    private int _dialogueNumber = 1;
    public int DialogueNumber => _dialogueNumber;
    /// <summary>
    /// Set true on arrival for a Talk intention and cleared by InitiateDisappear; it gates
    /// CanInteract and the click collision.
    /// </summary>
    private bool _isReadyToTalk;
    private float _movementSpeedModifier = 1.0f;
    private float _movementSpeed = 25.0f;
    public bool CanInteract => _isReadyToTalk;
    private State _state;
    private Intention _intention;
    /// <summary>
    /// While true, Walk only plays Idle and HandleCloseShop ignores the event; InitiateDisappear
    /// and InitiateLeaveShop clear it.
    /// </summary>
    public bool IsFrozen;
    /// <summary>
    /// Holds the latest timer from CreateTimer so the next call can free it.
    /// </summary>
    private BTimer _waitTimer;

    public override void _Ready() {
        // Copied into the base before base._Ready runs.
        base.CharacterName = CharacterName;
        AddToGroup("Persist");
        base._Ready();
        _navigationAgent.NavigationFinished += ArrivedAtDestination;
        _bubble.Visible = false;
        _emoteSprite.Visible = false;
        Global.EventBus.CloseShop += HandleCloseShop;
        // Sprite textures and portrait parts are looked up by the exported ids.
        _accessorySprite.Texture = Global.Player.CharacterCreator.GetAccessory(_accessoryId);
        _bodySprite.Texture = Global.Player.CharacterCreator.GetBody(_bodyId);
        _eyesSprite.Texture = Global.Player.CharacterCreator.GetEyes(_eyesId);
        _hairStylesSprite.Texture = Global.Player.CharacterCreator.GetHair(_hairId);
        _outfitsSprite.Texture = Global.Player.CharacterCreator.GetOutfit(_outfitId);

        var body = Global.Player.CharacterCreator.GetBodyPortrait(_bodyId);
        var hair = Global.Player.CharacterCreator.GetHairPortrait(_hairId);
        var eyes = Global.Player.CharacterCreator.GetEyesPortrait(_eyesId);
        var accessory = Global.Player.CharacterCreator.GetAccessoryPortrait(_accessoryId);
        Portrait = new PortraitData(body, hair, eyes, accessory);
        GetNode<Label>("NameLabel").Text = CharacterName;
        // The name label stays only in dev builds.
        if(!Global.IsDevBuild)
            GetNode<Label>("NameLabel").QueueFree();


        // Save data is applied only after navigation reports a map change; HandleMapChanged
        // unsubscribes itself, so this happens once.
        NavigationServer2D.MapChanged += HandleMapChanged;
    }

    private void HandleMapChanged(Rid map) {
        LoadSaveData();
        NavigationServer2D.MapChanged -= HandleMapChanged;
    }

    public void HandleClick() {
        // Clicks do nothing while any UI state is open or when the player is more than 30 units
        // away, for example at a distance of 31.
        if(UiStateManager.CurrentState != UiStateManager.State.None) return;
        if(Global.Player.GlobalPosition.DistanceTo(GlobalPosition) > 30.0f) return;
        Interact(Global.Player);
    }

    public void Interact(Player player) {
        DialogManager.StartChat(this, player);
    }

    public override void _PhysicsProcess(double delta) {
        // The click area is refreshed every physics frame, so it turns on exactly when the NPC
        // becomes ready to talk.
        _clickAreaCollision.Disabled = !CanInteract;

        switch(_state) {
            case State.None:
            case State.Wait:
                break;
            case State.Walk:
                Walk();
                break;
            default:
                // Any other value, such as an unknown int restored from a save, throws.
                throw new ArgumentOutOfRangeException();
        }
    }

    private void ArrivedAtDestination() {
        // Only Talk has an arrival action; Disappear and LeaveShop simply stop.
        switch(_intention) {
            case Intention.Talk: ReadyToTalk(); break;
        }
    }

    private void ReadyToTalk() {
        LookDirection(Direction.Down);
        _isReadyToTalk = true;
    }

    private void HandleCloseShop() {
        if(IsFrozen) {
            return;
        }
        // GD.Randf gives a value in [0, 1], so about 30% of closings send the NPC away and the
        // rest call it over to talk.
        if(GD.Randf() < 0.3) {
            InitiateDisappear();
        } else {
            InitiateTalk();
        }
    }

    /// <summary>
    /// After dialogue 4, 8 and so on up to 40, the NPC leaves. A 4 becomes 5 and it disappears. A
    /// 40 becomes 41, it disappears, and the achievement is set. At 41 nothing changes, and 41 % 4
    /// is not 0.
    /// </summary>
    internal void FinishDialog() {
        ShowEmote(_happyEmote);
        int original = _dialogueNumber;
        if(_dialogueNumber <= 40) {
            _dialogueNumber += 1;
        }
        if(original % 4 == 0) {
            InitiateDisappear();
        }

        if(original == 40 && !Global.IsDemo && !Global.IsOffSteam && Global.IsSteamActive) {
            Steam.SetAchievement(CharacterName+"_completed");
            Steam.StoreStats();
        }
    }

    private void InitiateDisappear() {
        _isReadyToTalk = false;
        IsFrozen = false;
        // Indoors, the NPC first walks to the shop's indoor entrance; outdoors, it walks to the
        // off-screen point.
        if(Location == DoorTeleporter.Location.Indoor) {
            InitiateLeaveShop();
        } else {
            _navigationAgent.TargetPosition = _offScreenWait.GlobalPosition;
            _state = State.Walk;
            _intention = Intention.Disappear;
            // Each initiated intention is appended by name; the list is saved and restored.
            _intentionHistory.Add(_intention.ToString());
        }
    }

    private void InitiateTalk() {
        _navigationAgent.TargetPosition = _onScreenWait.GlobalPosition;
        _state = State.Walk;
        _intention = Intention.Talk;
        _intentionHistory.Add(_intention.ToString());
    }

    public void InitiateLeaveShop() {
        _bubble.Stop();
        _bubble.Visible = false;
        IsFrozen = false;
        _navigationAgent.TargetPosition = Global.Level.Shop.IndoorEntranceLocation.GlobalPosition;
        _state = State.Walk;
        _intention = Intention.LeaveShop;
        _intentionHistory.Add(_intention.ToString());
    }

    /// <summary>
    /// Stops movement and sets Wait, which _PhysicsProcess skips.
    /// </summary>
    protected void Wait() {
        Velocity = Vector2.Zero;
        _stateMachinePlayback.Travel("Idle");
        _state = State.Wait;
    }

    private void Walk() {
        // A target of exactly Vector2.Zero counts as no target, so the NPC idles instead of
        // walking to the world origin.
        if(_navigationAgent.TargetPosition == Vector2.Zero || _navigationAgent.IsNavigationFinished() || IsFrozen) {
            _stateMachinePlayback.Travel("Idle");
            return;
        }

        _bodySprite.Scale = Vector2.One;

        // The direction is a unit vector, so the speed is 25 × 1 = 25 units per second toward the
        // next path point.
        Vector2 newVelocity = GlobalPosition.DirectionTo(_navigationAgent.GetNextPathPosition());
        newVelocity *= _movementSpeed * _movementSpeedModifier;

        if(IsFrozen) {
            Velocity = Vector2.Zero;
        } else {
            Velocity = newVelocity;
        }
        if(Velocity == Vector2.Zero) {
            _stateMachinePlayback.Travel("Idle");
        } else {
            Vector2 dir = Velocity.Normalized();
            // All three blend spaces get the same direction, so whichever state is active faces
            // the way the NPC moves.
            _animationTree.Set("parameters/Idle/blend_position", dir);
            _animationTree.Set("parameters/Run/blend_position", dir);
            _animationTree.Set("parameters/Run_Carry/blend_position", dir);
            _stateMachinePlayback.Travel("Run");
        }
        MoveAndSlide();
        // Keeps a rolling window of the last 10 positions, dropping the oldest first.
        if(_lastPositions.Count == 10) {
            _lastPositions.RemoveAt(0);
        }

        _lastPositions.Add(GlobalPosition);
    }

    private void ShowEmote(Texture2D emote) {
        _emoteSprite.Visible = true;
        _emoteSprite.Texture = emote;
        // The emote starts 16 units up. The tween steps run one after the other: it rises to 34
        // over 0.5 s, then fades to alpha 0 over another 0.5 s. It stays Visible but transparent.
        _emoteSprite.Position = new Vector2(0, -16.0f);
        _emoteSprite.Modulate = new Color(1.0f,1.0f,1.0f,1.0f);
        var tween = CreateTween();
        tween.TweenProperty(_emoteSprite, "position", new Vector2(0, -34.0f), 0.5f);
        tween.TweenProperty(_emoteSprite, "modulate", new Color(1.0f,1.0f,1.0f,0.0f), 0.5f);
    }

    public void ShowInteractability(Player player) {
        if(CanInteract)
            player.Keybindings.ShowTalkToPerson();
    }

    public void HideInteractability(Player player) {
        player.Keybindings.HideTalkToPerson();
    }

    public void Freeze() {
        IsFrozen = true;
    }

    public void Unfreeze() {
        IsFrozen = false;
    }

    protected override BTimer CreateTimer(int a) {
        return CreateTimer((float) a);
    }
    protected override BTimer CreateTimer(float a) {
        // Frees the previous timer while it is still valid, so at most one timer from this method
        // stays alive.
        if(_waitTimer != null && IsInstanceValid(_waitTimer)) {
            _waitTimer.QueueFree();
        }
        return _waitTimer = base.CreateTimer(a);
    }

    public void Save(Godot.Collections.Dictionary globalSaveData) {
        // The shared sub-dictionary is created by the first NPC to save.
        if(!globalSaveData.ContainsKey("ScriptedNpc")) {
            globalSaveData["ScriptedNpc"] = new Godot.Collections.Dictionary<string, Godot.Collections.Dictionary>();
        }

        var npcSaveData = new Godot.Collections.Dictionary() {
            {"Filename", SceneFilePath},
            {"x", GlobalPosition.X},
            {"y", GlobalPosition.Y},
            {"targetPos-x", _navigationAgent.TargetPosition.X},
            {"targetPos-y", _navigationAgent.TargetPosition.Y},
            {"intention", (int) _intention},
            {"state", (int) _state},
            {"_intentionHistory", _intentionHistory},
            {"CharacterName", CharacterName},
            {"_dialogueNumber", _dialogueNumber},
            {"_isReadyToTalk", _isReadyToTalk},
       };
       // Overwrites the target values set above. If navigation has finished, the current position
       // is stored, so a load does not send the NPC back to an old target.
       if(_navigationAgent.IsNavigationFinished()) {
            npcSaveData["targetPos-x"] = GlobalPosition.X;
            npcSaveData["targetPos-y"] = GlobalPosition.Y;
       } else {
            npcSaveData["targetPos-x"] = _navigationAgent.TargetPosition.X;
            npcSaveData["targetPos-y"] = _navigationAgent.TargetPosition.Y;
       }
        // Entries are keyed by CharacterName, so two NPCs with the same name overwrite each other.
        globalSaveData["ScriptedNpc"].AsGodotDictionary()[CharacterName] = npcSaveData;
    }

    public void LoadSaveData() {
        var globalSaveData = Global?.GlobalSaveData;
        if(globalSaveData == null) return;
        if(!globalSaveData.ContainsKey("ScriptedNpc")) return;
        var npcSaveData = globalSaveData["ScriptedNpc"].AsGodotDictionary<string, Godot.Collections.Dictionary>();
        if(!npcSaveData.ContainsKey(CharacterName)) return;
        var thisNpcSave = npcSaveData[CharacterName];
        float x = (float)thisNpcSave["x"].AsDouble();
        float y = (float)thisNpcSave["y"].AsDouble();
        // Values saved as floats are read back as doubles and narrowed.
        GlobalPosition = new Vector2(x, y);

        float targetx = (float)thisNpcSave["targetPos-x"].AsDouble();
        float targety = (float)thisNpcSave["targetPos-y"].AsDouble();
        _navigationAgent.TargetPosition = new Vector2(targetx, targety);

        _intention = (Intention)thisNpcSave["intention"].AsInt32();
        _state = (State)thisNpcSave["state"].AsInt32();
        _dialogueNumber = thisNpcSave["_dialogueNumber"].AsInt32();
        _isReadyToTalk = thisNpcSave["_isReadyToTalk"].AsBool();
        // For Talk and Disappear, the initiators replace the restored target with the on-screen
        // point, off-screen point or shop entrance and set Walk. Disappear also clears
        // _isReadyToTalk and IsFrozen. LeaveShop and None keep the saved target and state.
        switch(_intention) {
            case Intention.Talk:
                InitiateTalk();
                break;
            case Intention.Disappear: InitiateDisappear(); break;
        }

        // Assigned after the switch, so the entries that InitiateTalk or InitiateDisappear just
        // appended are replaced by the saved history.
        _intentionHistory = thisNpcSave["_intentionHistory"].AsGodotArray<string>();

        // Runs last, so the reset overrides the restored dialogue number.
        if(Global.NeedLoadMigrationForPointOne) {
            _dialogueNumber = 1;
        }
    }

    /// <summary>
    /// Moves the NPC and records its location without changing its intention or state.
    /// </summary>
    internal void CutSceneTeleported(DoorTeleporter.Location location, Vector2 receiveLocationGlobalPos) {
        GlobalPosition = receiveLocationGlobalPos;
        Location = location;
    }

    /// <summary>
    /// The sprites hop 4 units up for 0.15 s, then the bubble plays "shocked" from frame 0 and is
    /// hidden once that animation finishes; awaiting the task waits for all of it.
    /// </summary>
    public async Task Shocked() {
        GetNode<Node2D>("Sprites").Position = new Vector2(0, -4);
        await ToSignal(GetTree().CreateTimer(0.15f), "timeout");
        GetNode<Node2D>("Sprites").Position = new Vector2(0, 0);
        _bubble.Visible = true;
        _bubble.Frame = 0;
        _bubble.Play("shocked");
        await ToSignal(_bubble, AnimatedSprite2D.SignalName.AnimationFinished);
        _bubble.Visible = false;
    }

    /// <summary>
    /// InitiateDisappear runs before Location is updated, so it picks its route from the location
    /// the NPC is leaving.
    /// </summary>
    internal void Teleported(DoorTeleporter.Location location) {
        InitiateDisappear();
        Location = location;
    }

    private Godot.Collections.Array<string> _intentionHistory = new();
    private Godot.Collections.Array<Vector2> _lastPositions = new();

    public enum Intention {
        None = 0,
        Talk = 1,
        Disappear = 2,
        LeaveShop = 3,
    }

    public enum State {
        None = 0,
        Wait = 1,
        Walk = 2,
    }
}
