/*
 * Runs the game's main menu. On ready it wires up the buttons and submenus and reads the device
 * settings JSON if it exists, which sets the window mode and sound. It then shows either Continue
 * or Start New Game, depending on whether the last save file still exists. Settings, credits and
 * save selection each hide the button container while open, and their close handlers show it again
 * and restore focus. Loading a game reads the save JSON into Global and sets a migration flag from
 * its version. It then starts the scene transition and frees this menu.
 */
using Godot;
using GodotSteam;
using System;

public partial class MainMenu : BControl
{
	[Export] private Button _startNewGameButton;
	[Export] private Button _continueGameButton;
	[Export] private Button _playButton;
	[Export] private Button _settingsButton;
	[Export] private Button _quitButton;
	[Export] private Control _buttonContainer;

	[Export] private PackedScene _mainLevel;
	[Export] private SceneTransition _sceneTransition;
	[Export] private SettingsMenu _settingsMenu;
	[Export] private GameSaveSelection _gameSaveSelection;
	[Export] private Button _creditsButton;
	[Export] private CreditsMenu _credits;

	[Export] private Control _demoContainer;
	[Export] private LinkButton _steamLink;

	[Export] private Label _versionLabel;
	
	public override void _Ready()
	{
		_settingsMenu.OnClosed += HandleSettingsClosed;
		_settingsButton.ButtonDown += OpenSettings;
		
		_startNewGameButton.ButtonDown += StartButtonPressed;
		_continueGameButton.ButtonDown += LoadLastSaveGame;
		_quitButton.ButtonDown += QuitButtonPressed;
		_startNewGameButton.GrabFocus();

		_playButton.ButtonDown += HandlePlayButton;
		
		_gameSaveSelection.OnClosed += HandleGameSelectionClosed;
		_gameSaveSelection.SaveSelected += LoadGame;

		// Both entry buttons start hidden, and the branches below make exactly one visible and
		// focused.
		_continueGameButton.Visible = false;
		_startNewGameButton.Visible = false;
		
		var soundPlayer = GetNode<SoundPlayer>("/root/SoundPlayer");

		// StartMusic is called only when no device settings file exists; otherwise the sound
		// player receives the saved data instead.
		if (FileAccess.FileExists(StaticValues.DeviceSaveLocation))
		{
			this.Global.DeviceSaveData = GetDeviceSettings();
			
			// Expects the settings to hold an "isFullScreen" boolean.
			DisplayServer.WindowSetMode((bool)this.Global.DeviceSaveData["isFullScreen"] ? DisplayServer.WindowMode.Fullscreen : DisplayServer.WindowMode.Windowed);
			
			soundPlayer.LoadSaveData(this.Global.DeviceSaveData);
			
			if (this.Global.DeviceSaveData.ContainsKey("LastSave"))
			{
				// The stored save name is turned into a path, and Continue is offered only if that
				// file is still on disk.
				var doesFileExist = FileAccess.FileExists(StaticValues.GetSaveLocation((string)this.Global.DeviceSaveData["LastSave"]));
				if (doesFileExist)
				{
					_continueGameButton.Visible = doesFileExist;
					_continueGameButton.Visible = true;
					_continueGameButton.GrabFocus();
				}
				else
				{
					_startNewGameButton.Visible = true;
					_startNewGameButton.GrabFocus();
				}
			}
			else
			{
				_startNewGameButton.Visible = true;
				_startNewGameButton.GrabFocus();
			}
		}
		else
		{
			_startNewGameButton.Visible = true;
			_startNewGameButton.GrabFocus();
			soundPlayer.StartMusic();
		}
		
		_credits.OnClosed += HandleCreditsClosed;
		_creditsButton.ButtonDown += OpenCredits;
		_demoContainer.Visible = this.Global.IsDemo;
		_steamLink.ButtonDown += HandleSteamLink;

		_versionLabel.Text = "Version " + StaticValues.VersionNumber;
	}

