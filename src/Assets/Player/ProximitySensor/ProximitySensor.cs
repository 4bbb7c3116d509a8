/*
 * Drives an on-screen tracker telling the player how close the nearest shelf holding a wanted book
 * is. Event bus signals set the wanted book and show the layer, either from a following customer's
 * request or directly, while stop, hide and shop-close signals hide it and clear the book. Each
 * frame while shown, _Process finds shelves holding the book, measures the player's distance to
 * the closest, picks a label band and scales the speed of a looping fade on the light.
 */
using Godot;
using System.Linq;

public partial class ProximitySensor : BNode
{
    [Export]
    private Label _label;
    [Export]
    private CanvasLayer _layer;
    [Export]
    private TextureRect _light;

    private Tween _tween;
    private BookResource _wantedBook;

    public override void _Ready()
    {
        Global.EventBus.CustomerFollowStarted += HandleCustomerFollowStarted;
        Global.EventBus.CustomerFollowStopped += HandleCustomerFollowStopped;
        Global.EventBus.ShowProximitySensor += HandleShowProximitySensor;
        // Hiding and shop closing reuse the follow-stopped handler, so each hides the layer and
        // clears the wanted book.
        Global.EventBus.HideProximitySensor += HandleCustomerFollowStopped;
        Global.EventBus.CloseShop += HandleCustomerFollowStopped;


        var white = new Color("ffffff");
        var transparent = new Color("ffffff00");

        _tween = CreateTween();
        // Zero loops makes the tween repeat forever, fading the light out and back in over two
        // seconds per cycle at speed scale 1.
        _tween.SetLoops(0);
        _tween.Chain().TweenProperty(_light, "self_modulate", transparent, 1);
        _tween.Chain().TweenProperty(_light, "self_modulate", white, 1);

        _layer.Visible = false;
    }

    private void HandleShowProximitySensor(BookResource wantedBook)
    {
        _layer.Visible = true;
        _wantedBook = wantedBook;
    }

    public override void _Process(double delta)
    {
        if (_layer.Visible && _wantedBook is not null)
        {
            _light.Visible = true;
            var player = Global.Player;
            var list = Global.Level.Shop.GetAllShelves().Where(x => x.HasBook(_wantedBook)).ToList();
            if (list.Any())
            {
                // For example, shelves at 50 and 120 units give 50, which falls in the Near band.
                var distance = list.OrderBy(x => x.GlobalPosition.DistanceTo(player.GlobalPosition)).First().GlobalPosition.DistanceTo(player.GlobalPosition);

                var pitch = 1f;
                if (distance < 30)
                {
                    _label.Text = "Very near";
                    pitch = 4;
                }
                else if (distance < 80)
                {
                    _label.Text = "Near";
                    pitch = 2;
                }
                else if (distance >= 80)
                {
                    _label.Text = "Far";
                    pitch = 0.5f;
                }
                // Scale 4 shortens a fade cycle to half a second; 0.5 stretches it to four
                // seconds.
                _tween.SetSpeedScale(pitch);
            }
            else
            {
                // The speed scale is left at its last value here.
                _light.Visible = false;
                _label.Text = "Not found";
            }
        }
    }

    private void HandleCustomerFollowStarted()
    {
        _layer.Visible = true;
        // FollowingNpc must already be set when this signal fires, since its BookWanted is read
        // directly.
        var npc = Global.Player.FollowingNpc;
        _wantedBook = npc.BookWanted;

        Global.EventBus.EmitSignal(EventBus.SignalName.FireNotification, "Use the tracker to locate the shelf and point out the book. You can't exit the shop.");
    }

    private void HandleCustomerFollowStopped()
    {
        _layer.Visible = false;
        _wantedBook = null;
    }
}
