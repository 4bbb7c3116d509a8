/*
 * Settings panel that lets the player preview music and sound volume live, and keeps those changes
 * only if they are saved. OpenMenu records the current volumes and loads them and the window mode
 * into the controls. The sliders then send every change straight to SoundPlayer. CloseContext
 * reapplies the recorded volumes, hides the panel and emits OnClosed. SaveSettings first updates
 * the record to the current volumes, so that restore keeps the new values. Fullscreen and keyboard
 * layout changes take effect at once and are not reverted.
 */
using Godot;
using static Godot.DisplayServer;

public partial class SettingsMenu : BControl
{
	[Export]
	private HSlider _musicSlider;

	[Export]
	private HSlider _soundSlider;

	[Export]
	private Button _returnButton;

	[Export]
	private Button _saveButton;

	[Export]
	private CheckButton _fullScreenModeButton;

	[Export]
	private OptionButton _keyboardLayoutButton;

	/// <summary>
	/// Volumes recorded by OpenMenu and SaveSettings. CloseContext restores them, which is what
	/// discards unsaved slider changes.
	/// </summary>
	double _originalMusicVolume;
	double _originalSoundVolume;

	[Signal]
	public delegate void OnClosedEventHandler();

	public override void _Ready()
	{
		// The sliders are zeroed before their ValueChanged handlers are attached, so this does not
		// change any volume.
		_musicSlider.Value = 0;

		_soundSlider.Value = 0;

		_musicSlider.ValueChanged += UpdateMusicVolume;
		_musicSlider.MouseEntered += _musicSlider.GrabFocus;

		_soundSlider.ValueChanged += UpdateSoundVolume;
		_soundSlider.MouseEntered += _soundSlider.GrabFocus;

		_returnButton.ButtonDown += CloseContext;

		_saveButton.ButtonDown += SaveSettings;

		_fullScreenModeButton.Toggled += HandleFullScreenToggle;
        // This is set after Toggled is subscribed, so if it changes the button state,
        // HandleFullScreenToggle also switches the window mode.
        _fullScreenModeButton.ButtonPressed = true;

        _keyboardLayoutButton.ItemSelected += HandleKeyboardLayoutChanged;

		Visible = false;
    }

	private void HandleKeyboardLayoutChanged(long index)
	{
        // The option index is cast straight to the enum, so the item order in the OptionButton
        // must match the KeyboardLayout order.
        UiStateManager.ChangeKeyboardLayout((UiStateManager.KeyboardLayout) index);
    }
	private void HandleFullScreenToggle(bool toggledOn)
	{
		if(toggledOn)
			WindowSetMode(WindowMode.Fullscreen);
		else
            WindowSetMode(WindowMode.Windowed);
    }

    void SaveSettings()
	{
		// The record must be refreshed before CloseContext runs, or closing would restore the
		// volumes from when the menu opened.
		_originalMusicVolume = SoundPlayer.CurrentMusicPercentage;
		_originalSoundVolume = SoundPlayer.CurrentSoundPercentage;

		Global.SaveSettings();

		CloseContext();
	}

	public void CloseContext()
	{
		SoundPlayer.SetMusicVolume(_originalMusicVolume);
		SoundPlayer.SetSoundVolume(_originalSoundVolume);

		Visible = false;

		EmitSignal(SignalName.OnClosed);
	}

	public void OpenMenu()
	{
        Visible = true;

        _fullScreenModeButton.GrabFocus();

        _originalMusicVolume = SoundPlayer.CurrentMusicPercentage;
		_originalSoundVolume = SoundPlayer.CurrentSoundPercentage;

		_musicSlider.Value = _originalMusicVolume;

		_soundSlider.Value = _originalSoundVolume;

		var isFullScreen =  WindowGetMode() == WindowMode.Fullscreen;
		// Keeps the toggle in step with the real window mode, which may have changed since the
		// menu last closed.
		_fullScreenModeButton.SetPressed(isFullScreen);
	}

	public void UpdateMusicVolume(double value)
	{
		SoundPlayer.SetMusicVolume(value);
	}

	public void UpdateSoundVolume(double value)
	{
		SoundPlayer.SetSoundVolume(value);
	}
}
