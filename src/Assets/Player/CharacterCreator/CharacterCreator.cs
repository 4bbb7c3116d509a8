/*
 * Lets the player build a character from five part selectors, shows the result on the Player, and
 * saves the chosen indices. Any selector's PartSelected event re-runs UpdateCharacter, which crops
 * each selector's current texture and hands the textures and portraits to the player. Open freezes
 * the player and registers this node as the CharacterCreator UI state. Accepting may first wait
 * for the name creator, then CloseContext hides the UI and ends creation. When a save exists,
 * LoadSaveData restores the stored indices and accepts without asking for a name, and public
 * getters build the same cropped textures for any id.
 */
using System;
using System.Collections.Generic;
using Godot;
using Godot.Collections;

public partial class CharacterCreator : BControl, ISaveAble, IUiContext
{
    [Export] private Player _player;
    [Export] private Button _acceptButton;
    [Export] private Button _randomizeButton;
    
    [Export] private PartSelector _accessorySelector;
    [Export] private PartSelector _bodySelector;
    [Export] private PartSelector _eyesSelector;
    [Export] private PartSelector _hairStyleSelector;
    [Export] private PartSelector _outfitSelector;
    
    [Export] private NameCreator _nameCreator;
    /// <summary>
    /// Set by Open; when true, accepting closes right away without opening the name creator.
    /// </summary>
    private bool _isFromMirror;

    public override void _Ready()
    {
        AddToGroup("Persist");
        Visible = true;
        _accessorySelector.PartSelected += UpdateCharacter;
        _bodySelector.PartSelected += UpdateCharacter;
        _eyesSelector.PartSelected += UpdateCharacter;
        _hairStyleSelector.PartSelected += UpdateCharacter;
        _outfitSelector.PartSelected += UpdateCharacter;

        _acceptButton.ButtonDown += () => HandleAccept(false);
        _randomizeButton.ButtonDown += HandleRandomize;
        // Applies the selectors' starting parts to the player before any PartSelected event fires.
        UpdateCharacter();
        // Open runs on every start, so a new game begins in the creator; LoadSaveData then closes
        // it again when saved parts exist.
        Open(false);
        LoadSaveData();
    }

    public override void _Input(InputEvent @event)
    {
        // Facing input is ignored unless the creator is the active UI state, so these actions only
        // turn the preview while the menu is open.
        if (UiStateManager.CurrentState != UiStateManager.State.CharacterCreator)
            return;
        
        if (@event.IsActionPressed("character_creation_right"))
            _player.LookDirection(Vector2.Right);
        else if (@event.IsActionPressed("character_creation_left"))
            _player.LookDirection(Vector2.Left);
        else if (@event.IsActionPressed("character_creation_up"))
            _player.LookDirection(Vector2.Up);
        else if (@event.IsActionPressed("character_creation_down"))
            _player.LookDirection(Vector2.Down);
    }
    
    internal void Open(bool isFromMirror)
    {
        _isFromMirror = isFromMirror;
        
        Visible = true;
        _accessorySelector.GainFocus();
        _player.Freeze();
        UiStateManager.OpenMenu(this, UiStateManager.State.CharacterCreator, false);
    }
    
    /// <summary>
    /// async void lets the accept button wait for a name without blocking; with skipName true there
    /// is no await and CloseContext runs at once.
    /// </summary>
    private async void HandleAccept(bool skipName)
    {
        if (!skipName && !_isFromMirror)
        {
            _nameCreator.Open();
            // Closing waits until NameSelected is emitted, so the name is chosen before the
            // creator hides.
            await ToSignal(_nameCreator, NameCreator.SignalName.NameSelected);
        }
        
        CloseContext();
    }
    
    private void HandleRandomize()
    {
        _accessorySelector.Random();
        _bodySelector.Random();
        _eyesSelector.Random();
        _hairStyleSelector.Random();
        _outfitSelector.Random();
    }

