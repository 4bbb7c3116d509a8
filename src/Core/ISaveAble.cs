/// <summary>
/// Implementers add their state to the global save dictionary, as FurniturePlacerMenu does under
/// its own key.
/// </summary>
public interface ISaveAble
{
    void Save(Godot.Collections.Dictionary globalSaveData);
}
