/*
 * When a player interacts with the duck, it gives them money, plays a duck sound and, on a full
 * Steam build, unlocks an achievement; it shows no hint.
 */
using Godot;

public partial class Duck : Furniture, IInteractable
{
    public bool CanInteract => true;

    public override void Interact(Player player)
    {
        // A version string that contains "beta" gives 100 per interaction; any other gives 1.
        var moneyInc = StaticValues.VersionNumber.Contains("beta") ? 100 : 1;
        player.AddMoney(moneyInc);
        SoundPlayer.PlayDuckSound();

        if (!Global.IsDemo && !Global.IsOffSteam && Global.IsSteamActive)
        {
            GodotSteam.Steam.SetAchievement("find_duck");
            GodotSteam.Steam.StoreStats();
        }
    }

    public void ShowInteractability(Player player)
    {
        //nothing
    }

    public void HideInteractability(Player player)
    {
        //nothing
    }
}
