/*
 * Controls the player character in a Godot scene: movement, interaction with nearby or clicked
 * objects, carrying and dropping books, money, customer and Stefan following, and save data.
 * _Ready publishes the instance as Global.Player, wires the proximity-area signals and the
 * OrderPlaced event, then restores saved state. Each physics frame routes mouse clicks, highlights
 * the nearest interactable, handles gamepad interaction and finally moves the body. _Input handles
 * discrete actions: pointing a customer to a shelf, dropping books and hold-to-interact. Save
 * writes a "PlayerData" dictionary whose keys LoadSaveData reads back, and every balance change
 * emits AccountBalanceChanged on the event bus.
 */
using Godot;
using Godot.Collections;
using System;
using System.Collections.Generic;
using System.Linq;

public partial class Player : BCharacterBody2D, ISaveAble
{
    private bool IsInConversation;
    /// <summary>
    /// Multiplier for the unit direction vector from HandleInput, so a diagonal step of about
    /// (0.707, 0.707) becomes about (53, 53).
    /// </summary>
    private const int movementSpeed = 75;
    /// <summary>
    /// Starting balance for a new game; LoadSaveData overwrites it from the save.
    /// </summary>
    public int AccountBalance { get; private set; } = 1000;

    /// <summary>
    /// Proximity area used for highlighting, interaction, shelf pointing, book dropping and hold
    /// interactions.
    /// </summary>
    [Export] private Area2D _interactArea;
    [Export] private CollisionShape2D _interactCollisionShape;
    /// <summary>
    /// Moved to the mouse position every physics frame so its overlaps are the objects under the
    /// cursor.
    /// </summary>
    [Export] private Area2D _mouseInteractArea;

    [Export] private PackedScene _bookStackScene;
    [Export] public BookStack BookStack;

    [Export] private Sprite2D _accessorySprite;
    [Export] private Sprite2D _bodySprite;
    [Export] private Sprite2D _eyesSprite;
    [Export] private Sprite2D _hairStylesSprite;
    [Export] private Sprite2D _outfitsSprite;

    [Export] public CharacterCreator CharacterCreator;
    [Export] public Keybindings Keybindings;
    [Export] public GenreOverview GenreOverview;
    [Export] public InspirationMeter InspirationMeter;
    public bool IsPlayerFrozen { get; private set; }
    public bool IsWorking { get; private set; }
    public DoorTeleporter.Location CurrentLocation { get; private set; }
    public RandomNpc FollowingNpc { get; private set; }
    public Stefan FollowingStefan { get; set; }
    /// <summary>
    /// The hold interaction started on the last press, kept so the matching release can stop it.
    /// </summary>
    private IHoldInteractable _currentHoldInteractable;




    public override void _Ready()
    {
        // Joining "Persist" and setting Global.Player happen before LoadSaveData so other nodes
        // can find and save this player.
        AddToGroup("Persist");
        Global.Player = this;
        Global.EventBus.OrderPlaced += HandleOrderPlaced;
        base._Ready();

        _interactArea.BodyEntered += HandleInteractableBodyEntered;
        _interactArea.BodyExited += HandleInteractableBodyExited;

        _interactArea.AreaEntered += HandleInteractableAreaEntered;
        _interactArea.AreaExited += HandleInteractableAreaExited;

        // Runs last, after the area signals are connected.
        LoadSaveData();
    }

    public void SetCharacterSprites(Texture2D accessory, Texture2D body, Texture2D eyes, Texture2D hairStyle, Texture2D outfit, Texture2D portraitBody, Texture2D portraitHairStyle, Texture2D portraitEyes, Texture2D portraitAccessory)
    {
        _accessorySprite.Texture = accessory;
        _bodySprite.Texture = body;
        _eyesSprite.Texture = eyes;
        _hairStylesSprite.Texture = hairStyle;
        _outfitsSprite.Texture = outfit;

        // The four portrait textures are bundled separately from the five in-world sprite
        // textures.
        Portrait = new PortraitData(portraitBody, portraitHairStyle, portraitEyes, portraitAccessory);
    }

    private void HandleInteractableBodyEntered(Node2D body)
    {
        if (body is IInteractable interactable)
        {
            interactable.ShowInteractability(this);
        }
    }

    private void HandleInteractableBodyExited(Node2D body)
    {
        if (body is IInteractable interactable)
        {
            interactable.HideInteractability(this);
        }
    }

    private void HandleInteractableAreaExited(Area2D area)
    {
        if (area is IInteractable interactable)
        {
            interactable.HideInteractability(this);
        }
    }

    private void HandleInteractableAreaEntered(Area2D area)
    {
        if (area is IInteractable interactable)
        {
            interactable.ShowInteractability(this);
        }
    }

