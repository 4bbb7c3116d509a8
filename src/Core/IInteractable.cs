/// <summary>
/// Something the player can use by interacting or clicking, which shows and hides its
/// interactability for each player.
/// </summary>
public interface IInteractable
{
    bool CanInteract { get; }
    void Interact(Player player);
    void HandleClick();
    void ShowInteractability(Player player);
    void HideInteractability(Player player);
}
