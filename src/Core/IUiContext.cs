/// <summary>
/// A UI context that can be closed from outside, as DialogManager and FurniturePlacerMenu do.
/// </summary>
public interface IUiContext
{
    void CloseContext();
}