    public override void _Process(double delta)
    {
        // The customer chat hint is shown only while the shop is open, the player is outdoors and
        // the tutorial is past StepFive; otherwise it is hidden every frame.
        if (Global.Level.Shop.IsShopOpen && CurrentLocation == DoorTeleporter.Location.Outdoor && Global.Level.Stefan.NextTutorial > Stefan.Tutorial.StepFive)
        {
            Keybindings.ShowCustomerChat();
        }
        else
        {
            Keybindings.HideCustomerChat();
        }
    }

    public override void _PhysicsProcess(double delta)
    {
        _mouseInteractArea.GlobalPosition = GetGlobalMousePosition();

        if (Input.IsActionJustPressed("player_mouse_interact"))
        {
            Array<Area2D> overlappingAreas = _mouseInteractArea.GetOverlappingAreas();


            // Y grows downward, so areas lower on screen are tried first; only the first whose
            // parent can interact receives the click.
            foreach (Area2D area in overlappingAreas.OrderByDescending(x => x.GlobalPosition.Y))
            {
                if (area?.GetParent() is IInteractable interactable && interactable.CanInteract)
                {
                    interactable.HandleClick();
                    break;
                }
            }

        }

        Array<Area2D> interactableAreas2D = _interactArea.GetOverlappingAreas();
        // Among overlapping areas only Rubbish counts as a proximity interactable; bodies are all
        // kept.
        interactableAreas2D = new Array<Area2D>(interactableAreas2D.Where(x => x is Rubbish).ToList());


        Array<Node2D> interactableBodies2D = _interactArea.GetOverlappingBodies();

        Array<Node2D> allInteractables = new Array<Node2D>();
        allInteractables.AddRange(interactableAreas2D);
        allInteractables.AddRange(interactableBodies2D);

        if (UiStateManager.CurrentState == UiStateManager.State.None)
        {
            // With no UI open, only the closest candidate is told to show its interactability in
            // this pass.
            Node2D nearestInteractable = allInteractables.OrderBy(x => x.GlobalPosition.DistanceTo(GlobalPosition)).FirstOrDefault();

            if (nearestInteractable is IInteractable interactable2D)
            {
                interactable2D.ShowInteractability(this);
            }
        }
        else
        {
            // While any UI state is active, every candidate in range is hidden.
            foreach (Node2D interactable in allInteractables)
            {
                if (interactable is IInteractable interactable2D)
                {
                    interactable2D.HideInteractability(this);
                }
            }
        }

        if (Input.IsActionJustPressed("gamepad_interact") && UiStateManager.CurrentState == UiStateManager.State.None)
        {
            // Tries candidates from nearest outward and interacts with the first IInteractable;
            // the return skips movement for this frame.
            foreach (Node2D interactable in allInteractables.OrderBy(x => x.GlobalPosition.DistanceTo(GlobalPosition)))
            {
                if (interactable is IInteractable interactable2D)
                {
                    interactable2D.Interact(this);
                    return;
                }
            }
        }

        // While working, the TakeItem animation from StartWorking is left alone and the body does
        // not move.
        if (IsWorking)
        {
            return;
        }

        HandleInput();

        // HandleInput left a normalized vector, so this scales it to the final speed before
        // MoveAndSlide.
        Velocity *= movementSpeed;

        MoveAndSlide();
    }





