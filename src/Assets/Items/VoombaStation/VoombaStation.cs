/*
 * Runs a furniture station that owns the vacuum robots spawned as its children, opens an upgrade
 * menu when interacted with, and stores upgrades and robot state in its save data. Menu events set
 * upgrade flags and apply them to current robots, and SpawnVoomba reapplies those flags so later
 * robots match. Entering blueprint mode frees the robots, and leaving it spawns one if none exist.
 * Loading restores the flags, syncs the menu, then respawns each saved robot.
 */
using Godot;
using System.Linq;

public partial class VoombaStation : Furniture, IInteractable
{
    [Export] private PackedScene _voomba;
    [Export] private VoombaStationMenu _voombaStationMenu;
    [Export] private Node2D _voombaWait;
    
    /// <summary>
    /// Every spawned robot is kept here so upgrades, deletion and saving reach each one.
    /// </summary>
    private Godot.Collections.Array<Voomba> _voombas = new Godot.Collections.Array<Voomba>();
    private bool _isVoombaSpawned;
    /// <summary>
    /// The flags persist the upgrades, so robots spawned later by a reset, a load or leaving
    /// blueprint mode get them too.
    /// </summary>
    private bool _upgradedMovementUnlocked;
    private bool _upgradedCleanUpUnlocked;
    
    public bool CanInteract => true;
    public Vector2 VoombaGlobalWaitPosition => _voombaWait.GlobalPosition;

    public override void _Ready()
    {
        _voombaStationMenu.UpgradedCleanUpSpeed += HandleUpgradedCleanUpSpeed;
        _voombaStationMenu.UpgradedMovementSpeed += HandleUpgradedMovementSpeed;
        _voombaStationMenu.ResetVoomba += HandleResetVoomba;
        
        base._Ready();
    }

    private void HandleResetVoomba()
    {
        // A reset leaves exactly one fresh robot with no save data, however many existed before.
        DeleteVoomba();
        SpawnVoomba();
    }

    private void HandleUpgradedCleanUpSpeed()
    {
        _upgradedCleanUpUnlocked = true;
        foreach (Voomba voomba in _voombas)
        {
            voomba.IncreaseCleanUpSpeed();
        }
    }

    private void HandleUpgradedMovementSpeed()
    {
        _upgradedMovementUnlocked = true;
        foreach (Voomba voomba in _voombas)
        {
            voomba.IncreaseMovementSpeed();
        }
    }

    public override void Interact(Player player)
    {
        _voombaStationMenu.Open();
    }

    private void SpawnVoomba(Godot.Collections.Dictionary voombaSaveData = null)
    {
        Voomba voomba = _voomba.Instantiate<Voomba>();
        AddChild(voomba);

        // The robot is parented to the station first, then gets the station and the optional save
        // data.
        voomba.Instantiate(this, voombaSaveData);

        if (_upgradedCleanUpUnlocked)
        {
            voomba.IncreaseCleanUpSpeed();
        }
        if (_upgradedMovementUnlocked)
        {
            voomba.IncreaseMovementSpeed();
        }
        _voombas.Add(voomba);
    }

    private void DeleteVoomba()
    {
        foreach (Voomba voomba in _voombas)
        {
            // QueueFree defers removal, so the list is cleared while the nodes may still be in the
            // tree.
            voomba.QueueFree();
        }

        _voombas.Clear();
    }

    public override void ActivateBlueprint()
    {
        if (_voombas.Any())
        {
            DeleteVoomba();
        }

        base.ActivateBlueprint();
    }

    public override void DeactivateBlueprint()
    {
        // Spawning only when the list is empty keeps repeated blueprint toggles from stacking
        // robots.
        if (!_voombas.Any())
        {
            SpawnVoomba();
        }
        
        base.DeactivateBlueprint();
    }

    protected override Godot.Collections.Dictionary GetAdditionalSaveData()
    {
        Godot.Collections.Array<Godot.Collections.Dictionary> voombasData = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        foreach (Voomba voomba in _voombas)
        {
            voombasData.Add(voomba.GetSave());
        }

        // Keys come from the field names, so renaming a field changes both these keys and the
        // lookups in LoadAdditionalSaveData.
        Godot.Collections.Dictionary data = new Godot.Collections.Dictionary
        {
            { nameof(_upgradedMovementUnlocked), _upgradedMovementUnlocked },
            { nameof(_upgradedCleanUpUnlocked), _upgradedCleanUpUnlocked },
            { nameof(_voombas), voombasData }
        };

        return data;
    }

    protected override void LoadAdditionalSaveData(Godot.Collections.Dictionary additionalSaveData)
    {
        // A missing key keeps the current flag, so saves without these entries still load.
        if (additionalSaveData.ContainsKey(nameof(_upgradedMovementUnlocked)))
        {
            _upgradedMovementUnlocked = additionalSaveData[nameof(_upgradedMovementUnlocked)].AsBool();
        }
        if (additionalSaveData.ContainsKey(nameof(_upgradedCleanUpUnlocked)))
        {
            _upgradedCleanUpUnlocked = additionalSaveData[nameof(_upgradedCleanUpUnlocked)].AsBool();
        }
        
        _voombaStationMenu.Load(_upgradedCleanUpUnlocked, _upgradedMovementUnlocked);

        if (additionalSaveData.TryGetValue(nameof(_voombas), out Godot.Variant value))
        {
            // Flags are restored before this loop so SpawnVoomba upgrades each loaded robot, and
            // an empty saved array spawns none.
            foreach (Godot.Collections.Dictionary voombaSaveData in value.AsGodotArray<Godot.Collections.Dictionary>())
            {
                SpawnVoomba(voombaSaveData);
            }
        }
        else
        {
            SpawnVoomba();    // Spawns the old default Voomba when the VoombaStation doesn't have data yet
        }
    }

    public void ShowInteractability(Player player)
    {
        player.Keybindings.ShowOpenVoombaStation();
    }

    public void HideInteractability(Player player)
    {
        player.Keybindings.HideOpenVoombaStation();
    }
}
