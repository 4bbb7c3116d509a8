/*
 * Wall furniture piece that finds adjacent wall segments every physics frame through four
 * directional check areas, shows a connector sprite toward each one, and turns translucent while
 * the player stands behind it. _PhysicsProcess writes the joined flags and neighbour references,
 * and both _Process and GetJoinedWalls only read them. The decoration area stays off until
 * DeactivateBlueprint turns it on.
 */
using Godot;

public partial class WallSegment : Furniture
{
    [Export] private Area2D _rightCheckArea, _leftCheckArea, _upCheckArea, _downCheckArea;

    [Export] private Sprite2D _rightConnector, _leftConnector, _upConnector, _downConnector;

    [Export] private Area2D _wallDecoArea;
    public override void _Ready()
    {
        // Keep the decoration area inert while the segment is still a blueprint.
        _wallDecoArea.Monitorable = false;
        _wallDecoArea.Monitoring = false;
        
        base._Ready();
        
        ClickArea.BodyEntered += HandleBodyEnteredIntoClickArea;
        ClickArea.BodyExited += HandleBodyExitedClickArea;
    }

    private void HandleBodyExitedClickArea(Node2D body)
    {
        if (body is Player)
        {
            Modulate = new Color("ffffff");
        }
    }

    private void HandleBodyEnteredIntoClickArea(Node2D body)
    {
        if (body is not Player player)
        {
            return;
        }
        // Godot's 2D Y axis points down, so a smaller Y means the player is above the wall's
        // origin and drawn behind it.
        var coveringPlayer = player.GlobalPosition.Y < GlobalPosition.Y;
        Modulate = coveringPlayer ? new Color("ffffff59") : new Color("ffffff");
    }

    /// <summary>
    /// A neighbour reference is overwritten only when a match is found, so it can outlive its flag;
    /// the flags decide whether a reference is used.
    /// </summary>
    private bool _joinedToRight, _joinedToLeft, _joinedToAbove, _joinedToBelow;
    private WallSegment _rightWall, _leftWall, _aboveWall, _belowWall;
    public override void _PhysicsProcess(double delta)
    {
        bool joinedToRight = false;
        bool joinedToAbove = false;
        bool joinedToLeft = false;
        bool joinedToBelow = false;
        foreach (var area in _rightCheckArea.GetOverlappingAreas())
        {
            if (area.GetParent() is not WallSegment wall || wall == this)
            {
                continue;
            }
            
            // Only a segment whose origin is exactly 16 units away counts: (x+16, y) joins, while
            // a diagonal one at (16, 16) is about 22.6 away and does not.
            joinedToRight = GlobalPosition.DistanceTo(wall.GlobalPosition) == 16;
            
            if (joinedToRight)
            {
                _rightWall = wall;
                break;
            }
        }

        foreach (var area in _leftCheckArea.GetOverlappingAreas())
        {
            if (area.GetParent() is not WallSegment wall || wall == this)
            {
                continue;
            }
            
            joinedToLeft = GlobalPosition.DistanceTo(wall.GlobalPosition) == 16;
            
            if (joinedToLeft)
            {
                _leftWall = wall;
                break;
            }
        }

        foreach (var area in _upCheckArea.GetOverlappingAreas())
        {
            if (area.GetParent() is not WallSegment wall || wall == this)
            {
                continue;
            }
            
            joinedToAbove = GlobalPosition.DistanceTo(wall.GlobalPosition) == 16;

            if (joinedToAbove)
            {
                _aboveWall = wall;
                break;
            }
        }

        foreach (var area in _downCheckArea.GetOverlappingAreas())
        {
            if (area.GetParent() is not WallSegment wall || wall == this)
            {
                continue;
            }
            
            joinedToBelow = GlobalPosition.DistanceTo(wall.GlobalPosition) == 16;
            
            if (joinedToBelow)
            {
                _belowWall = wall;
                break;
            }
        }

        // Flags are built in locals and committed together, so a direction with no qualifying
        // neighbour falls back to false on each frame.
        _joinedToRight = joinedToRight;
        _joinedToAbove = joinedToAbove;
        _joinedToLeft = joinedToLeft;
        _joinedToBelow = joinedToBelow;

        base._PhysicsProcess(delta);
    }

    public override void _Process(double delta)
    {
        // Connectors show the result of the latest physics frame.
        _rightConnector.Visible = _joinedToRight;
        _upConnector.Visible = _joinedToAbove;
        _leftConnector.Visible = _joinedToLeft;
        _downConnector.Visible = _joinedToBelow;
        
        base._Process(delta);
    }

    public override void DeactivateBlueprint()
    {
        _wallDecoArea.Monitorable = true;
        _wallDecoArea.Monitoring = true;
        
        base.DeactivateBlueprint();
    }

    public override void Interact(Player player)
    {
        // Interacting with a wall does nothing.
        return;
    }

    internal Godot.Collections.Array<WallSegment> GetJoinedWalls()
    {

        // Neighbours are added in left, right, above, below order, and only for directions flagged
        // as joined.
        var joinedWallArray = new Godot.Collections.Array<WallSegment>();
        
        if (_joinedToLeft)
           joinedWallArray.Add(_leftWall);
        if (_joinedToRight)
           joinedWallArray.Add(_rightWall);
        if (_joinedToAbove)
            joinedWallArray.Add(_aboveWall);
        if (_joinedToBelow)
            joinedWallArray.Add(_belowWall);

        return joinedWallArray;
    }
}
