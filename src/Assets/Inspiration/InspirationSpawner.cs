/*
 * On each shop close outside demo builds, clears the previous letters and spawns two to four new
 * ones. Each new letter goes on its own shuffled marker.
 */
using System.Linq;
using Godot;

public partial class InspirationSpawner : BNode
{
    [Export] private Godot.Collections.Array<Node2D> _letterNodes;
    [Export] private PackedScene _inspirationLetterScene;

    public override void _Ready()
    {
        Global.EventBus.CloseShop += HandleShopClosed;

    }

    private void HandleShopClosed()
    {
        if (Global.IsDemo)
        {
            return;
        }
        foreach (var child in GetChildren())
        {
            if (child is InspirationLetter letter)
            {
                letter.QueueFree();
            }
        }

        // Inclusive range; Take returns fewer letters when there are fewer markers.
        var randMax = GD.RandRange(2, 4);

        _letterNodes.Shuffle();

        foreach (var node in _letterNodes.Take(randMax))
        {
            var letter = _inspirationLetterScene.Instantiate<InspirationLetter>();
            AddChild(letter);
            letter.GlobalPosition = node.GlobalPosition;
        }
    }
}
