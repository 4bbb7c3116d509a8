/*
 * Lets the player build, move and demolish furniture in a level using mouse or gamepad. Menu
 * events start one of three modes: Build creates a new piece from an item resource, Move picks an
 * existing piece, and Delete removes the piece under a cursor area. Each physics frame,
 * `_PhysicsProcess` moves the cursor area or the held piece, recomputes `_canBuild` from overlaps
 * and tints the blueprint. `_Input` then reads `_canBuild` to decide whether accept calls
 * `PlaceFurniture`. `CloseContext` undoes an unfinished move, frees an unplaced build preview and
 * resets all shared state back to `Mode.None`.
 */
using System.Linq;
using Godot;

public partial class FurniturePlacer : BNode, IUiContext
{
    [Export] private TileMapLayer _tileMap;
    [Export] private FurniturePlacerMenu _menu;
    /// <summary>
    /// Cursor area used in Delete and Move modes; whatever furniture it overlaps is highlighted and
    /// becomes the target.
    /// </summary>
    [Export] private Area2D _demolitionArea;
    [Export] private Control _demolitionControlsContainer;
    [Export] private Control _furniturePlacingControlsContainer;
    /// <summary>
    /// Shown only while a gamepad is the active input, since the fast-move action only affects
    /// gamepad movement.
    /// </summary>
    [Export] private Control _furniturePlacingFastMoveControlsContainer;
    [Export] private MainLevel _mainLevel;
    private ItemResource _itemResource = null;
    private Furniture _furniture = null;
    /// <summary>
    /// Recomputed every physics frame while a piece is held, and read by the accept handler in
    /// `_Input`.
    /// </summary>
    private bool _canBuild = false;
    /// <summary>
    /// Remembered so the highlight is only swapped when the target changes, and so it can be
    /// cleared on close.
    /// </summary>
    private Furniture _lastHighlightedForDemolition = null;
    private Mode _mode = Mode.None;
    /// <summary>
    /// True only while a piece is held for placement; in Move mode it stays false until a piece has
    /// been picked.
    /// </summary>
    public bool IsActive
        => _furniture != null && _itemResource != null;

    public override void _Ready()
    {
        _menu.ItemSelected += HandleItemSelected;
        _menu.DemolitionStarted += HandleDemolitionStarted;
        _menu.MoveStarted += HandleMoveStarted;
        _demolitionControlsContainer.Visible = false;
        _demolitionArea.Visible = false;
        _furniturePlacingControlsContainer.Visible = false;
        UiStateManager.InputChanged += HandleInputChanged;
    }

    private void HandleInputChanged(UiStateManager.InputDevice newinputdevice)
    {
        _furniturePlacingFastMoveControlsContainer.Visible = newinputdevice == UiStateManager.InputDevice.Gamepad;
    }

