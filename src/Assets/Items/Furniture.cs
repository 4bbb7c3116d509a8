/*
 * Furniture is a placeable item body that spawns a dust-particle child and one invisible
 * corner-bridge node per vertex of its build area's collision polygon, and clears PlacedToday
 * whenever the shop opens. Initiate must supply the ItemResource before interaction, saving or
 * demolition use it. Blueprint activation and deactivation switch the build overlay, the body
 * collision and IsPlacedInLevel, and placement plays a short squash-and-settle tween. Save data
 * nests child Furniture recursively, and Load rebuilds those children before finishing with
 * DeactivateBlueprint. Demolish refunds the item's cost, cut to 75% once a shop has opened since
 * placement, plus the same refund for each SmallDeco child.
 */
using Godot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

public partial class Furniture : BStaticBody2D, IItem
{
    [Export] public Area2D BuildArea;
    [Export] public Polygon2D BuildAreaOverlay;
    [Export] public Area2D SmallDecoArea;
    [Export] public Area2D ClickArea;

    [Export] private Sprite2D _mainSprite;

    public string SceneFilePath { get; private set; }
    public ItemResource ItemResource { get; private set; }
    public bool CanPlaceIndoor { get; private set; }
    public bool CanPlaceOutdoor { get; private set; }
    public bool IsPlacedInLevel { get; private set; } = false;
    /// <summary>
    /// Starts true and is only cleared by the OpenShop event or a loaded value, so it decides
    /// whether Demolish pays full or reduced price.
    /// </summary>
    public bool PlacedToday { get; private set; } = true;

    [Export] private int _dustParticleVelocity = 60;

    private DustParticles _dustParticles;

    public override void _Ready()
    {
        // Spawn in Dust Particles
        var dustParticlesScene = ResourceLoader.Load<PackedScene>("res://Assets/Misc/DustParticles/DustParticles.tscn", null, ResourceLoader.CacheMode.Reuse);
        _dustParticles = dustParticlesScene.Instantiate<DustParticles>();
        _dustParticles.Velocity = _dustParticleVelocity;
        AddChild(_dustParticles);


        Global.EventBus.OpenShop += HandleOpenShop;

        // Spawn InvisibleNavigationCornerBridge
        if (BuildArea != null)
        {
            var cornerBridgeScene = ResourceLoader.Load<PackedScene>("res://Assets/Items/InvisibleNavigationCornerBridge/InvisibleNavigationCornerBridge.tscn", null, ResourceLoader.CacheMode.Reuse);
            // Each vertex is used as-is for the bridge's Position under this Furniture, so a
            // four-point polygon yields four bridges.
            foreach (var vector2 in BuildArea.GetNode<CollisionPolygon2D>("CollisionPolygon2D")?.Polygon)
            {
                var cornerBridgeScript = cornerBridgeScene.Instantiate<Node2D>();
                AddChild(cornerBridgeScript);
                cornerBridgeScript.Position = vector2;
            }
        }
    }

    private void HandleOpenShop()
    {
        PlacedToday = false;
    }

    public void Initiate(ItemResource itemResource, Texture2D iconTexture)
    {
        // Stored as "Filename" in save data and later passed back to ResourceLoader to recreate
        // the item.
        SceneFilePath = itemResource.ResourcePath;
        CanPlaceIndoor = itemResource.CanPlaceIndoor;
        CanPlaceOutdoor = itemResource.CanPlaceOutdoor;
        ItemResource = itemResource;

        _mainSprite.Texture = iconTexture;
    }

    public void HandleClick()
    {
        // Only interact if state is Normal
        if (UiStateManager.CurrentState == UiStateManager.State.None)
        {
            // The player must be within 30 units, measured centre to centre in global coordinates.
            if (Global.Player.GlobalPosition.DistanceTo(this.GlobalPosition) <= 30f)
            {
                Interact(Global.Player);
            }
        }
    }

    public virtual void Interact(Player player)
    {
        // Clicking a subclass without its own Interact reaches this and throws, naming the
        // resource path.
        throw new Exception("Missing override for Interact in " + SceneFilePath);
    }

    protected virtual void DisableCollision()
    {
        // Need to disable collisions to allow mouse detection
        GetNode<CollisionShape2D>("CollisionShape2D").Disabled = true;
    }

    protected virtual void EnableCollision()
    {
        GetNode<CollisionShape2D>("CollisionShape2D").Disabled = false;
    }

    public void UpdateBlueprintColour(bool canBuild)
    {
        var darkGreen = new Color("64b63bc5");
        var darkRed = new Color("e63f38c5");

        BuildAreaOverlay.Modulate = canBuild ? darkGreen : darkRed;
    }

    public virtual void ActivateBlueprint()
    {
        // Rug and WallDeco keep their collision during blueprint mode; every other type turns it
        // off, and EnableCollision restores it on placement.
        if (this is not Rug && this is not WallDeco)
        {
            DisableCollision();
        }

        IsPlacedInLevel = false;

        // A Rug never shows the build overlay, though DeactivateBlueprint still hides it.
        if (this is not Rug)
        {
            BuildAreaOverlay.Visible = true;
        }
    }

