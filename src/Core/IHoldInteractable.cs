/// <summary>
/// An interactable that is held: CanStart checks whether a hold may begin, then Start and Stop
/// bracket it.
/// </summary>
public interface IHoldInteractable : IInteractable
{
    bool CanStart();
    void Start();
    void Stop();
}
