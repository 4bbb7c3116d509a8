/*
 * Runs the new-book menu, which offers up to two books the shop has not unlocked yet. The first
 * pick is free, and the other option then costs 50. Open picks the candidates, fills both options
 * and registers the menu with UiStateManager. Each option click goes to HandleBookOptionSelected,
 * which uses the shared _freeBookSelected flag to choose between the free and paid paths.
 * CloseContext hides the menu and reports the close one frame later.
 */
using System.Linq;
using Godot;
using Godot.Collections;

public partial class NewBookReleasesMenu : BControl, IUiContext
{
    [Export]
    private Button _okButton;

    [Export]
    private NewBookOption _optionOne;

    [Export]
    private NewBookOption _optionTwo;

    /// <summary>
    /// Set once the free pick is made and cleared by Open, so in each opening the next click takes
    /// the paid path.
    /// </summary>
    private bool _freeBookSelected;

    public override void _Ready()
    {
        _okButton.ButtonDown += CloseContext;
        _optionOne.NewBookOptionClicked += HandleBookOptionSelected;
        _optionTwo.NewBookOptionClicked += HandleBookOptionSelected;
        this.Visible = false;
    }

    private void HandleBookOptionSelected(BookResource bookResource)
    {
        // Matches the book against each option's BookResource, so only the clicked option is
        // disabled. A book matching neither option changes nothing.
        void DisableOption(BookResource book)
        {
            if (_optionOne.BookResource == book)
            {
                _optionOne.Disable();
            }
            else if (_optionTwo.BookResource == book)
            {
                _optionTwo.Disable();
            }
        }

        if (!_freeBookSelected)
        {
            DisableOption(bookResource);
            this.Global.Level.Shop.UnlockBook(bookResource);
            _freeBookSelected = true;

            // The option that was not clicked switches to paid mode and stays selectable.
            if (_optionOne.BookResource == bookResource)
            {
                _optionTwo.ChangeToPay();
            }
            else if (_optionTwo.BookResource == bookResource)
            {
                _optionOne.ChangeToPay();
            }
        }
        else
        {
            // With enough money the purchase closes the menu at once. Without it the method
            // returns early, so focus never moves to the OK button.
            if (Global.Player.HasEnoughMoneyToBuy(50))
            {
                DisableOption(bookResource);
                Global.Player.ReduceMoney(50);
                Global.Level.Shop.UnlockBook(bookResource);
                CloseContext();
            }
            else
            {
                Global.EventBus.EmitSignal(EventBus.SignalName.AccountBalanceChanged, false, false);
                SoundPlayer.Failure();
                return;
            }
        }

        _okButton.GrabFocus();
    }

    public override void _Process(double delta)
    {
        if (Input.IsKeyPressed(Key.F3) && !Visible && Global.IsDevBuild)
        {
            Open();
        }
    }

    public void Open()
    {
        var allBooks = Global.BookLoader.AllBookResources;
        var alreadyUnlocked = Global.Level.Shop.AvailableBookTitles;
        // Books are matched by BookName against the unlocked titles. For example, with five books
        // of which three are already in the shop, two candidates remain.
        var notYetUnlocked = new Array<BookResource>(allBooks.Where(x => !alreadyUnlocked.Contains(x.BookName)));

        // With nothing left to unlock, the menu stays hidden and no UI state is opened.
        if (!notYetUnlocked.Any())
        {
            return;
        }

        UiStateManager.OpenMenu(this, UiStateManager.State.EndOfDayScreen, true);
        Visible = true;
        _freeBookSelected = false;
        var freeBook = notYetUnlocked.PickRandom();
        // Removing the free book keeps the second option from drawing the same book. If it was the
        // only candidate, option two is reset.
        notYetUnlocked.Remove(freeBook);

        if (notYetUnlocked.Any())
        {
            var extraBook = notYetUnlocked.PickRandom();
            _optionTwo.Initiate(extraBook);
        }
        else
        {
            _optionTwo.Reset();
        }

        _optionOne.Initiate(freeBook);
        _optionOne.GrabFocus();
    }

    public async void CloseContext()
    {
        Visible = false;
        await ToSignal(GetTree(), SceneTree.SignalName.ProcessFrame);
        UiStateManager.ClosedMenu();
    }
}