    public override void _Input(InputEvent @event)
    {
        if (@event == null)
        {
            return;
        }

        // Sends the following customer to the first overlapping Shelf, then ends the follow, which
        // emits CustomerFollowStopped.
        if (@event.IsActionPressed("point_to_shelf") && FollowingNpc != null)
        {
            Array<Node2D> bodies = _interactArea.GetOverlappingBodies();

            foreach (Node2D node2D in bodies)
            {
                if (node2D is Shelf shelf)
                {
                    FollowingNpc.TargetShelf(shelf, true);
                    StopNpcFollowing(FollowingNpc);
                    break;
                }
            }

        }

        if (@event.IsActionReleased("gamepad_drop"))
        {
            // The book to drop is the last filled slot; with nothing carried the drop does
            // nothing.
            BookStackItem lastBookInStack = BookStack.GetLastBookSlotWithBook();

            if (lastBookInStack == null)
            {
                return;
            }

            Array<Area2D> interactableAreas = _interactArea.GetOverlappingAreas();

            foreach (Area2D area2D in interactableAreas)
            {
                // A nearby stack with free space takes the book first, so a new stack is created
                // only when none qualifies.
                if (area2D.GetParent() is BookStack bookStack && bookStack.HasSpace() && lastBookInStack != null)
                {
                    bookStack.Add(lastBookInStack.Book);
                    lastBookInStack.Book = null;
                    BookStack.UpdateSprites();
                    return;
                }
            }

            BookStack newBookStack = _bookStackScene.Instantiate<BookStack>();
            // The new stack is placed at the interaction shape, so it appears where the player is
            // reaching rather than at the player's origin.
            newBookStack.GlobalPosition = _interactCollisionShape.GlobalPosition;

            newBookStack.Instantiate(lastBookInStack.Book);
            GetParent<MainLevel>().AddBookStack(newBookStack);
            lastBookInStack.Book = null;
            BookStack.UpdateSprites();

            // The pick-up sound plays only when a new stack is created, not when adding to an
            // existing one.
            CharacterComposition.PlayPickUpSound();
        }

        if (@event.IsActionPressed("hold_interaction"))
        {
            List<Node2D> allInteractables = _interactArea.GetOverlappingBodies().ToList();
            allInteractables.AddRange(_interactArea.GetOverlappingAreas().ToList());

            // Candidates are ordered by descending Y, like mouse clicks, and the first that
            // CanStart is started and remembered.
            List<IHoldInteractable> holdInteractables = allInteractables.OrderByDescending(x => x.GlobalPosition.Y).OfType<IHoldInteractable>().ToList();

            if (holdInteractables.Any())
            {
                foreach (IHoldInteractable holdInteractable in holdInteractables.Where(holdInteractable => holdInteractable.CanStart()))
                {
                    holdInteractable.Start();
                    _currentHoldInteractable = holdInteractable;
                    break;
                }

            }
        }
        else if (@event.IsActionReleased("hold_interaction"))
        {
            // Release stops only the interactable started by this player, then clears it so a
            // second release does nothing.
            if (_currentHoldInteractable != null)
            {
                _currentHoldInteractable.Stop();
                _currentHoldInteractable = null;
            }
        }

    }

    private void HandleInput()
    {
        Vector2 movement = new Vector2(0, 0);

        // When movement is blocked by UI or freezing, the vector stays zero, which leads
        // HandleAnimation to an idle state.
        if (UiStateManager.CanPlayerMove() && !IsPlayerFrozen)
        {

            if (Input.IsActionPressed("player_step_right"))
            {
                // Right wins over left and down over up when both keys are held, so opposing keys
                // never cancel to zero.
                movement.X = 1;
            }
            else if (Input.IsActionPressed("player_step_left"))
            {
                movement.X = -1;
            }
            else
            {
                movement.X = 0;
            }


            if (Input.IsActionPressed("player_step_down"))
            {
                movement.Y = 1;
            }
            else if (Input.IsActionPressed("player_step_up"))
            {
                movement.Y = -1;
            }
            else
            {
                movement.Y = 0;
            }
        }

        Velocity = movement.Normalized();
        HandleAnimation();
    }
    private void HandleAnimation()
    {
        if (Velocity == Vector2.Zero)
        {
            // Idle blend positions are not updated here, so the idle pose keeps facing the last
            // movement direction.
            if (BookStack.Books.Any(x => x.Book != null))
            {
                _stateMachinePlayback!.Travel("Idle_Carry");
            }
            else
            {
                _stateMachinePlayback!.Travel("Idle");
            }

            return;
        }

        // Idle, carry-idle and TakeItem blend positions follow movement so a later stop or work
        // action faces the same way.
        _animationTree.Set("parameters/Idle_Carry/blend_position", Velocity);
        _animationTree.Set("parameters/Idle/blend_position", Velocity);
        _animationTree.Set("parameters/TakeItem/blend_position", Velocity);

        BookStack.ChangeSpriteDirection(Velocity);

        if (BookStack.Books.Any(x => x.Book != null))
        {
            _animationTree.Set("parameters/Run_Carry/blend_position", Velocity);
            _stateMachinePlayback!.Travel("Run_Carry");
        }
        else
        {
            _animationTree.Set("parameters/Run/blend_position", Velocity);
            _stateMachinePlayback!.Travel("Run");
        }
    }

    internal int AvailableStackSpace()
    {
        // Four book slots are assumed; with one book carried this returns 3.
        return 4 - BookStack.Books.Count(x => x.Book != null);
    }