	private void HandleGameSelectionClosed()
	{
		// DeviceSaveData is null-checked because no device settings file may have been read; in
		// that case the Continue button keeps its current visibility.
		if (this.Global.DeviceSaveData?.ContainsKey("LastSave") == true)
		{
			var doesFileExist = FileAccess.FileExists(StaticValues.GetSaveLocation((string)this.Global.DeviceSaveData["LastSave"]));
			_continueGameButton.Visible = doesFileExist;
		}
		_buttonContainer.Visible = true;
		_playButton.GrabFocus();
	}

	/// <summary>
	/// Hides the main buttons while the save list is open; HandleGameSelectionClosed shows them
	/// again.
	/// </summary>
	private void HandlePlayButton()
	{
		_buttonContainer.Visible = false;
		_gameSaveSelection.Open();
	}

	private void HandleSteamLink()
	{
		Steam.ActivateGameOverlayToStore(StaticValues.MainGameAppId);
	}

	private void HandleCreditsClosed()
	{
		_buttonContainer.Visible = true;
		_creditsButton.GrabFocus();
	}
	
	private void OpenCredits()
	{
		_buttonContainer.Visible = false;
		_credits.OpenMenu();
	}

	private void HandleSettingsClosed()
	{
		_buttonContainer.Visible = true;
		_settingsButton.GrabFocus();
	}

	private void OpenSettings()
	{
		_buttonContainer.Visible = false;
		_settingsMenu.OpenMenu();
	}

	/// <summary>
	/// Reads the whole save file as text and parses it as JSON into a dictionary.
	/// </summary>
	private Godot.Collections.Dictionary GetCurrentSave(string file)
	{
		var saveGame = FileAccess.Open(StaticValues.GetSaveLocation(file), FileAccess.ModeFlags.Read);
		var text = saveGame.GetAsText();
		
		saveGame.Close();

		return Json.ParseString(text).AsGodotDictionary();
	}

	private Godot.Collections.Dictionary GetDeviceSettings()
	{
		var saveGame = FileAccess.Open(StaticValues.DeviceSaveLocation, FileAccess.ModeFlags.Read);
		var text = saveGame.GetAsText();
		
		saveGame.Close();
		
		return Json.ParseString(text).AsGodotDictionary();
	}
	
	private void StartButtonPressed()
	{
		_gameSaveSelection.StartNewGame();
	}

	public void LoadLastSaveGame()
	{
		// Does nothing when no last save name is recorded.
		if (this.Global.DeviceSaveData.ContainsKey("LastSave"))
		{
			string file = (string)this.Global.DeviceSaveData["LastSave"];
			
			LoadGame(file, false);
		}
	}
	
	/// <summary>
	/// When isNewGame is true, no file is read and Global's save data is left as it is, so only the
	/// transition runs.
	/// </summary>
	private void LoadGame(string file, bool isNewGame)
	{
		var global = GetNode<Global>("/root/Global");
		if (!isNewGame)
		{
			global.GlobalSaveData = GetCurrentSave(file);

			global.GlobalSaveFileName = file;
			
			if (global.GlobalSaveData.ContainsKey("Version"))
			{
				string version = (string)global.GlobalSaveData["Version"];
				// Saves with one of these version strings, or with no Version key at all, set
				// NeedLoadMigrationForPointOne to true; any other version sets it to false.
				if (version == "1.0" || version == "1.0.1" || version == "1.0.2" || version == "1.1-beta")
				{
					global.NeedLoadMigrationForPointOne = true;
				}
				else
				{
					global.NeedLoadMigrationForPointOne = false;
				}
			}
			else
			{
				global.NeedLoadMigrationForPointOne = true;
			}
		}
		
		// The menu is hidden when the transition starts and removed from the tree once it
		// completes.
		_sceneTransition.StartTransition(_mainLevel);
		_sceneTransition.TransitionStarted += () => Visible = false;
		_sceneTransition.TransitionCompleted += QueueFree;
	}

	private void QuitButtonPressed()
	{
		GetTree().Quit();
	}
}
