/*
 * Shows an NPC's layered portrait and moves it up and down with a slider. Initiate copies the
 * portrait textures and stores the slider. After that, _Process sets the global Y position from
 * the slider value on every frame.
 */
using Godot;

public partial class GameNpcPortrait : Container
{
    [Export] private TextureRect _skin;
    [Export] private TextureRect _eyes;
    [Export] private TextureRect _hair;
    [Export] private TextureRect _accessory;

    private VSlider _slider;
    private float _startingYValue;

    public override void _Ready()
    {
        // The base height is 32 pixels above the position when the node is ready.
        _startingYValue = GlobalPosition.Y - 32;
    }

    public void Initiate(RandomNpc npc, VSlider slider)
    {
        _slider = slider;

        var data = npc.Portrait;
        _skin.Texture  = data.Skin;
        _eyes.Texture  = data.Eyes;
        _hair.Texture = data.Hairstyle;
        _accessory.Texture = data.Accessory;
    }

    public override void _Process(double delta)
    {
        if (_slider == null)
        {
            return;
        }
        
        // A higher slider value moves the portrait up: with a base Y of 100 and a slider value of
        // 60, Y becomes 40.
        var yValue = _startingYValue - (float)_slider.Value;

        GlobalPosition = new Vector2(GlobalPosition.X, yValue);
    }
}