    public void AddMoney(int amount)
    {
        AccountBalance += amount;

        // Adding passes true as the first flag, where ReduceMoney passes false.
        Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, true, false);
    }

    public bool HasEnoughMoneyToBuy(int amount)
    {
        return AccountBalance >= amount;
    }

    internal void ReduceMoney(int amount)
    {
        AccountBalance -= amount;

        Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
    }

    private void HandleOrderPlaced(Array<BookResource> books)
    {
        // The total price of all ordered books is deducted at once, for example 20 and 35 deduct
        // 55.
        int sum = books.Sum(x => x.Price);
        ReduceMoney(sum);
    }

    internal void StartWorking()
    {
        IsWorking = true;
        _stateMachinePlayback!.Travel("TakeItem");
    }

    internal void StopWorking()
    {
        IsWorking = false;

        HandleAnimation();
    }

    internal void Teleported(DoorTeleporter.Location location, Vector2 receiveLocationGlobalPos)
    {
        // A following Stefan is moved to the same arrival point and restarts following, so it
        // changes location with the player.
        GlobalPosition = receiveLocationGlobalPos;
        CurrentLocation = location;

        if (FollowingStefan != null)
        {
            FollowingStefan.GlobalPosition = receiveLocationGlobalPos;
            FollowingStefan.InitiatePlayerFollow();
        }
    }

    internal void BeginNpcFollowing(RandomNpc randomNpc)
    {
        FollowingNpc = randomNpc;
        Global.EventBus.EmitSignal(EventBus.SignalName.CustomerFollowStarted);
    }

    internal void StopNpcFollowing(RandomNpc randomNpc)
    {
        // Only the customer currently followed can end the follow, so a call for another customer
        // is ignored.
        if (FollowingNpc == randomNpc)
        {
            FollowingNpc = null;
            Global.EventBus.EmitSignal(EventBus.SignalName.CustomerFollowStopped);

        }

    }

    internal void BeginNpcFollowing(Stefan stefan)
    {
        FollowingStefan = stefan;
    }

    /// <summary>
    /// Clears Stefan following regardless of which instance is passed.
    /// </summary>
    public void StopNpcFollowing(Stefan randomNpc)
    {
        FollowingStefan = null;
    }

    public async void LoadSaveData()
    {
        // Returns early for a new game or a save without PlayerData, leaving the defaults in
        // place.
        if (!Global.IsExistingSave)
        {
            return;
        }

        Dictionary globalSaveData = Global.GlobalSaveData;

        if (!globalSaveData.Keys.Contains("PlayerData"))
        {
            return;
        }

        Dictionary playerData = globalSaveData["PlayerData"].AsGodotDictionary();

        // Position is read from the separate "x" and "y" floats written by Save.
        GlobalPosition = new Vector2((float)playerData["x"], (float)playerData["y"]);

        if (playerData.ContainsKey("CharacterName"))
        {
            CharacterName = playerData["CharacterName"].AsString();
        }
        else
        {
            // Older saves without a name fall back to the platform account name.
            CharacterName = Global.PlayerSteamName;
        }

        Array<string> myArray = playerData["books"].AsGodotArray<string>();
        BookStack.Load(myArray);

        AccountBalance = playerData["AccountBalance"].AsInt32();

        Dictionary inspirationData = playerData["Inspiration"].AsGodotDictionary();
        InspirationMeter.Load(inspirationData);


        // The location is stored by enum name, so renaming a Location member breaks existing
        // saves.
        CurrentLocation = Enum.Parse<DoorTeleporter.Location>(playerData["CurrentLocation"].AsString());

        // Wait for objects to load.
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, true, true);
    }

    public void Save(Dictionary globalSaveData)
    {
        // Empty slots save as null names, so slot positions are preserved for BookStack.Load.
        Array<string> myArray = new Array<string>(BookStack.Books.Select(x => x.Book?.BookName));

        globalSaveData.Add("PlayerData", new Dictionary()
        {
            {"AccountBalance", AccountBalance},
            { "Inspiration", InspirationMeter.Save() },
            { "Filename", SceneFilePath },
            { "x", GlobalPosition.X },
            { "y", GlobalPosition.Y },
            { "CurrentLocation", CurrentLocation.ToString() },
            { "books", myArray },
            { "CharacterName", CharacterName }
        });
    }

    public bool IsInPlayerInteractArea(Furniture furniture)
    {
        // Furniture is checked as a physics body, while the Rubbish overload checks an area.
        return _interactArea.OverlapsBody(furniture);
    }

    public bool IsInPlayerInteractArea(Rubbish rubbish)
    {
        return _interactArea.OverlapsArea(rubbish);
    }

    public void StopFreeze()
    {
        IsPlayerFrozen = false;
    }

    public void Freeze()
    {
        IsPlayerFrozen = true;
    }

    public void StopCharacterCreation()
    {
        // Ending character creation only unfreezes the player.
        StopFreeze();
    }

    public void ReceiveBook(BookResource bookSlotBook)
    {
        CharacterComposition.PlayPickUpSound();
        BookStack.Add(bookSlotBook);
    }

    public void GiveInspiration()
    {
        // Each call adds a fixed 25 inspiration.
        InspirationMeter.GainInspiration(25);
    }
}
