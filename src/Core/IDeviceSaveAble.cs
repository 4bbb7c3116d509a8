/// <summary>
/// Implementers write their state into the device save dictionary they are given.
/// </summary>
public interface IDeviceSaveAble
{
    void Save(Godot.Collections.Dictionary deviceSaveData);
}