    public override void _Input(InputEvent @event)
    {
        // Closes only when this context owns the UI state; a move in progress is first put back
        // where it was picked up.
        if (@event.IsActionPressed("open_build_menu") && IsActive && (UiStateManager.CurrentState == UiStateManager.State.FurniturePlacer || UiStateManager.CurrentState == UiStateManager.State.FurnitureDemolition))
        {
            if (_mode == Mode.Move)
                ResetMovingFurniture();
            CloseContext();
        }

        // Unlike the build-menu key, cancel does not require a held piece, so it also leaves an
        // empty Move or Delete mode.
        if (@event.IsActionPressed("furniture_placer_cancel") && (UiStateManager.CurrentState == UiStateManager.State.FurniturePlacer || UiStateManager.CurrentState == UiStateManager.State.FurnitureDemolition))
        {
            if (_mode == Mode.Move)
                ResetMovingFurniture();
            CloseContext();
        }

        if (@event.IsActionPressed("furniture_placer_accept") && IsActive && UiStateManager.CurrentState == UiStateManager.State.FurniturePlacer && _canBuild)
        {
            PlaceFurniture();
        }

        if (_mode == Mode.Move && _furniture == null)
        {
            // Picking for a move: the first overlapping area whose parent is furniture wins.
            // Ordering descending on the `SmallDeco` test puts small deco first, so a deco sitting
            // on a table is chosen over the table.
            if (@event.IsActionPressed("furniture_placer_accept") || (@event is InputEventMouseButton mouseEvent && @event.IsPressed() && mouseEvent.ButtonIndex == MouseButton.Left && _mode == Mode.Move))
            {
                foreach (var item in _demolitionArea.GetOverlappingAreas().OrderByDescending(x => x.GetParent() is SmallDeco))
                {
                    if (item.GetParent() is Furniture furniture)
                    {
                        HandleItemSelected(furniture);
                        break;
                    }
                }
            }
        }

        // `&&` binds tighter than `||`, so this reads as "accept in Delete mode, or left click in
        // Delete mode".
        if (@event.IsActionPressed("furniture_placer_accept") && _mode == Mode.Delete || (@event is InputEventMouseButton deleteEvent && @event.IsPressed() && deleteEvent.ButtonIndex == MouseButton.Left && _mode == Mode.Delete))
        {
            foreach (var item in _demolitionArea.GetOverlappingAreas().OrderByDescending(x => x.GetParent() is SmallDeco))
            {
                if (item.GetParent() is Furniture furniture)
                {
                    // The signal is emitted before `Demolish` so listeners still receive the piece
                    // before it is torn down.
                    Global.EventBus.EmitSignal(EventBus.SignalName.FurnitureDemolished, furniture);
                    furniture.Demolish();
                    SoundPlayer.FurnitureDestroyed();
                    // Re-entering Delete mode keeps the cursor active, so several pieces can be
                    // demolished in a row; the cursor snaps back to the player.
                    HandleDemolitionStarted();
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Puts a picked-up piece back at `_lastGlobalPosition` and drops the reference. With nothing
    /// picked up, it leaves the context entirely.
    /// </summary>
    private void ResetMovingFurniture()
    {
        if (_furniture != null)
        {
            _furniture.GlobalPosition = _lastGlobalPosition;
            _furniture.DeactivateBlueprint();
            _furniture.RemoveDemolitionHighlight();
            _furniture = null;
        }
        else
            CloseContext();
    }

    /// <summary>
    /// The mode is set at once, but opening the menu and showing the cursor wait one physics frame.
    /// </summary>
    private async void HandleDemolitionStarted()
    {
        _mode = Mode.Delete;
        await ToSignal(GetTree(), "physics_frame");
        UiStateManager.OpenMenu(this, UiStateManager.State.FurnitureDemolition);
        _demolitionControlsContainer.Visible = true;
        _demolitionArea.Visible = true;
        _demolitionArea.GlobalPosition = Global.Player.GlobalPosition;
    }

    private async void HandleMoveStarted()
    {
        _mode = Mode.Move;
        await ToSignal(GetTree(), "physics_frame");
        // Move mode reuses the demolition UI state and controls, because both modes drive the same
        // cursor area.
        UiStateManager.OpenMenu(this, UiStateManager.State.FurnitureDemolition);
        _demolitionControlsContainer.Visible = true;
        _demolitionArea.Visible = true;
        _demolitionArea.GlobalPosition = Global.Player.GlobalPosition;
    }

    /// <summary>
    /// Builds a fresh preview piece and adds it to the parent `MainLevel`. After one physics frame
    /// it switches to Build mode and continues in the `Furniture` overload.
    /// </summary>
    private async void HandleItemSelected(ItemResource itemResource)
    {
        var furniture = itemResource.CreateFurniture();
        if (furniture is SmallDeco)
            Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "Small deco can only be placed on top of other furniture");
        GetParent<MainLevel>().AddFurniture(furniture);
        await ToSignal(GetTree(), "physics_frame");
        _mode = Mode.Build;
        HandleItemSelected(furniture);
    }

    /// <summary>
    /// Common entry for Build and Move: makes the piece the held one, turns it into a blueprint and
    /// opens the placer UI state.
    /// </summary>
    private void HandleItemSelected(Furniture furniture)
    {
        _furniture = furniture;
        if (_mode == Mode.Move)
        {
            _furniture.RemoveDemolitionHighlight();
            // Saved so a cancelled move can restore the piece to this spot.
            _lastGlobalPosition = _furniture.GlobalPosition;
            _demolitionArea.Visible = false;
        }
        if (_mode == Mode.Build)
            _furniture.GlobalPosition = Global.Player.GlobalPosition.Round();
        _itemResource = _furniture.ItemResource;
        UiStateManager.OpenMenu(this, UiStateManager.State.FurniturePlacer);
        _furniturePlacingControlsContainer.Visible = true;
        _furniture.ActivateBlueprint();
        Global.Level.Shop.ShowFurnitureGridLines();
    }

    public override void _PhysicsProcess(double delta)
    {
        if (_mode == Mode.Delete || _mode == Mode.Move)
        {
            if (UiStateManager.ActiveInputDevice == UiStateManager.InputDevice.KeyboardMouse)
            {
                // The mouse cursor position is snapped to whole pixels.
                var mousePosition = GetGlobalMousePosition();
                _demolitionArea.GlobalPosition = GetSnappedGlobalPlacementPosition(mousePosition);
            }
            else if (UiStateManager.ActiveInputDevice == UiStateManager.InputDevice.Gamepad)
            {
                var vector = new Vector2(Input.GetActionStrength("furniture_placer_right") - Input.GetActionStrength("furniture_placer_left"), Input.GetActionStrength("furniture_placer_down") - Input.GetActionStrength("furniture_placer_up"));
                // `LimitLength` caps the stick vector at length 1, so the cursor moves at most one
                // pixel per axis per physics frame. For example, full right takes X from 100.0 to
                // 101.0, while a full diagonal of (0.707, 0.707) also rounds to one pixel on each
                // axis.
                vector = vector.LimitLength();
                _demolitionArea.GlobalPosition += vector;
                var currentPosition = _demolitionArea.GlobalPosition;
                _demolitionArea.GlobalPosition = GetSnappedGlobalPlacementPosition(currentPosition);
            }

            var overlappingAreas = _demolitionArea.GetOverlappingAreas();
            Furniture furnitureToHighlight = null;
            // Same small-deco-first ordering as picking, so the highlighted piece is the one
            // accept would act on.
            foreach (var overlappingArea in overlappingAreas.OrderByDescending(x => x.GetParent() is SmallDeco))
            {
                if (overlappingArea.GetParent() is Furniture furniture)
                {
                    furnitureToHighlight = furniture;
                    break;
                }
            }

            if (furnitureToHighlight != _lastHighlightedForDemolition)
            {
                // The previous target may already have been freed by `Demolish`, hence the
                // validity check before clearing its highlight.
                if (IsInstanceValid(_lastHighlightedForDemolition))
                {
                    _lastHighlightedForDemolition?.RemoveDemolitionHighlight();
                }
                _lastHighlightedForDemolition = furnitureToHighlight;
                // While a piece is held in Move mode, the piece under the cursor is not
                // highlighted at all.
                if (_mode == Mode.Move && _furniture == null)
                    _lastHighlightedForDemolition?.HighlightMoving();
                else if (_mode == Mode.Delete)
                    _lastHighlightedForDemolition?.HighlightDemolition();
            }
        }

        // The rest only runs while a piece is held for placement.
        if (!IsActive)
        {
            return;
        }
        if (UiStateManager.ActiveInputDevice == UiStateManager.InputDevice.KeyboardMouse)
        {
            _furniturePlacingFastMoveControlsContainer.Visible = false;
            var mousePosition = GetGlobalMousePosition();
            _furniture.GlobalPosition = GetSnappedGlobalPlacementPosition(mousePosition);
        }
        else if (UiStateManager.ActiveInputDevice == UiStateManager.InputDevice.Gamepad)
        {
            _furniturePlacingFastMoveControlsContainer.Visible = true;
            // Gamepad movement accumulates sub-pixel steps in `accelaration`. At half speed with
            // stick 0.8, each frame adds 0.4, giving 0.4, 0.8, then 1.2, which rounds to 1 pixel
            // every third frame. Fast move with a full stick adds 2 and moves 2 pixels every
            // frame.
            var factor = Input.IsActionPressed("furniture_placer_fast_move") ? 2f : 0.5f;
            var vector = new Vector2(Input.GetActionStrength("furniture_placer_right") - Input.GetActionStrength("furniture_placer_left"), Input.GetActionStrength("furniture_placer_down") - Input.GetActionStrength("furniture_placer_up"));
            vector = vector *= factor;

            // The accumulator is cleared only when both axes are exactly zero, so releasing the
            // stick discards leftover sub-pixel progress.
            if (vector == Vector2.Zero)
                accelaration = Vector2.Zero;
            accelaration += vector;
            // Each axis fires separately once it passes ±1, then resets only that axis.
            if (accelaration.X > 1f || accelaration.X < -1)
            {
                _furniture.GlobalPosition += new Vector2(accelaration.Round().X, 0f);
                accelaration.X = 0f;
            }
            if (accelaration.Y > 1f || accelaration.Y < -1)
            {
                _furniture.GlobalPosition += new Vector2(0f, accelaration.Round().Y);
                accelaration.Y = 0f;
            }
        }

        var area = _furniture.BuildArea;
        _canBuild = true;

        // Nothing can be placed unless the player is indoors, whatever the piece type.
        if (Global.Player.CurrentLocation != DoorTeleporter.Location.Indoor)
        {
            _canBuild = false;
        }

        if (_canBuild)
        {
            // logic for checking if placement is possible
            if (_furniture is SmallDeco smallDeco)
            {
                // Small deco is valid only over furniture that has a `SmallDecoArea`. Its `ZIndex`
                // is raised to draw above that host. A non-host area met first resets it to 0, and
                // with no overlaps at all the `ZIndex` is left unchanged.
                _canBuild = false;
                foreach (var item in area.GetOverlappingAreas())
                {
                    if (item.GetParent() is Furniture furniture && furniture.SmallDecoArea != null)
                    {
                        _canBuild = true;
                        _furniture.ZIndex = 1;
                        break;
                    }
                    _furniture.ZIndex = 0;
                }
            }
            else if (_furniture is WallDeco wallDeco)
            {
                // Wall deco is valid only if every vertex of its build polygon lies inside some
                // overlapping "Wall" area's polygon, both taken in global coordinates.
                _canBuild = false;
                var overlappingAreas = area.GetOverlappingAreas();

                bool isProperlyPlaced = true;
                Vector2[] allPoints = area.GetNode<CollisionPolygon2D>("CollisionPolygon2D").Polygon;
                foreach (var point in allPoints)
                {
                    var realpoint = _furniture.ToGlobal(point);
                    bool isInPolygon = false;
                    foreach (var area2D in overlappingAreas.Where(x => x.GetGroups().Contains("Wall")))
                    {
                        var areapolygon = area2D.GetNode<CollisionPolygon2D>("CollisionPolygon2D");
                        // Wall polygons are converted to global coordinates through the area's
                        // parent, and the deco's vertices through the piece itself.
                        var parent = (Node2D)area2D.GetParent();
                        var transformedPolygon = new System.Collections.Generic.List<Vector2> { };
                        foreach (var vector in areapolygon.Polygon)
                        {
                            var transformedvector = parent.ToGlobal(vector);
                            transformedPolygon.Add(transformedvector);
                        }

                        if (Geometry2D.IsPointInPolygon(realpoint, transformedPolygon.ToArray()))
                        {
                            isInPolygon = true;
                            break;
                        }
                        else
                            isInPolygon = false;
                    }
                    if (!isInPolygon)
                    {
                        isProperlyPlaced = false;
                        break;
                    }
                }
                _canBuild = isProperlyPlaced;

            }
            else
            {
                // Whether outdoor or indoor rules apply depends on where the player stands, not on
                // where the piece is.
                if (_mainLevel.OutdoorArea.OverlapsBody(Global.Player))
                {
                    if (!_furniture.CanPlaceOutdoor)
                    {
                        _canBuild = false;
                    }
                }
                else
                {
                    if (!_furniture.CanPlaceIndoor)
                    {
                        _canBuild = false;
                    }
                }

                var overlappingBodies = area.GetOverlappingBodies();
                // Rugs are blocked only by tilemap bodies; characters and other furniture may
                // overlap them.
                if (_furniture is Rug)
                {
                    foreach (var body in overlappingBodies)
                    {
                        if (body is TileMapLayer)
                        {
                            _canBuild = false;
                            break;
                        }
                    }
                }
                else
                {
                    foreach (var body in overlappingBodies)
                    {
                        // The piece's own body is skipped; any tilemap or character body blocks
                        // placement.
                        if (body != _furniture)
                        {
                            if (body is TileMapLayer)
                            {
                                _canBuild = false;
                                break;
                            }
                            if (body is CharacterBody2D)
                            {
                                _canBuild = false;
                                break;
                            }
                        }
                    }

                    var overlappingAreas = area.GetOverlappingAreas();
                    foreach (var areaCollider in overlappingAreas)
                    {
                        // Stops scanning as soon as an earlier check has already failed.
                        if (!_canBuild)
                            break;
                        var parentOfCollider = areaCollider.GetParent();
                        if (areaCollider.GetGroups().Contains("Wall") && parentOfCollider is WallSegment)
                        {
                            //wall furniture already handled
                        }
                        else
                        {
                            // Overlapping furniture areas block placement only if their global
                            // polygons truly intersect, so areas that merely touch still allow it.
                            // `break` here leaves the whole area loop, because the braces above
                            // are a plain block.
                            if (parentOfCollider is Furniture furniture)
                            {
                                if (!areaCollider.HasNode("CollisionPolygon2D"))
                                    continue;
                                var othercollider = areaCollider.GetNode<CollisionPolygon2D>("CollisionPolygon2D");
                                if (othercollider == null)
                                    continue;
                                var collider = area.GetNode<CollisionPolygon2D>("CollisionPolygon2D");
                                var transformedPolygon = new System.Collections.Generic.List<Vector2> { };
                                var otherTransformedPolygon = new System.Collections.Generic.List<Vector2> { };
                                foreach (var vector in collider.Polygon)
                                {
                                    var transformedvector = _furniture.ToGlobal(vector);
                                    transformedPolygon.Add(transformedvector);
                                }
                                {
                                    foreach (var vector in othercollider.Polygon)
                                    {
                                        var transformedvector = furniture.ToGlobal(vector);
                                        otherTransformedPolygon.Add(transformedvector);
                                    }
                                    var clipedVertices = Geometry2D.IntersectPolygons(transformedPolygon.ToArray(), otherTransformedPolygon.ToArray());
                                    _canBuild = !clipedVertices.Any();

                                    if (_canBuild)
                                    {
                                        continue;
                                    }
                                    break;
                                }
                            }
                            // A character's area blocks placement just as its body does.
                            if (parentOfCollider is CharacterBody2D)
                            {
                                _canBuild = false;
                            }
                        }
                    }
                }
            }
        }

        // Runs every frame while active, so the blueprint colour always reflects the latest
        // `_canBuild`.
        _furniture.UpdateBlueprintColour(_canBuild);
    }

    private async void PlaceFurniture()
    {
        // Only new pieces cost money; moves are free.
        if (_mode == Mode.Build)
            Global.Player.ReduceMoney(_furniture.ItemResource.Cost);
        if (_furniture is SmallDeco smallDeco2)
        {
            //remove zindex
            _furniture.ZIndex = 0;
            // Small deco is reparented onto the first host furniture with a `SmallDecoArea`. The
            // global position is saved and restored around the reparent so the deco stays where it
            // was dropped.
            var overlappingAreas = _furniture.BuildArea.GetOverlappingAreas();
            foreach (var item in overlappingAreas)
            {
                if (item.GetParent() is Furniture furniture && furniture.SmallDecoArea != null)
                {
                    var position = _furniture.GlobalPosition;
                    _furniture.GetParent().RemoveChild(_furniture);
                    furniture.AddDeco(_furniture);
                    _furniture.GlobalPosition = position;
                    break;
                }
            }
        }
        // The blueprint is switched off one frame later.
        await ToSignal(GetTree(), "process_frame");
        _furniture.DeactivateBlueprint();

        if (_mode == Mode.Build)
            Global.EventBus.EmitSignal(EventBus.SignalName.FurniturePlaced, _furniture, false);
        else if (_mode == Mode.Move)
            Global.EventBus.EmitSignal(EventBus.SignalName.FurnitureMoved, _furniture);
        // The resource and piece are kept locally before the fields are cleared. Clearing them
        // makes `IsActive` false, so `_PhysicsProcess` stops moving the placed piece during the
        // delay below.
        var resource = _furniture.ItemResource;
        var placedFurniture = _furniture;
        SoundPlayer.FurniturePlaced();
        _furniture = null;
        _itemResource = null;
        await ToSignal(GetTree().CreateTimer(0.3), Timer.SignalName.Timeout);

        if (_mode == Mode.Build)
        {
            // After a build, another of the same item is started automatically only when the
            // tutorial is at step three or later, the player can afford it and the piece is
            // neither a cash register nor a workstation. Otherwise the context closes.
            if (Global.Level.Stefan.NextTutorial >= Stefan.Tutorial.StepThree && Global.Player.HasEnoughMoneyToBuy(resource.Cost) && !(placedFurniture is CashRegister) && !(placedFurniture is Workstation))
            {
                await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
                HandleItemSelected(resource);
            }
            else
                CloseContext();
        }
        else if (_mode == Mode.Move)
        {
            // After a move, picking mode restarts so another piece can be moved.
            HandleMoveStarted();
        }
    }

    /// <summary>
    /// Sub-pixel gamepad movement carried between physics frames; only used while a piece is held.
    /// </summary>
    private Vector2 accelaration = Vector2.Zero;

    private Vector2 GetSnappedGlobalPlacementPosition(Vector2 currentPosition)
    {
        return GetSnappedGlobalPlacementPosition(currentPosition, 1);
    }

    /// <summary>
    /// Rounds each axis to the nearest multiple of `gridSize`; `gridSize` must not be zero. With
    /// 16, X 37 gives 37/16 = 2.3125, which rounds to 2 and yields 32. With 1, positions become
    /// whole pixels.
    /// </summary>
    private Vector2 GetSnappedGlobalPlacementPosition(Vector2 currentPosition, int gridSize)
    {
        return new Vector2(Mathf.Round(currentPosition.X / gridSize) * gridSize, Mathf.Round(currentPosition.Y / gridSize) * gridSize);
    }

    public async void CloseContext(bool hideGridlines = true)
    {
        // An unfinished move is undone first. `ResetMovingFurniture` clears `_furniture`, so the
        // `QueueFree` below frees only an unplaced build preview and never the existing piece
        // being moved.
        if (_mode == Mode.Move && _furniture != null)
        {
            ResetMovingFurniture();
            _lastGlobalPosition = Vector2.Zero;
        }
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);

        if (hideGridlines)
            Global.Level.Shop.HideFurnitureGridLines();

        if (_furniture != null)
        {
            _furniture.QueueFree();
        }

        // The last target may have been demolished and freed, hence the validity check.
        if (IsInstanceValid(_lastHighlightedForDemolition))
        {
            _lastHighlightedForDemolition?.RemoveDemolitionHighlight();
        }

        _demolitionArea.Visible = false;
        _demolitionControlsContainer.Visible = false;
        _furniturePlacingControlsContainer.Visible = false;
        // Hands UI state back only after all of this context's controls are hidden.
        UiStateManager.ClosedMenu();
        _furniture = null;
        _itemResource = null;
        _mode = Mode.None;
        _lastGlobalPosition = Vector2.Zero;
    }

    /// <summary>
    /// C# overload resolution picks this parameterless method for `CloseContext()` calls, so the
    /// optional-parameter version runs only through this forwarder or with an explicit argument.
    /// </summary>
    public void CloseContext()
    {
        CloseContext(true);
    }

    /// <summary>
    /// Position of the piece before it was picked up in Move mode, restored on cancel and zeroed on
    /// close.
    /// </summary>
    private Vector2 _lastGlobalPosition = Vector2.Zero;

    /// <summary>
    /// `None` means idle. `Build` holds a newly created piece, `Move` picks and then holds an
    /// existing one, and `Delete` drives the demolition cursor.
    /// </summary>
    public enum Mode
    {
        None,
        Build,
        Move,
        Delete
    }
}
