/*
 * Moves the player and NPCs between paired door areas. On entry, this door hands the body to its
 * exported destination, whose Receive places it at that door's receive point and tags it with that
 * door's location. The player instead gets a frozen fade through black before the move.
 */
using Godot;

public partial class DoorTeleporter : BArea
{
    public enum Location { Outdoor, Indoor }

    [Export] private DoorTeleporter _destination = null!;
    [Export] private ColorRect _panel = null!;
    [Export] private Node2D _receiveLocation = null!;
    [Export] private Location _location = Location.Outdoor;
    [Export] private AudioStreamPlayer2D _shopDoorBell = null!;
    [Export] private AudioStreamPlayer2D _shopDoorClosing = null!;

    public override void _Ready()
    {
        BodyEntered += HandleBodyEntered;
        BodyExited += HandleBodyExited;
    }

    private void HandleBodyExited(Node2D body)
    {
    }

    private void HandleBodyEntered(Node2D body)
    {
        if (body is Player player)
        {
            // Receive runs on the destination, so _location and _receiveLocation there belong to
            // the door being arrived at.
            _destination.Receive(player);
        }
        else if (body is RandomNpc randomNpc)
        {
            _destination.Receive(randomNpc);
        }
        else if (body is ScriptedNpc scriptedNpc)
        {
            _destination.Receive(scriptedNpc);
        }
    }

    private void Receive(Node2D body)
    {
        if (body is Player player)
        {
            // A player leading an NPC stays put, and the NPC branch below likewise leaves a
            // followed NPC in place.
            if (player.FollowingNpc != null)
            {
                return;
            }

            player.Freeze();

            // Chained steps run in order: a 0.2 s fade to black, the move at full black so the
            // jump is hidden, a 0.2 s fade back, then unfreezing.
            var tween = GetTree().CreateTween();
            tween.Chain().TweenProperty(_panel, "modulate", new Color("000000"), 0.2f);
            tween.Chain().TweenCallback(Callable.From(() =>
            {
                player.Teleported(_location, _receiveLocation.GlobalPosition);
            }));
            tween.Chain().TweenProperty(_panel, "modulate", new Color("00000000"), 0.2f);
            tween.Chain().TweenCallback(Callable.From(() =>
            {
                player.StopFreeze();
            }));
            tween.Chain().TweenCallback(Callable.From(() =>
            {
                // The closing sound plays only on arriving outside.
                if (_location == Location.Outdoor)
                {
                    _shopDoorClosing.Play(0);
                }

                if (Global.Level.Stefan.NextTutorial == Stefan.Tutorial.None)
                {
                    DialogManager.OpenStepOneTutorial(player);
                }
            }));
        }
        else if (body is RandomNpc randomNpc)
        {
            if (Global.Player.FollowingNpc == randomNpc)
            {
                return;
            }

            randomNpc.GlobalPosition = _receiveLocation.GlobalPosition;
            randomNpc.Teleported(_location);
        }
        else if (body is ScriptedNpc scriptedNpc)
        {
            scriptedNpc.GlobalPosition = _receiveLocation.GlobalPosition;
            scriptedNpc.Teleported(_location);
        }

        // Indoor arrivals ring the bell, skipped while it is still ringing so overlapping entries
        // don't restart it.
        if (_location == Location.Indoor && !_shopDoorBell.IsPlaying())
        {
            _shopDoorBell.Play(0);
        }
    }
}
