/*
 * Runs the pause menu, which starts hidden and opens when UiStateManager raises OpenInGameMenu.
 * Opening plays a horizontal pop tween, pauses the scene tree and registers this menu as the
 * current UI context. The settings and controls submenus hide the main panel while they are open,
 * and their OnClosed events show it again and return focus to the button that opened them.
 * CloseContext closes a visible submenu first and only closes the menu itself when neither submenu
 * is showing. Demo builds disable saving; full builds free the demo container instead.
 */
using Godot;
using GodotSteam;

public partial class InGameMenu : BControl, IUiContext
{
    [Export] private PanelContainer _menuContainer;
    [Export] private Button _saveButton;
    [Export] private Button _continueButton;
    [Export] private Button _settingsButton;
    [Export] private Button _controlsButton;
    [Export] private Button _quitButton;
    [Export] private SettingsMenu _settingsMenu;
    [Export] private ControlsMenu _controlsMenu;
    [Export] private LinkButton _steamLink;
    [Export] private Control _demoContainer;

    public override void _Ready()
    {
        _saveButton.ButtonDown += SaveGame;
        _continueButton.ButtonDown += ContinueGame;
        _settingsButton.ButtonDown += OpenSettingsMenu;
        _controlsButton.ButtonDown += OpenControlsMenu;
        _quitButton.ButtonDown += QuitGame;

        Visible = false;
        UiStateManager.OpenInGameMenu += OpenMenu;
        // Centers the pivot so scale changes grow from the middle; OpenMenu sets it again because
        // the panel's size may have changed since then.
        _menuContainer.PivotOffset = _menuContainer.Size / 2;

        _settingsMenu.OnClosed += HandleSettingsClosed;
        _controlsMenu.OnClosed += HandleControlsClosed;
        _steamLink.ButtonDown += HandleSteamLink;
        if (Global.IsDemo)
        {
            _saveButton.Disabled = true;
            _saveButton.Text = "Save Game (Disabled in Demo)";
        }
        else
        {
            _demoContainer.QueueFree();
        }
    }

    private void HandleSteamLink()
    {
        Steam.ActivateGameOverlayToStore(StaticValues.MainGameAppId);
    }

    private void OpenControlsMenu()
    {
        _controlsMenu.OpenMenu();
        _menuContainer.Visible = false;
    }

    private void HandleSettingsClosed()
    {
        _menuContainer.Visible = true;
        _settingsButton.GrabFocus();
    }

    private void HandleControlsClosed()
    {
        _menuContainer.Visible = true;
        _controlsButton.GrabFocus();
    }

    private void OpenSettingsMenu()
    {
        _settingsMenu.OpenMenu();
        _menuContainer.Visible = false;
    }

    public void OpenMenu()
    {
        Visible = true;
        _menuContainer.PivotOffset = _menuContainer.Size / 2;
        _menuContainer.Scale = new Vector2(0.5f, 1);
        var tween = CreateTween();
        // Width goes from 0.5 to 1.2 and back to 1 over 0.2 s in total, an overshoot pop with the
        // height fixed.
        tween.Chain().TweenProperty(_menuContainer, "scale", new Vector2(1.2f, 1), 0.1f);
        tween.Chain().TweenProperty(_menuContainer, "scale", new Vector2(1, 1), 0.1f);

        UiStateManager.OpenMenu(this, UiStateManager.State.InGameMenu, true);
        GetTree().Paused = true;
        // Deferred so focus is taken at the end of the frame, after the visibility change above.
        _continueButton.CallDeferred("grab_focus");
    }

    public void CloseContext()
    {
        // Back or escape steps out one level, so a submenu closes before the whole menu does.
        if (_settingsMenu.Visible)
        {
            _settingsMenu.CloseContext();
        }
        else if (_controlsMenu.Visible)
        {
            _controlsMenu.CloseContext();
        }
        else
        {
            Visible = false;
            GetTree().Paused = false;
            UiStateManager.ClosedMenu();
        }
    }

    public void SaveGame()
    {
        Global.SaveGame();
    }

    public void ContinueGame()
    {
        Visible = false;
        GetTree().Paused = false;
        // ClosedMenu is deferred here, while CloseContext calls it directly.
        UiStateManager.CallDeferred(UiStateManager.MethodName.ClosedMenu);
    }

    public void QuitGame()
    {
        GetTree().Quit();
    }

}
