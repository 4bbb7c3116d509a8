/*
 * One row of a chapter list. It shows a chapter string and turns presses on its three buttons into
 * MoveUp, MoveDown and DeletedChapter signals for a parent to act on.
 */
using Godot;

public partial class ChapterEntry : HBoxContainer
{
  [Signal]
  public delegate void MoveUpEventHandler();

  [Signal]
  public delegate void MoveDownEventHandler();

  [Signal]
  public delegate void DeletedChapterEventHandler();
  
  [Export] private Label? _chapterLabel;
  [Export] private Button? _deleteButton;
  [Export] private Button? _moveUpButton;
  [Export] private Button? _moveDownButton;

  public string Content => _chapterLabel!.Text;

  public override void _Ready()
  {
    _deleteButton!.ButtonDown += () =>
    {
      // The signal goes out before QueueFree, and QueueFree only removes the node at the end of
      // the frame, so listeners still get a live row.
      EmitSignal(SignalName.DeletedChapter);
      QueueFree();
    };
    _moveUpButton!.ButtonDown += () => { EmitSignal(SignalName.MoveUp); };
    _moveDownButton!.ButtonDown += () => { EmitSignal(SignalName.MoveDown); };
  }

  public void Initiate(string chapter)
  {
    _chapterLabel!.Text = chapter;
  }

  public void GrabFocusOnDelete()
  {
    _deleteButton!.GrabFocus();
  }
}
