/*
 * Lets the user step through the 64-pixel frames of one cover part's horizontal strip texture. It
 * keeps the chosen index in range and labels it, and GetTexture crops that frame. _Ready must run
 * before Load or LoadRandom, because it sets the strip and _max.
 */
using Godot;
using System;

public partial class CoverPartChanger : BControl
{
  [Signal]
  public delegate void CoverPartChangedEventHandler();
  
  public enum CoverPart { Background, Accent1, Accent2, Accent3, Accent4 }
  public int CurrentId => _current;
  public CoverPart CurrentCoverPart => _coverPart;
  
  [Export] private Label? _label;
  [Export] private CoverPart _coverPart;
  private Texture2D? _allPartsTexture;
  [Export] private Button? _left;
  [Export] private Button? _right;

  private int _current;
  private int _max;

  public override void _Ready()
  {
    _allPartsTexture = Global.BookLoader.GetPartsTexture(_coverPart);
    // This is the highest valid index. For example, a 320-pixel-wide strip gives 320/64-1 = 4.
    _max = _allPartsTexture.GetWidth() / 64 - 1;

    _left!.ButtonDown += HandleLeftButtonPressed;
    _right!.ButtonDown += HandleRightButtonPressed;
    
    UpdateTexture();
  }

  public void Load(int currentId)
  {
    _current = currentId;
    UpdateTexture();
  }

  private void HandleRightButtonPressed()
  {
    _current += 1;
    _current = Mathf.Clamp(_current, 0, _max);
    UpdateTexture();
  }

  private void HandleLeftButtonPressed()
  {
    _current -= 1;
    _current = Mathf.Clamp(_current, 0, _max);
    UpdateTexture();
  }

  private void UpdateTexture()
  {
    // Fires on every update, including from _Ready and Load, even when clamping left the index
    // unchanged.
    EmitSignal(SignalName.CoverPartChanged);
    
    var partName = _coverPart switch
    {
      CoverPart.Background => "Background",
      CoverPart.Accent1 => "Accent 1",
      CoverPart.Accent2 => "Title",
      CoverPart.Accent3 => "Accent 3",
      CoverPart.Accent4 => "Accent 4",
      _ => throw new ArgumentOutOfRangeException()
    };

    // The label counts from one, so index 2 with _max 4 reads "(3/5)".
    _label!.Text = $"{partName} ({_current + 1}/{_max + 1})";
  }

  public Texture2D GetTexture()
  {
    return new AtlasTexture
    {
      Atlas = _allPartsTexture,
      Region = new Rect2(_current * 64, 0, 64, 64),
    };
  }

  public void LoadRandom()
  {
    // The integer RandRange includes both ends, so any index from 0 to _max can come out.
    Load(GD.RandRange(0, _max));
  }
}