    public virtual void DeactivateBlueprint()
    {
        BuildAreaOverlay.Visible = false;

        if (this is not Rug && this is not WallDeco)
        {
            EnableCollision();
        }

        IsPlacedInLevel = true;

        // Dust VFX
        _mainSprite.Scale = new Vector2(0.5f, 1);
        _mainSprite.Position = new Vector2(0, -20);
        _dustParticles.Emitting = true;
        var tween = GetTree().CreateTween();
        tween.Chain().TweenProperty(_mainSprite, "position", new Vector2(0, 0), 0.1f);
        tween.Chain().TweenProperty(_mainSprite, "scale", new Vector2(1.2f, 1), 0.1f);
        tween.Chain().TweenProperty(_mainSprite, "scale", new Vector2(1, 1), 0.1f);
    }

    internal void HighlightDemolition()
    {
        // The alpha byte keeps the tint partly transparent; RemoveDemolitionHighlight resets to
        // opaque white.
        Modulate = new Color("e63f3885");
    }

    public void HighlightMoving()
    {
        Modulate = new Color("64b63bc5");
    }

    internal void RemoveDemolitionHighlight()
    {
        Modulate = new Color("ffffff");
    }

    internal void AddDeco(Furniture furniture)
    {
        AddChild(furniture);
    }

    internal Godot.Collections.Dictionary GetSaveData()
    {
        var decoSaveDatas = new Godot.Collections.Array<Godot.Collections.Dictionary>();
        // Only direct Furniture children are listed here, and each one's own call adds its nested
        // decos.
        foreach (var node2D in GetChildren())
        {
            if (node2D is Furniture furniture)
            {
                decoSaveDatas.Add(furniture.GetSaveData());
            }
        }

        return new Godot.Collections.Dictionary()
        {
            { "Filename", SceneFilePath },
            { "x", GlobalPosition.X },
            { "y", GlobalPosition.Y },
            { "decos", decoSaveDatas },
            { "PlacedToday", PlacedToday },
            { "AdditionalSaveData", GetAdditionalSaveData() },
        };
    }

    public void Load(Godot.Collections.Dictionary loadData)
    {
        if (loadData.TryGetValue("decos", out var decoLoadData))
        {
            // Each deco is added as a child before its GlobalPosition is set, so the saved global
            // coordinates are converted against this parent.
            foreach (Godot.Collections.Dictionary decoLoadDatum in decoLoadData.AsGodotArray())
            {
                var itemResource = ResourceLoader.Load<ItemResource>(decoLoadDatum["Filename"].AsString());
                var instance = itemResource.CreateFurniture();
                AddChild(instance);
                instance.GlobalPosition = new Vector2((float)decoLoadDatum["x"], (float)decoLoadDatum["y"]);
                // The placed signal is sent before the deco's own Load, so listeners see it before
                // its nested decos and saved state are restored.
                Global.EventBus.EmitSignal(EventBus.SignalName.FurniturePlaced, instance, true);
                instance.Load(decoLoadDatum);
            }
        }

        if (loadData.TryGetValue("AdditionalSaveData", out var additionalSaveData))
        {
            LoadAdditionalSaveData(additionalSaveData.AsGodotDictionary());
        }

        if (loadData.TryGetValue("PlacedToday", out var placedToday))
        {
            PlacedToday = placedToday.AsBool();
        }

        // DeactivateBlueprint also sets this flag, restores collision and plays the dust effect,
        // so loaded furniture gets the same treatment as newly placed furniture.
        IsPlacedInLevel = true;
        DeactivateBlueprint();
    }

    protected virtual Godot.Collections.Dictionary GetAdditionalSaveData()
    {
        return new Godot.Collections.Dictionary();
    }

    protected virtual void LoadAdditionalSaveData(Godot.Collections.Dictionary additionalSaveData)
    {
    }

    public virtual void Demolish()
    {
        int GetSaleValue(Furniture furniture, ItemResource itemResource)
        {
            if (!furniture.PlacedToday)
            {
                // A cost of 100 gives 75, and a cost of 7 gives 5.25 truncated to 5.
                return (int)(itemResource.Cost * 0.75);
            }

            return itemResource.Cost;
        }

        var demolishValue = GetSaleValue(this, ItemResource);

        // Only SmallDeco children add to the refund, each judged by its own PlacedToday; other
        // Furniture children add nothing.
        var decorativeChildren = ArrayHelper.ToGodotArray(GetChildren().OfType<SmallDeco>());
        demolishValue += decorativeChildren.Sum((smallDeco) =>
            GetSaleValue(smallDeco, smallDeco.ItemResource));
        this.Global.Player.AddMoney(demolishValue);
        // Freeing this node also frees its decorative children, so they are not refunded
        // separately later.
        QueueFree();
    }
}