    private void UpdateCharacter()
    {
        // Every part uses the same 896x640 region from the atlas's top-left corner, so all layers
        // line up; the getters below use the same crop.
        var accessory = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _accessorySelector.CurrentTexture
        };
        var accessoryPortrait = _accessorySelector.CurrentPortraitTexture;
        var body = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _bodySelector.CurrentTexture
        };
        var bodyPortrait = _bodySelector.CurrentPortraitTexture;
        var eyes = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _eyesSelector.CurrentTexture
        };
        var eyesPortrait = _eyesSelector.CurrentPortraitTexture;
        var hair = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _hairStyleSelector.CurrentTexture
        };
        // Only four portraits exist; the outfit has none.
        var hairPortrait = _hairStyleSelector.CurrentPortraitTexture;
        var outfit = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _outfitSelector.CurrentTexture
        };

        // The sprites are passed as accessory, body, eyes, hair, outfit, but the portraits follow
        // in a different order: body, hair, eyes, accessory.
        _player.SetCharacterSprites(accessory, body, eyes, hair, outfit, bodyPortrait, hairPortrait, eyesPortrait, accessoryPortrait);
    }

    /* Save system */
    
    public void Save(Dictionary globalSaveData)
    {
        // Only the selector indices are stored, not textures; these keys must match the ones read
        // in LoadSaveData.
        globalSaveData["CharacterCreator"] = new Dictionary
        {
            { "Accessory", _accessorySelector.CurrentIndex },
            { "Body", _bodySelector.CurrentIndex },
            { "Eyes", _eyesSelector.CurrentIndex },
            { "HairStyle", _hairStyleSelector.CurrentIndex },
            { "Outfit", _outfitSelector.CurrentIndex }
        };
    }

    public void LoadSaveData()
    {
        // With no save, the selectors keep their defaults and the creator stays open from _Ready.
        if (!Global.IsExistingSave)
            return;
        
        bool loaded = Global.GlobalSaveData.TryGetValue("CharacterCreator", out Variant loadData);
        if (loaded)
        {
            var loadDictionary = loadData.AsGodotDictionary();
            // Each key is read and cast to int directly, so the saved dictionary must hold all
            // five entries.
            _accessorySelector.Load((int)loadDictionary["Accessory"]);
            _bodySelector.Load((int)loadDictionary["Body"]);
            _eyesSelector.Load((int)loadDictionary["Eyes"]);
            _hairStyleSelector.Load((int)loadDictionary["HairStyle"]);
            _outfitSelector.Load((int)loadDictionary["Outfit"]);
            UpdateCharacter();
            // skipName true skips the name creator, so loading an existing save closes the creator
            // immediately.
            HandleAccept(true);
        }
    }
    
    public void CloseContext()
    {
        // While the name creator is showing, closing is refused, so the creator cannot be
        // dismissed before a name is chosen.
        if (_nameCreator.Visible)
            return;
            
        Visible = false;
        _player.StopCharacterCreation();
        UiStateManager.ClosedMenu();
    }

    /// <summary>
    /// Draws one random id per selector without changing any selection; the tuple order matches the
    /// Get methods below.
    /// </summary>
    public (int, int, int, int, int) GetRandomIds()
    {
        var accessoryId = _accessorySelector.GetRandomId();
        var bodyId = _bodySelector.GetRandomId();
        var eyesId = _eyesSelector.GetRandomId();
        var hairId = _hairStyleSelector.GetRandomId();
        var outfitId = _outfitSelector.GetRandomId();
        return (accessoryId, bodyId, eyesId, hairId, outfitId);
    }

    /// <summary>
    /// Builds the same cropped texture as UpdateCharacter, but for a given id instead of the
    /// current selection.
    /// </summary>
    public Texture2D GetAccessory(int accessory)
    {
        var texture = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _accessorySelector.GetTexture(accessory)
        };
        return texture;
    }

    public Texture2D GetBody(int body)
    {
        var texture = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _bodySelector.GetTexture(body)
        };
        return texture;
    }

    public Texture2D GetEyes(int id)
    {
        var texture = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _eyesSelector.GetTexture(id)
        };
        return texture;
    }

    public Texture2D GetHair(int id)
    {
        var texture = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _hairStyleSelector.GetTexture(id)
        };
        return texture;
    }

    public Texture2D GetOutfit(int id)
    {
        var texture = new AtlasTexture
        {
            Region = new Rect2(0, 0, 896, 640),
            Atlas = _outfitSelector.GetTexture(id)
        };
        return texture;
    }

    /// <summary>
    /// Portraits are returned uncropped, straight from the selector.
    /// </summary>
    public Texture2D GetBodyPortrait(int id)
    {
        return _bodySelector.GetPortrait(id);
    }
    
    public Texture2D GetHairPortrait(int id)
    {
        return _hairStyleSelector.GetPortrait(id);
    }

    public Texture2D GetEyesPortrait(int id)
    {
        return _eyesSelector.GetPortrait(id);
    }
    
    public Texture2D GetAccessoryPortrait(int id)
    {
        return _accessorySelector.GetPortrait(id);
    }
}
