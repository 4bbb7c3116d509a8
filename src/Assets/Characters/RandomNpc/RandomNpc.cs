/*
 * Drives a wandering customer through an intention state machine: each Initiate or Walk method
 * sets a navigation target, sets _state to Walk and records an _intention. _PhysicsProcess then
 * moves the NPC through Walk every frame. When the NavigationAgent2D raises NavigationFinished,
 * ArrivedAtDestination reads the intention and calls the next step. The usual path is scheduled
 * outdoor stops, the shop, a shelf, help or a seat, a book, the register or a self checkout, then
 * the exit and the disappear point. Timed pauses share one _waitTimer, and freeing it stops the
 * pending step from resuming. GetSaveData and InstantiateFromSave store and rebuild the appearance
 * and intention.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using Godot.Collections;
using Array = Godot.Collections.Array;

public partial class RandomNpc : BCharacterBody2D, IInteractable
{
    #region Properties

    /// <summary>
    /// Multiplies the base speed in Walk; with 25 and 1 the NPC moves 25 units per second along its
    /// path.
    /// </summary>
    float _movementSpeedModifier = 1;
    float _movementSpeed = 25;

    [Export] Sprite2D _accessorySprite = null;
    [Export] Sprite2D _bodySprite = null;
    [Export] Sprite2D _eyesSprite = null;
    [Export] Sprite2D _hairStylesSprite = null;
    [Export] Sprite2D _outfitsSprite = null;
    [Export] NavigationAgent2D _navigationAgent = null;

    [Export] AnimatedSprite2D _bubble = null;
    [Export] Area2D _clickArea = null;
    [Export] CollisionShape2D _clickAreaCollision = null;

    [Export] PackedScene _bookStackScene;
    [Export] Sprite2D _emoteSprite;
    [Export] Texture2D _happyEmote;
    [Export] Texture2D _neutralEmote;
    [Export] Texture2D _sadEmote;
    [Export] Area2D _directionSignVicinity;

    public bool CanInteract => true;
    /// <summary>
    /// The specific title this customer asks the player about; when it is set, the shelf search
    /// looks only for this book.
    /// </summary>
    public BookResource BookWanted { get; private set; }
    /// <summary>
    /// The book the customer carries; if they leave before paying, it is dropped on the floor as a
    /// book stack and cleared.
    /// </summary>
    public BookResource BookToBuy { get; private set; }

    /// <summary>
    /// Looked up from the shop on every access, so it follows whatever register the shop currently
    /// returns.
    /// </summary>
    CashRegister _cashRegister => _shop.GetCashRegister();
    public DoorTeleporter.Location Location { get; private set; }
    /// <summary>
    /// Copied from the shelf's genre bonus at the moment a book is taken from it.
    /// </summary>
    public double BonusMultiplier { get; private set; }

    /// <summary>
    /// Checked every physics frame to switch the click area on or off. It is true in three cases:
    /// the NPC is following the player; it waits for help while the player leads nobody; or it is
    /// still on its outdoor schedule, has not spoken yet and the shop is open.
    /// </summary>
    public bool IsInteractable
    {
        get
        {
            if (Global.Player.FollowingNpc == this)
            {
                return true;
            }

            if (_intention == Intention.WaitForHelp && Global.Player.FollowingNpc == null)
            {
                return true;
            }

            return _intention == Intention.WalkToLocation && !_hasSpokenToPlayer && Global.Level.Shop.IsShopOpen;
        }
    }

    public enum State
    {
        None,
        Wait,
        Walk
    }

    /// <summary>
    /// Only Walk does per-frame work; None and Wait leave the NPC where it is.
    /// </summary>
    State _state;

    public enum Intention
    {
        None,
        WalkToShop,
        Disappear,
        WalkToShelf,
        WalkToCheckout,
        Checkout,
        LeaveShop,
        WalkToWaitForHelp,
        WaitForHelp,
        PlayerFollow,
        WalkToSeat,
        WalkToLocation,
        WaitForCheckout,
        WalkToSelfCheckout
    }

    /// <summary>
    /// Decides what ArrivedAtDestination does when the current navigation target is reached.
    /// </summary>
    Intention _intention;

    /// <summary>
    /// Set by TargetShelf; when true, the shelf visit checks for BookWanted instead of browsing at
    /// random.
    /// </summary>
    bool _isPointedFromPlayer;
    /// <summary>
    /// While true, Walk plays Idle and does not move the body.
    /// </summary>
    public bool IsFrozen;

    [Signal]
    public delegate void ArrivedAtWalkDestinationEventHandler();

    Shop _shop;
    Vector2 _disappearGlobalPosition;
    Shelf _currentShelf;
    int _textureRegionId;

    /// <summary>
    /// The single pending pause. CreateTimer frees the previous one, and a freed timer never emits
    /// Timeout, so an awaiting step is dropped.
    /// </summary>
    BTimer _waitTimer;
    /// <summary>
    /// Once a seat has been chosen, InitiateSearchForShelf never picks a seat again for this NPC.
    /// </summary>
    Seat _targetSeat;
    bool _hasBoughtBook;
    /// <summary>
    /// Ensures the shop is advertised to the player only once per NPC.
    /// </summary>
    bool _hasSpokenToPlayer;

    (int, int, int, int, int) _textureIds;
    /// <summary>
    /// Queue of outdoor stops; index 0 is the current goal and is removed on arrival.
    /// </summary>
    Array<Vector2> _schedule;
    /// <summary>
    /// Log of intention names, saved and restored with the NPC.
    /// </summary>
    Array<string> _intentionHistory = new();
    /// <summary>
    /// The last up to 10 positions after each move, used to detect an NPC stuck in place.
    /// </summary>
    Array<Vector2> _lastPositions = new();
    private SelfCheckout _selfCheckout;

    #endregion

    /// <summary>
    /// Arrival events feed the intention dispatcher; a shop-close event sends indoor customers out.
    /// </summary>
    public override void _Ready()
    {
        base._Ready();
        _navigationAgent.NavigationFinished += ArrivedAtDestination;
        _bubble.Visible = false;
        _emoteSprite.Visible = false;

        Global.EventBus.CloseShop += HandleCloseShop;
    }

    /// <summary>
    /// Sets up appearance, portrait, shop and goals. Passing null for textureIds marks a fresh
    /// spawn: random ids are drawn and the delayed walk starts. A save load passes ids, so the
    /// caller restarts the intention itself. The tuple order is accessory, body, eyes, hair,
    /// outfit.
    /// </summary>
    public void Instantiate(Shop shop, Vector2 disappearGlobalPosition, BookResource wantedBook, BookResource bookToBuy,
        CharacterCreator characterCreator, Array<Vector2> schedule, string name, (int, int, int, int, int)? textureIds = null)
    {
        CharacterName = name;
        _textureIds = textureIds ?? characterCreator.GetRandomIds();
        _accessorySprite.Texture = characterCreator.GetAccessory(_textureIds.Item1);
        _bodySprite.Texture = characterCreator.GetBody(_textureIds.Item2);
        _eyesSprite.Texture = characterCreator.GetEyes(_textureIds.Item3);
        _hairStylesSprite.Texture = characterCreator.GetHair(_textureIds.Item4);
        _outfitsSprite.Texture = characterCreator.GetOutfit(_textureIds.Item5);

        var bodyPortrait = characterCreator.GetBodyPortrait(_textureIds.Item2);
        var hairPortrait = characterCreator.GetHairPortrait(_textureIds.Item4);
        var eyesPortrait = characterCreator.GetEyesPortrait(_textureIds.Item3);
        var accessoryPortrait = characterCreator.GetAccessoryPortrait(_textureIds.Item1);
        Portrait = new PortraitData(bodyPortrait, hairPortrait, eyesPortrait, accessoryPortrait);

        _shop = shop;
        _disappearGlobalPosition = disappearGlobalPosition;
        _schedule = schedule;
        BookWanted = wantedBook;
        BookToBuy = bookToBuy;

        if (textureIds == null)
        {
            InitialSpawnToWalkWait();
        }

        // The name label is kept only in dev builds and freed otherwise.
        GetNode<Label>("NameLabel").Text = CharacterName;
        if (!shop.Global.IsDevBuild)
        {
            GetNode<Label>("NameLabel").QueueFree();
        }
    }

    /// <summary>
    /// Idles for 0 to 2.5 in-game hours before starting the schedule, so fresh spawns do not all
    /// leave at once.
    /// </summary>
    async void InitialSpawnToWalkWait()
    {
        _waitTimer = CreateTimer(TimeManager.GetInGameHourInRealSeconds(GD.RandRange(0, 2.5)));
        await ToSignal(_waitTimer, Timer.SignalName.Timeout);
        InitiateWalkingToScheduledPosition();
    }

    /// <summary>
    /// Ignored while any UI state is active, and only works when the player is within 30 units.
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

    /// <summary>
    /// Follows the same three cases as IsInteractable, but first requires the shop to be open. The
    /// first matching case wins, so a following NPC always opens the follow chat.
    /// </summary>
    public void Interact(Player player)
    {
        if (!Global.Level.Shop.IsShopOpen)
        {
            return;
        }

        if (Global.Player.FollowingNpc == this)
        {
            DialogManager.StartChatWhenFollowingPlayer(Global.Player, this);
        }

        else if (_intention == Intention.WaitForHelp && Global.Player.FollowingNpc == null)
        {
            DialogManager.AskForBook(Global.Player, this, BookWanted);
        }

        else if (_intention == Intention.WalkToLocation && !_hasSpokenToPlayer)
        {
            // Set before the dialog so the advert cannot repeat and IsInteractable turns false.
            _hasSpokenToPlayer = true;
            DialogManager.AdvertiseShop(Global.Player, this);
        }
    }

    #region Process

    public override void _PhysicsProcess(double delta)
    {
        // Keeps the clickable shape in step with IsInteractable each frame.
        _clickAreaCollision.Disabled = !IsInteractable;

        switch (_state)
        {
            case State.None:
            case State.Wait:
                break;
            case State.Walk:
                Walk();

                break;
            default:
                throw new ArgumentOutOfRangeException();
        }

        // Catches an indoor NPC that missed the close event. HandleCloseShop switches it to
        // LeaveShop, so this fires only once.
        if (Location == DoorTeleporter.Location.Indoor && !Global.Level.Shop.IsShopOpen &&
            _intention != Intention.LeaveShop)
        {
            HandleCloseShop();
        }
    }

    #endregion

    #region _navigationAgents handling

    /// <summary>
    /// Calls the follow-up step for the intention that was active on arrival and then emits
    /// ArrivedAtWalkDestination. Checkout and WaitForHelp have no case: they fall to default, which
    /// sends the NPC out or away and returns without emitting the signal.
    /// </summary>
    void ArrivedAtDestination()
    {
        switch (_intention)
        {
            case Intention.WalkToLocation:
                ArrivedAtLocation();
                break;
            case Intention.WalkToShop:
                InitiateSearchForShelf();
                break;
            case Intention.WalkToSeat:
                WaitUntilBrowse();
                break;
            case Intention.WalkToWaitForHelp:
                WaitForHelp();
                break;
            case Intention.WalkToShelf:
                InitiateSearchForBook();
                break;
            case Intention.WaitForCheckout:
            case Intention.None:
                break;
            case Intention.WalkToCheckout:
                WaitAtCheckout();
                break;
            case Intention.PlayerFollow:
                ContinuePlayerFollow();
                break;
            case Intention.LeaveShop:
                InitiateDisappearIntention();
                break;
            case Intention.Disappear:
                QueueFree();
                break;
            case Intention.WalkToSelfCheckout:
                InitiateSelfCheckout();
                break;
            default:
                if (Location == DoorTeleporter.Location.Indoor)
                {
                    HandleCloseShop();
                }
                else
                {
                    InitiateDisappearIntention();
                }

                return;
        }

        EmitSignal(SignalName.ArrivedAtWalkDestination);
    }

    /// <summary>
    /// Runs from the close event and from the physics safety net. The validity check guards against
    /// the event firing after the node has been freed.
    /// </summary>
    void HandleCloseShop()
    {
        if (!IsInstanceValid(this))
        {
            return;
        }

        Global.Player.StopNpcFollowing(this);
        _bubble.Stop();
        _bubble.Visible = false;

        if (Location == DoorTeleporter.Location.Indoor)
        {
            // Dropped here and cleared so that InitiateLeaveShop does not drop the same book
            // again.
            if (BookToBuy != null && !_hasBoughtBook)
            {
                DropBook(BookToBuy);
                BookToBuy = null;
            }

            if (_waitTimer != null && IsInstanceValid(_waitTimer))
            {
                _waitTimer.QueueFree();
            }

            InitiateLeaveShop();
        }
        else
        {
            // Outdoors, only NPCs heading for the shop turn away; NPCs on their schedule keep
            // wandering.
            if (_intention == Intention.WalkToShop)
            {
                InitiateDisappearIntention();
            }
        }
    }

    /// <summary>
    /// Registers with the register and waits in place, showing a bubble, with intention Checkout
    /// until FinishedCheckout releases it.
    /// </summary>
    void WaitAtCheckout()
    {
        _cashRegister.CustomerArrived(this);

        _bubble.Visible = true;
        _bubble.Frame = 0;
        _bubble.Play("need_attention");
        Velocity = Vector2.Zero;
        _stateMachinePlayback.Travel("Idle");
        _state = State.Wait;
        _intention = Intention.Checkout;
        _intentionHistory.Add(_intention.ToString());
    }

    /// <summary>
    /// If a placed DirectionSign is inside the vicinity area, the NPC helps itself. It walks to the
    /// nearest shelf holding BookWanted, treated as pointed out by the player, or leaves if no
    /// shelf has it. Otherwise it shows the help bubble and waits for the player's AskForBook
    /// dialog.
    /// </summary>
    void WaitForHelp()
    {
        if (_directionSignVicinity.GetOverlappingBodies().Any(x => x is DirectionSign { IsPlacedInLevel: true }))
        {
            var shelves = Global.Level.Shop.GetAllShelves().Where(x => x.HasBook(BookWanted)).ToList();
            if (shelves.Any())
            {
                // Picks the nearest match by straight-line distance from the NPC's current
                // position.
                var shelf = shelves.OrderBy(x => x.GlobalPosition.DistanceTo(GlobalPosition)).First();
                TargetShelf(shelf, true);
            }
            else
            {
                InitiateLeaveShop();
            }

            return;
        }

        SoundPlayer.HelpAsked();
        _bubble.Visible = true;
        _bubble.Frame = 0;
        _bubble.Play("need_help");
        Velocity = Vector2.Zero;
        _stateMachinePlayback.Travel("Idle");
        _state = State.Wait;
        _intention = Intention.WaitForHelp;
        _intentionHistory.Add(_intention.ToString());
    }

    /// <summary>
    /// If another NPC already holds the target seat, it goes back to browsing. Otherwise it faces
    /// down and sits for half an in-game hour before browsing.
    /// </summary>
    async void WaitUntilBrowse()
    {
        if (_targetSeat?.CurrentNpc != null)
        {
            if (_targetSeat?.CurrentNpc != this)
            {
                InitiateSearchForShelf();
                return;
            }
        }

        Velocity = Vector2.Zero;
        _stateMachinePlayback.Travel("Idle");
        _state = State.Wait;
        _intention = Intention.WalkToSeat;
        _intentionHistory.Add(_intention.ToString());
        _waitTimer = CreateTimer(TimeManager.GetInGameHourInRealSeconds(0.5f));
        LookDirection(Vector2.Down);
        await ToSignal(_waitTimer, Timer.SignalName.Timeout);
        InitiateSearchForShelf();
    }

    protected void Wait()
    {
        Velocity = Vector2.Zero;
        _stateMachinePlayback.Travel("Idle");
        _state = State.Wait;
    }

    /// <summary>
    /// Steers toward the agent's next path point. An unreachable indoor target is only logged, and
    /// the NPC still moves toward the next path point. A zero target, a finished path or a frozen
    /// NPC idles and returns early.
    /// </summary>
    void Walk()
    {
        if (!_navigationAgent.IsTargetReachable() && Location == DoorTeleporter.Location.Indoor)
        {
            GD.Print("target not reachable");
        }
        else if (_navigationAgent.TargetPosition == Vector2.Zero || _navigationAgent.IsNavigationFinished() ||
                 IsFrozen)
        {
            _stateMachinePlayback.Travel("Idle");
            return;
        }

        _bodySprite.Scale = Vector2.One;
        var direction = _navigationAgent.GetNextPathPosition() - GlobalPosition;
        // For example, a next point 30 units to the right gives direction (30, 0), normalized (1,
        // 0), so velocity is (25, 0) at the default speed.
        var velocity = direction.Normalized() * _movementSpeed * _movementSpeedModifier;

        if (IsFrozen)
        {
            Velocity = Vector2.Zero;
        }
        else
        {
            Velocity = velocity;
        }

        if (Velocity == Vector2.Zero)
        {
            _stateMachinePlayback.Travel("Idle");
        }
        else
        {
            // The same normalized direction feeds all three blend spaces, so idle, run and carry
            // poses face the way the NPC last moved.
            var blendPosition = Velocity.Normalized();
            _animationTree.Set("parameters/Idle/blend_position", blendPosition);
            _animationTree.Set("parameters/Run/blend_position", blendPosition);
            _animationTree.Set("parameters/Run_Carry/blend_position", blendPosition);
            _stateMachinePlayback.Travel("Run");
        }


        MoveAndSlide();

        // Stuck detection: if the current position matches more than 3 of the last 10 recorded
        // positions exactly, the NPC gives up. Four frames pinned on the same coordinates while
        // walking to a shelf are enough to send it out of the shop; outdoors it heads straight for
        // the disappear point.
        if (_intention is Intention.WalkToShelf or Intention.Checkout or Intention.WalkToSeat
            or Intention.WalkToLocation && _lastPositions.Count(x => x.X == GlobalPosition.X && x.Y == GlobalPosition.Y) > 3)
        {
            GD.Print("failsafe triggered: " + CharacterName);
            if (Location == DoorTeleporter.Location.Indoor)
            {
                InitiateLeaveShop();
            }
            else if (Location == DoorTeleporter.Location.Outdoor)
            {
                InitiateDisappearIntention(skipWait: true);
            }
            return;
        }

        // Keeps the history at 10 entries by removing the oldest one first.
        if (_lastPositions.Count == 10)
        {
            _lastPositions.RemoveAt(0);
        }

        _lastPositions.Add(GlobalPosition);
    }

    /// <summary>
    /// Waits 1 second unless skipWait is set, then checks Location. Indoors it first leaves the
    /// shop; Teleported calls this again once outdoors. Outdoors it walks to the disappear point,
    /// where arrival frees the node.
    /// </summary>
    public async void InitiateDisappearIntention(bool skipWait = false)
    {
        if (!skipWait)
        {
            _waitTimer = CreateTimer(1);
            await ToSignal(_waitTimer, Timer.SignalName.Timeout);
        }

        if (Location == DoorTeleporter.Location.Indoor)
        {
            InitiateLeaveShop();
        }
        else
        {
            _navigationAgent.TargetPosition = _disappearGlobalPosition;
            _state = State.Walk;
            _intention = Intention.Disappear;
            _intentionHistory.Add(_intention.ToString());
        }
    }

    /// <summary>
    /// Clears the schedule, so the NPC will not resume wandering later. If the shop is closed it
    /// disappears instead of walking to the entrance.
    /// </summary>
    public void InitiateWalkToShopIntention()
    {
        _waitTimer?.QueueFree();
        _schedule = new Array<Vector2>();

        if (!_shop.IsShopOpen)
        {
            InitiateDisappearIntention();
            return;
        }

        _navigationAgent.TargetPosition = _shop.OutdoorEntranceLocation.GlobalPosition;
        _state = State.Walk;
        _intention = Intention.WalkToShop;
        _intentionHistory.Add(_intention.ToString());
    }

    public float DistanceToShop()
    {
        return _shop.OutdoorEntranceLocation.GlobalPosition.DistanceTo(GlobalPosition);
    }

    /// <summary>
    /// Walks to the head of the schedule, or disappears when no stops remain.
    /// </summary>
    void InitiateWalkingToScheduledPosition()
    {
        if (!_schedule.Any())
        {
            InitiateDisappearIntention();
            return;
        }

        _navigationAgent.TargetPosition = _schedule[0];
        _state = State.Walk;
        _intention = Intention.WalkToLocation;
        _intentionHistory.Add(_intention.ToString());
    }

    /// <summary>
    /// Removes the reached stop. If no other NPC is close, it faces down and lingers for 0.5 to 2.5
    /// in-game hours, with a 10 percent chance of dropping the remaining stops so it disappears
    /// next. A crowded NPC moves on at once.
    /// </summary>
    async void ArrivedAtLocation()
    {
        _waitTimer?.QueueFree();

        if (_schedule.Any())
        {
            _schedule.RemoveAt(0);
        }

        if (!Global.Level.NpcSpawner.IsNpcCloseToOtherNpc(this))
        {
            LookDirection(Direction.Down);

            if (GD.Randf() < 0.1)
            {
                _schedule = new Array<Vector2>();
            }

            _waitTimer = CreateTimer(TimeManager.GetInGameHourInRealSeconds(GD.RandRange(0.5, 2.5)));

            await ToSignal(_waitTimer, Timer.SignalName.Timeout);
        }

        if (!_schedule.Any())
        {
            InitiateDisappearIntention();
        }
        else
        {
            InitiateWalkingToScheduledPosition();
        }
    }

    /// <summary>
    /// Chooses the next indoor activity. There is a 70 percent chance to ask for help when a wanted
    /// book exists, then a 20 percent chance to sit if seats exist and none was chosen yet,
    /// otherwise a random shelf. With a wanted book, sitting happens 0.3 × 0.2 = 6 percent of the
    /// time.
    /// </summary>
    void InitiateSearchForShelf()
    {
        if (!Global.Level.Shop.IsShopOpen)
        {
            InitiateLeaveShop();
            return;
        }

        _waitTimer?.QueueFree();
        IsFrozen = false;
        
        if (GD.Randf() < 0.7 && BookWanted != null)
        {
            InitiateSearchForHelp();
            return;
        }

        if (GD.Randf() < 0.2 && _shop.HasSeats() && _targetSeat == null)
        {
            InitiateSearchForSeat();
            return;
        }

        // A null shelf triggers one retry; TargetShelf clears IsFrozen again if the retry
        // succeeds, and a second null sends the NPC out.
        var shelf = _shop.GetRandomShelf();
        if (shelf == null)
        {
            IsFrozen = true;
            shelf = _shop.GetRandomShelf();
            if (shelf == null)
            {
                InitiateLeaveShop();
                return;
            }
        }

        TargetShelf(shelf);
    }

    /// <summary>
    /// Reserves nothing; it only targets a random seat's sitting position, or leaves if the shop
    /// returns no seat.
    /// </summary>
    void InitiateSearchForSeat()
    {
        _waitTimer?.QueueFree();
        _bubble.Stop();
        _bubble.Visible = false;
        _targetSeat = _shop.GetRandomSeat();
        if (_targetSeat == null)
        {
            InitiateLeaveShop();
            return;
        }

        var position = _targetSeat.SittingPosition.GlobalPosition;
        _navigationAgent.TargetPosition = position;
        _state = State.Walk;
        _intention = Intention.WalkToSeat;
        _intentionHistory.Add(_intention.ToString());
    }

    /// <summary>
    /// Walks to the shelf's customer spot with a random horizontal offset from -8 to 8, so
    /// customers at one shelf do not stack. A pointed visit shows a neutral emote.
    /// </summary>
    internal void TargetShelf(Shelf shelf, bool isPointedFromPlayer = false)
    {
        _waitTimer?.QueueFree();
        IsFrozen = false;

        _currentShelf = shelf;
        var position = _currentShelf.CustomerPosition.GlobalPosition;
        position.X += GD.RandRange(-8, 8);
        _navigationAgent.TargetPosition = position;
        _state = State.Walk;
        _intention = Intention.WalkToShelf;
        _intentionHistory.Add(_intention.ToString());
        _isPointedFromPlayer = isPointedFromPlayer;

        if (_isPointedFromPlayer)
        {
            ShowEmote(_neutralEmote);
        }
    }

    /// <summary>
    /// Resets the emote to 16 units above the NPC and fully opaque. The tween steps run in
    /// sequence: it rises to 34 above over 0.5 seconds, then fades out over 0.5 seconds.
    /// </summary>
    void ShowEmote(Texture2D emote)
    {
        _emoteSprite.Visible = true;
        _emoteSprite.Texture = emote;
        _emoteSprite.Position = new Vector2(0, -16);
        _emoteSprite.Modulate = new Color(1, 1, 1, 1);
        var tween = CreateTween();
        tween.TweenProperty(_emoteSprite, "position", new Vector2(0, -34), 0.5f);
        tween.TweenProperty(_emoteSprite, "modulate", new Color(1, 1, 1, 0), 0.5f);
    }

    /// <summary>
    /// The shelf is random and unrelated to BookWanted; it is only a place to stand, and arrival
    /// calls WaitForHelp.
    /// </summary>
    void InitiateSearchForHelp()
    {
        _waitTimer?.QueueFree();
        var shelf = _shop.GetRandomShelf();
        if (shelf == null)
        {
            InitiateLeaveShop();
            return;
        }

        var position = shelf.CustomerPosition.GlobalPosition;
        position.X += GD.RandRange(-8, 8);
        _navigationAgent.TargetPosition = position;
        _state = State.Walk;
        _intention = Intention.WalkToWaitForHelp;
        _intentionHistory.Add(_intention.ToString());
    }

    /// <summary>
    /// Registers with the player before taking the first follow target; a closed shop sends the NPC
    /// out instead.
    /// </summary>
    public void InitiatePlayerFollow()
    {
        _waitTimer?.QueueFree();

        if (!Global.Level.Shop.IsShopOpen)
        {
            InitiateLeaveShop();
            return;
        }

        Global.Player.BeginNpcFollowing(this);
        ContinuePlayerFollow();
    }

    /// <summary>
    /// Targets a point 16 units from the player on the NPC's side. For example, an NPC at (100, 0)
    /// with the player at (0, 0) gets (16, 0). Each arrival recomputes the point, so it keeps
    /// trailing the player. History logs the previous intention only on entry.
    /// </summary>
    void ContinuePlayerFollow()
    {
        _waitTimer?.QueueFree();
        _bubble.Stop();
        _bubble.Visible = false;
        var direction = (GlobalPosition - Global.Player.GlobalPosition).Normalized() * 16;
        var landingPosition = Global.Player.GlobalPosition + direction;
        _navigationAgent.TargetPosition = landingPosition;
        _state = State.Walk;
        if (_intention != Intention.PlayerFollow)
        {
            _intentionHistory.Add(_intention.ToString());
        }

        _intention = Intention.PlayerFollow;
    }

    /// <summary>
    /// Faces the shelf. A pointed visit waits 1 second and then either takes BookWanted or leaves
    /// unhappy. A browsing visit waits 5 seconds at a stocked shelf or 2 at an empty one.
    /// </summary>
    async void InitiateSearchForBook()
    {
        _waitTimer?.QueueFree();
        if (_currentShelf == null)
        {
            InitiateLeaveShop();
            return;
        }

        var direction = (_currentShelf.GlobalPosition - GlobalPosition).Normalized();
        LookDirection(direction);

        if (_isPointedFromPlayer)
        {
            _waitTimer = CreateTimer(1);
            await ToSignal(_waitTimer, Timer.SignalName.Timeout);
            if (_currentShelf.HasBook(BookWanted))
            {
                ShowEmote(_happyEmote);
                TakeBookFromShelf();
            }
            else
            {
                ShowEmote(_sadEmote); 
                InitiateLeaveShop();
            }
        }
        else
        {
            IsFrozen = false;
            _bubble.Visible = true;
            _bubble.Play("search");
            _bubble.Frame = 0;
            var waitTimeInSeconds = _currentShelf.HasAnyBook() ? 5 : 2;
            _waitTimer = CreateTimer(waitTimeInSeconds);
            await ToSignal(_waitTimer, Timer.SignalName.Timeout);
            _bubble.Visible = false;

            // A customer already carrying a book goes straight to checkout.
            if (BookToBuy != null)
            {
                InitiateCheckout();
                return;
            }

            // Once the tutorial is finished, 40 percent of browsers skip buying. Of those, 40
            // percent knock a book to the floor, then 60 percent leave and the rest try another
            // shelf.
            if (GD.Randf() < 0.4 && Global.Level.Stefan.NextTutorial == Stefan.Tutorial.Finished)
            {
                if (GD.Randf() < 0.4)
                {
                    DropBookFromShelf();
                }

                if (GD.Randf() < 0.6)
                {
                    InitiateLeaveShop();
                }
                else
                {
                    InitiateSearchForShelf();
                }

                return;
            }

            TakeBookFromShelf();
        }
    }

    /// <summary>
    /// Tries up to 3 random slots to find a filled one, so it can give up even when the shelf holds
    /// books. Clearing _currentShelf prevents a later take from this shelf without a new visit.
    /// </summary>
    void DropBookFromShelf()
    {
        if (_currentShelf == null)
        {
            return;
        }

        var bookSlots = _currentShelf.GetAllBookSlots();
        if (bookSlots.All(x => x.Book == null))
        {
            return;
        }

        BookStackItem bookSlot = null;
        for (var i = 0; i < 3; i++)
        {
            var slot = bookSlots.PickRandom();
            if (slot.Book != null)
            {
                bookSlot = slot;
                break;
            }
        }

        if (bookSlot == null)
        {
            return;
        }

        DropBook(bookSlot.Book);
        bookSlot.Book = null;
        _currentShelf.UpdateSprites();
        _currentShelf = null;
    }

    /// <summary>
    /// Places the stack at the NPC's position; the NPC's grandparent must be the MainLevel that
    /// owns book stacks.
    /// </summary>
    void DropBook(BookResource book)
    {
        var bookStack = _bookStackScene.Instantiate<BookStack>();
        bookStack.GlobalPosition = GlobalPosition;
        bookStack.Instantiate(book);
        GetParent().GetParent<MainLevel>().AddBookStack(bookStack);
    }

    /// <summary>
    /// After a 1 or 2 second pause, polls for a checkout. With self checkouts present, it takes a
    /// free one, or the register only when it is free and the player is in its serve area. Without
    /// them, it takes the register once it is free. Between tries it waits 1 to 5 whole seconds and
    /// stops if the shop closes.
    /// </summary>
    async void InitiateCheckout()
    {
        if (!Global.Level.Shop.IsShopOpen)
        {
            InitiateLeaveShop();
            return;
        }

        _waitTimer = CreateTimer(GD.RandRange(1, 2));
        await ToSignal(_waitTimer, Timer.SignalName.Timeout);
        IsFrozen = false;
        // WaitForCheckout makes arrival events do nothing while the loop polls.
        _intention = Intention.WaitForCheckout;

        bool foundCheckout = false;

        while (!foundCheckout)
        {
            if (_shop.HasAnySelfCheckout())
            {
                if (_shop.HasAvailableSelfCheckout())
                {
                    WalkToSelfCheckout();
                    break;
                }
                else if (_cashRegister.IsFreeFromNextCustomer && _cashRegister.IsPlayerInServeArea())
                {
                    WalkToCheckout();
                    break;
                }
            }
            else
            {
                if (_cashRegister.IsFreeFromNextCustomer)
                {
                    WalkToCheckout();
                    break;
                }
            }

            _waitTimer = CreateTimer(GD.RandRange(1, 5));
            await ToSignal(_waitTimer, Timer.SignalName.Timeout);
            _waitTimer?.QueueFree();
            if (!Global.Level.Shop.IsShopOpen)
            {
                InitiateLeaveShop();
                break;
            }
        }
    }

    /// <summary>
    /// Reserves the self checkout before walking to it. If the shop returns none, it falls back to
    /// polling in InitiateCheckout.
    /// </summary>
    void WalkToSelfCheckout()
    {
        if (!Global.Level.Shop.IsShopOpen)
        {
            InitiateLeaveShop();
            return;
        }

        _bubble.Visible = false;
        _waitTimer?.QueueFree();

        _selfCheckout = _shop.GetSelfCheckout();
        if (_selfCheckout == null)
        {
            InitiateCheckout();
            return;
        }

        _selfCheckout.NextCustomer(this);
        var position = _selfCheckout.GetServePosition();
        _intention = Intention.WalkToSelfCheckout;
        _navigationAgent.TargetPosition = position;
        _state = State.Walk;
        _intentionHistory.Add(_intention.ToString());
    }

    /// <summary>
    /// Runs when the NPC reaches the self checkout, waits for its checkout to complete, then
    /// finishes the same way as FinishedCheckout.
    /// </summary>
    async void InitiateSelfCheckout()
    {
        _waitTimer?.QueueFree();
        
        if (_selfCheckout == null)
        {
            InitiateCheckout();
            return;
        }
        
        // Continues only after the self checkout's asynchronous checkout completes; IsFrozen is
        // cleared afterwards.
        await _selfCheckout.Checkout(BookToBuy, this);
        IsFrozen = false;
        _bubble.Visible = false;
        _hasBoughtBook = true;
        ShowEmote(_happyEmote);
        InitiateLeaveShop();
    }

    /// <summary>
    /// Claims the register's next-customer slot before walking, so other customers see it as taken.
    /// </summary>
    void WalkToCheckout()
    {
        if (!Global.Level.Shop.IsShopOpen)
        {
            InitiateLeaveShop();
            return;
        }

        _waitTimer?.QueueFree();
        _cashRegister.NextCustomer(this);
        _intention = Intention.WalkToCheckout;
        var position = _cashRegister.GetServePosition();
        _navigationAgent.TargetPosition = position;
        _state = State.Walk;
        _intentionHistory.Add(_intention.ToString());
    }

    /// <summary>
    /// A wanted book must be in a slot exactly. Otherwise up to 3 random slots are tried, with a 1
    /// second pause after each empty pick. No match sends a browser to another shelf and a customer
    /// with a wanted book out of the shop. A match moves the book into BookToBuy and starts
    /// checkout.
    /// </summary>
    async void TakeBookFromShelf()
    {
        if (!Global.Level.Shop.IsShopOpen)
        {
            InitiateLeaveShop();
            return;
        }

        _waitTimer?.QueueFree();
        IsFrozen = false;
        if (_currentShelf == null)
        {
            InitiateSearchForShelf();
            return;
        }

        var bookSlots = _currentShelf.GetAllBookSlots();
        if (bookSlots.All(x => x.Book == null))
        {
            InitiateSearchForShelf();
            return;
        }

        BookStackItem bookSlot = null;

        if (BookWanted != null)
        {
            bookSlot = bookSlots.FirstOrDefault(x => x.Book == BookWanted);
        }
        else
        {
            var loopCount = 0;
            while (bookSlot == null && loopCount < 3)
            {
                var slot = bookSlots.PickRandom();
                if (slot.Book != null)
                {
                    bookSlot = slot;
                    break;
                }

                _waitTimer = CreateTimer(1);
                await ToSignal(_waitTimer, Timer.SignalName.Timeout);
                loopCount++;
            }
        }

        // An NPC that already holds a book keeps it and takes nothing more.
        if (BookToBuy != null)
        {
            return;
        }

        if (bookSlot == null && BookWanted == null)
        {
            InitiateSearchForShelf();
            return;
        }

        if (bookSlot == null && BookWanted != null)
        {
            InitiateLeaveShop();
            return;
        }

        // The multiplier is read before the shelf reference is cleared.
        BonusMultiplier = _currentShelf.GetGenreBonusMultiplier();
        BookToBuy = bookSlot.Book;
        bookSlot.Book = null;
        _currentShelf.UpdateSprites();
        _currentShelf = null;
        CharacterComposition.PlayPickUpSound();
        InitiateCheckout();
    }

    #endregion

    /// <summary>
    /// Called when the NPC passes through a door. Location is updated after the follow-up call.
    /// InitiateDisappearIntention waits 1 second before reading it, so by then it sees Outdoor and
    /// heads for the disappear point.
    /// </summary>
    internal void Teleported(DoorTeleporter.Location location)
    {
        if (location == DoorTeleporter.Location.Indoor && !Global.Level.Shop.IsShopOpen)
        {
            InitiateLeaveShop();

            Location = location;
            return;
        }

        // Entering during WalkToShop or WalkToShelf starts the shelf choice fresh.
        if (location == DoorTeleporter.Location.Indoor &&
            (_intention == Intention.WalkToShop || _intention == Intention.WalkToShelf))
        {
            InitiateSearchForShelf();
        }
        else if (location == DoorTeleporter.Location.Outdoor && _intention == Intention.LeaveShop)
        {
            InitiateDisappearIntention();
        }

        Location = location;
    }

    /// <summary>
    /// Marking the purchase first stops InitiateLeaveShop from dropping the paid book.
    /// </summary>
    internal void FinishedCheckout()
    {
        _waitTimer?.QueueFree();
        IsFrozen = false;
        _bubble.Visible = false;
        _hasBoughtBook = true;
        ShowEmote(_happyEmote);
        InitiateLeaveShop();
    }

    /// <summary>
    /// Drops any unpaid book, releases a player follow and walks to the indoor entrance. Arrival
    /// with LeaveShop calls InitiateDisappearIntention, which sends the NPC here again if it is
    /// still indoors.
    /// </summary>
    public void InitiateLeaveShop()
    {
        _waitTimer?.QueueFree();
        if (BookToBuy != null && !_hasBoughtBook)
        {
            DropBook(BookToBuy);
            BookToBuy = null;
        }

        Global.Player.StopNpcFollowing(this);
        _bubble.Stop();
        _bubble.Visible = false;
        IsFrozen = false;
        _navigationAgent.TargetPosition = _shop.IndoorEntranceLocation.GlobalPosition;
        _state = State.Walk;
        _intention = Intention.LeaveShop;
        _intentionHistory.Add(_intention.ToString());
    }

    /// <summary>
    /// Shows the talk prompt only when IsInteractable allows it; hiding is unconditional.
    /// </summary>
    public void ShowInteractability(Player player)
    {
        if (IsInteractable)
        {
            player.Keybindings.ShowTalkToPerson();
        }
    }

    public void HideInteractability(Player player)
    {
        player.Keybindings.HideTalkToPerson();
    }

    public void Freeze()
    {
        IsFrozen = true;
    }

    public void Unfreeze()
    {
        IsFrozen = false;
    }

    /// <summary>
    /// True only while the NPC is on its outdoor schedule.
    /// </summary>
    public bool CanWalkToShop()
    {
        return _intention == Intention.WalkToLocation;
    }

    /// <summary>
    /// Forwards whole seconds to the float overload so both kinds of call free the previous timer.
    /// </summary>
    protected override BTimer CreateTimer(int a)
    {
        return CreateTimer((float)a);
    }

    /// <summary>
    /// Frees any pending wait before creating a new one, so only the newest pause can resume its
    /// awaiting method.
    /// </summary>
    protected override BTimer CreateTimer(float a)
    {
        if (_waitTimer != null && IsInstanceValid(_waitTimer))
        {
            _waitTimer.QueueFree();
        }
        return base.CreateTimer(a);
    }

    /// <summary>
    /// Stores enums as ints and books by name. The navigation target is written once in the
    /// initializer and then overwritten: a finished path saves the current position, so a loaded
    /// NPC does not walk back to an old target.
    /// </summary>
    internal Dictionary GetSaveData()
    {
        var randomNpcData = new Dictionary
        {
            { "Filename", SceneFilePath },
            { "x", GlobalPosition.X },
            { "y", GlobalPosition.Y },
            { "targetPos-x", _navigationAgent.TargetPosition.X },
            { "targetPos-y", _navigationAgent.TargetPosition.Y },
            { "disappearPos-x", _disappearGlobalPosition.X },
            { "disappearPos-y", _disappearGlobalPosition.Y },
            { "intention", (int)_intention },
            { "state", (int)_state },
            { "wantedBook", BookWanted?.BookName },
            { "BookToBuy", BookToBuy?.BookName },
            { "_hasBoughtBook", _hasBoughtBook },
            { "accessory", _textureIds.Item1 },
            { "outfit", _textureIds.Item5 },
            { "hairStyle", _textureIds.Item4 },
            { "eyes", _textureIds.Item3 },
            { "body", _textureIds.Item2 },
            { "schedule", _schedule },
            { "_intentionHistory", _intentionHistory },
            { "_location", (int)Location },
            { "_hasSpokenToPlayer", _hasSpokenToPlayer },
            { "BonusMultiplier", BonusMultiplier },
            { "CharacterName", CharacterName }
        };

        if (_navigationAgent.IsNavigationFinished())
        {
            randomNpcData["targetPos-x"] = GlobalPosition.X;
            randomNpcData["targetPos-y"] = GlobalPosition.Y;
        }
        else
        {
            randomNpcData["targetPos-x"] = _navigationAgent.TargetPosition.X;
            randomNpcData["targetPos-y"] = _navigationAgent.TargetPosition.Y;
        }


        return randomNpcData;
    }

    /// <summary>
    /// Restores position, target, intention, state and flags first, then calls Instantiate with
    /// saved texture ids so no fresh spawn walk starts. It then drops outdoor NPCs that hold an
    /// indoor intention, restarts the saved intention and restores the history last.
    /// </summary>
    internal void InstantiateFromSave(Shop shop, Dictionary randomNpcData,
        CharacterCreator characterCreator)
    {
        // Numbers are read as doubles and narrowed to float for Vector2.
        float x = (float)randomNpcData["x"].AsDouble();
        float y = (float)randomNpcData["y"].AsDouble();
        GlobalPosition = new Vector2(x, y);

        float targetPosX = (float)randomNpcData["targetPos-x"].AsDouble();
        float targetPosY = (float)randomNpcData["targetPos-y"].AsDouble();
        _navigationAgent.TargetPosition = new Vector2(targetPosX, targetPosY);

        _intention = (Intention)randomNpcData["intention"].AsInt32();
        _state = (State)randomNpcData["state"].AsInt32();

        _hasSpokenToPlayer = randomNpcData["_hasSpokenToPlayer"].AsBool();

        var wantedBookName = randomNpcData["wantedBook"].AsString();
        BookResource wantedBook = null;

        if (!string.IsNullOrEmpty(wantedBookName))
        {
            wantedBook = Global.BookLoader.GetBook(wantedBookName);
        }

        BookResource bookToBuy = null;

        // BookToBuy and _hasBoughtBook may be absent from a save and default to null and false;
        // the other keys are read directly.
        if (randomNpcData.ContainsKey("BookToBuy"))
        {
            var bookToBuyName = randomNpcData["BookToBuy"].AsString();
            if (!string.IsNullOrEmpty(bookToBuyName))
            {
                bookToBuy = Global.BookLoader.GetBook(bookToBuyName);
            }
        }

        if (randomNpcData.ContainsKey("_hasBoughtBook"))
        {
            _hasBoughtBook = randomNpcData["_hasBoughtBook"].AsBool();
        }

        BonusMultiplier = randomNpcData["BonusMultiplier"].AsDouble();

        float disappearPosX = (float)randomNpcData["disappearPos-x"].AsDouble();
        float disappearPosY = (float)randomNpcData["disappearPos-y"].AsDouble();
        var disappearPos = new Vector2(disappearPosX, disappearPosY);

        int accessory = randomNpcData["accessory"].AsInt32();
        int outfit = randomNpcData["outfit"].AsInt32();
        int hairStyle = randomNpcData["hairStyle"].AsInt32();
        int eyes = randomNpcData["eyes"].AsInt32();
        int body = randomNpcData["body"].AsInt32();
        var schedule = randomNpcData["schedule"].AsGodotArray<string>();
        var characterName = randomNpcData["CharacterName"].AsString();
        Location = (DoorTeleporter.Location)randomNpcData["_location"].AsInt32();

        var nodePositions = ArrayHelper.StringArrayToVector2Array(schedule);
        // The tuple is rebuilt in the accessory, body, eyes, hair, outfit order that Instantiate
        // reads as Item1 to Item5.
        Instantiate(
            shop,
            disappearPos,
            wantedBook,
            bookToBuy,
            characterCreator,
            nodePositions,
            characterName,
            (accessory, body, eyes, hairStyle, outfit));

        // An outdoor NPC with an indoor intention cannot continue, so it drops any unpaid book and
        // is freed.
        if (Location == DoorTeleporter.Location.Outdoor)
        {
            switch (_intention)
            {
                case Intention.WalkToLocation:
                case Intention.Disappear:
                case Intention.None:
                case Intention.LeaveShop:
                case Intention.WalkToShop:
                    break;
                default:
                    if (BookToBuy != null && !_hasBoughtBook)
                    {
                        DropBook(BookToBuy);
                        BookToBuy = null;
                    }

                    GD.Print("Clearing customer marked as outdoor but is doing indoor activity;");
                    QueueFree();
                    return;
            }
        }

        // Restarts each intention through its entry method. WalkToShelf rechooses a shelf because
        // the shelf is not saved. WaitForCheckout and WalkToSelfCheckout both restart checkout
        // polling. Intentions without a case keep the restored target and _state, so the next
        // arrival resumes them.
        switch (_intention)
        {
            case Intention.None:
                InitialSpawnToWalkWait();
                break;
            case Intention.WalkToShop:
                InitiateWalkToShopIntention();
                break;
            case Intention.Disappear:
                InitiateDisappearIntention();
                break;
            case Intention.WalkToShelf:
                InitiateSearchForShelf();
                break;
            case Intention.WaitForCheckout:
                InitiateCheckout();
                break;
            case Intention.WalkToCheckout:
                WalkToCheckout();
                break;
            case Intention.Checkout:
                WaitAtCheckout();
                break;
            case Intention.LeaveShop:
                InitiateLeaveShop();
                break;
            case Intention.WalkToWaitForHelp:
                InitiateSearchForHelp();
                break;
            case Intention.WaitForHelp:
                WaitForHelp();
                break;
            case Intention.PlayerFollow:
                InitiatePlayerFollow();
                break;
            case Intention.WalkToLocation:
                InitiateWalkingToScheduledPosition();
                break;
            case Intention.WalkToSelfCheckout:
                InitiateCheckout();
                break;
        }

        // Assigned after the restart calls, replacing the entries they just appended with the
        // saved log.
        _intentionHistory = randomNpcData["_intentionHistory"].AsGodotArray<string>();
    }
}
