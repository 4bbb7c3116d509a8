/*
 * In demo builds, pops up a note once a book sale leaves the demo completed, registering it with
 * UiStateManager; closing hides it, reports the menu closed, and frees it.
 */
using Godot;

public partial class DemoNote : BControl, IUiContext
{
    [Export] private Button _closeButton = null!;

    public override void _Ready()
    {
        if (!Global.IsDemo)
        {
            // Returning here skips both subscriptions, so outside demo mode the note never reacts.
            QueueFree();
            return;
        }

        Global.EventBus.BookSold += HandleBookSold;

        _closeButton.ButtonDown += CloseContext;
    }

    private void HandleBookSold(BookResource book, int price)
    {
        if (Global.Player.GenreOverview.IsDemoCompleted())
        {
            Visible = true;
            UiStateManager.OpenMenu(this, UiStateManager.State.DemoNote, true);
        }
    }

    public void CloseContext()
    {
        Visible = false;
        UiStateManager.ClosedMenu();

        QueueFree();
    }
}
