/*
 * Tracks which UI screen is open and which input device the player last used, and reports both
 * through Godot signals. OpenMenu records the open context and state and can pause the tree.
 * Escape either opens the in-game menu or asks the current context to close. ClosedMenu returns to
 * None, unpauses the tree and emits UiIsFree on the event bus, which ForceCloseOpenMenu waits for.
 * Each input event updates the last-used device, and a switch is applied only when it differs from
 * the active one.
 */
using Godot;
using System.Threading.Tasks;

public partial class UiStateManager : BNode
{
    [Signal]
    public delegate void OpenInGameMenuEventHandler();
    [Signal]
    public delegate void HideAllUiEventHandler();
    [Signal]
    public delegate void ShowAllUiEventHandler();

    [Signal]
    public delegate void InputChangedEventHandler(InputDevice newInputDevice);
    public enum InputDevice
    {
        KeyboardMouse,
        Gamepad
    }
    public KeyboardLayout CurrentKeyboardLayout { get; private set; }
    public enum KeyboardLayout
    {
        Qwerty,
        Azerty
    }
    public State CurrentState;
    public IUiContext CurrentContext;
    public InputDevice ActiveInputDevice;
    private InputDevice _lastInputDevice;
    public enum State
    {
        None,
        InGameMenu,
        FurniturePlacer,
        FurniturePlacerMenu,
        FurnitureDemolition,
        ManagementMenu,
        ShelfMenu,
        EndOfDayScreen,
        CharacterCreator,
        CleaningScreen,
        Dialog,
        GenreOverview,
        DemoNote,
        SellScreen,
        UnlockingFurnitureMenu,
        CustomerChatWindow,
        WorkstationMenu,
        UpgradesMenu,
        VoombaMenu,
        UpdateNotes,
    }


    /// <summary>
    /// Watches every node added to the tree from now on, so buttons and canvas layers created later
    /// are adjusted as they appear.
    /// </summary>
    public override void _EnterTree()
    {
        GetTree().NodeAdded += HandleNodeAdded;
    }

    private void HandleNodeAdded(Node node)
    {
        // Only buttons with no MouseEntered handler get hover-to-focus, so a button that already
        // has its own handler keeps it.
        if (node is Button button && button.GetSignalConnectionList(Control.SignalName.MouseEntered).Count == 0)
        {
            ((Control)button).MouseEntered += ((Control)button).GrabFocus;
        }

        // Canvas layers keep processing while OpenMenu has the tree paused.
        if (node is CanvasLayer layer)
            layer.ProcessMode = ProcessModeEnum.Always;
    }

    private void HandleSwitch()
    {
        ActiveInputDevice = _lastInputDevice;
        EmitSignal(SignalName.InputChanged, (int)ActiveInputDevice);

        // The cursor is shown for keyboard and mouse and hidden for a gamepad.
        Input.MouseMode = ActiveInputDevice == InputDevice.KeyboardMouse ? Input.MouseModeEnum.Visible : Input.MouseModeEnum.Hidden;
    }

    public override void _Input(InputEvent @event)
    {
        // Escape opens the in-game menu only from None, and this sets no context; from any other
        // state a set context is asked to close.
        if (@event.IsActionPressed("escape") && CurrentState == State.None)
        {
            CurrentState = State.InGameMenu;
            EmitSignal(SignalName.OpenInGameMenu);
        }
        else if (@event.IsActionPressed("escape") && CurrentState != State.None)
        {
            CurrentContext?.CloseContext();
        }

        if (@event is InputEventKey or InputEventMouse)
        {
            _lastInputDevice = InputDevice.KeyboardMouse;
        }
        else if (@event is InputEventJoypadButton or InputEventJoypadMotion { AxisValue: > 0.5f or < -0.5f })
        {
            _lastInputDevice = InputDevice.Gamepad;
        }

        // Comparing first means InputChanged fires once per device change, not on every event.
        if (_lastInputDevice != ActiveInputDevice)
            HandleSwitch();
    }

    #region Functions to call
    public void ChangeKeyboardLayout(KeyboardLayout newLayout)
    {
        CurrentKeyboardLayout = newLayout;
        EmitSignal(SignalName.InputChanged, (int)ActiveInputDevice); // Yes this is intentionally input device, not the layout
    }

    /// <summary>
    /// Pausing is on by default; OpenDialog passes false so the tree keeps running.
    /// </summary>
    public void OpenMenu(IUiContext context, State state, bool shouldPause = true)
    {
        switch (state)
        {
            // Don't play sound when opening cleaning or the furniture placer
            case State.CleaningScreen:
            case State.FurniturePlacer:
            case State.Dialog:
                break;
            default:
                SoundPlayer.MenuOpened();
                break;
        }
        CurrentContext = context;
        CurrentState = state;
        // Pause follows the argument, so opening an unpaused menu over a paused one unpauses the
        // tree.
        GetTree().Paused = shouldPause;
    }

    public void FinishedConversation()
    {
        ClosedMenu();
        EmitSignal(SignalName.ShowAllUi);
    }

    public async Task ForceCloseOpenMenu()
    {
        // Returns at once when nothing is open; otherwise it waits for the next UiIsFree, which
        // ClosedMenu emits.
        if (CurrentContext != null && CurrentState != State.None)
        {
            CurrentContext?.CloseContext();
            await ToSignal(Global.EventBus, EventBus.SignalName.UiIsFree);
        }
    }

    public void ClosedMenu()
    {
        // This reads the state before it is reset below, so the sound check must stay first.
        if (CurrentState != State.FurniturePlacer && CurrentState != State.CleaningScreen) // no sound when closing cleaning
            SoundPlayer.MenuClosed();

        CurrentState = State.None;
        CurrentContext = null;
        GetTree().Paused = false;
        Global.EventBus.EmitSignal(EventBus.SignalName.UiIsFree);
    }

    public bool CanPlayerMove()
    {
        // Furniture placement is the only open state that still lets the player move.
        return CurrentState == State.None || CurrentState == State.FurniturePlacer;
    }

    public void OpenDialog(DialogManager dialogManager)
    {
        OpenMenu(dialogManager, State.Dialog, false);
    }
    #endregion

}
