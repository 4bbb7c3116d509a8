/*
 * Plays the game's audio: one-shot effects through exported players, a three-song loop, tween
 * fades for music and park ambience, and linear volume fractions applied to the "Music" and
 * "Sound" buses. It also hooks Buttons added to the scene tree that have no ButtonDown handler
 * yet, so pressing them plays the click sound. The two volume fractions are stored in a shared
 * save dictionary. Volumes are applied in _Ready and again on load, and loading also starts the
 * song loop.
 */
using Godot;

[ScriptPath("res://Assets/Sound/SoundPlayer.cs")]
public partial class SoundPlayer : Node2D, IDeviceSaveAble
{
	/// <summary>
	/// Linear fractions, not decibels: 0.3 becomes about -10.5 dB on the bus through LinearToDb.
	/// </summary>
	public double CurrentMusicPercentage = 0.3;
	public double CurrentSoundPercentage = 0.5;

	[Export]
	private AudioStreamPlayer _furniturePlaced;
	[Export]
	private AudioStreamPlayer _furnitureDestroyed;
	[Export]
	private AudioStreamPlayer _menuOpened;
	[Export]
	private AudioStreamPlayer _menuClosed;
	[Export]
	private AudioStreamPlayer _dayEnded;
	[Export]
	private AudioStreamPlayer _success;
	[Export]
	private AudioStreamPlayer _failure;
	[Export]
	private AudioStreamPlayer _helpAsked;
	[Export]
	private AudioStreamPlayer _buttonPressed;
	[Export]
	private AudioStreamPlayer _threeSecondAction;
	[Export]
	private AudioStreamPlayer _parkAmbience;
	[Export]
	private AudioStreamPlayer _duckSound;
	[Export]
	private AudioStreamPlayer _groupAdvertisement;
	[Export]
	private AudioStreamPlayer _miniGameMusic;
	[Export]
	private AudioStreamPlayer _increaseInspirationMeter;
	[Export]
	private AudioStreamPlayer _inspirationGained;
	[Export]
	private AudioStreamPlayer _songOne;
	[Export]
	private AudioStreamPlayer _songTwo;
	[Export]
	private AudioStreamPlayer _songThree;

	public override void _EnterTree()
	{
		// Subscribing here catches nodes added to the tree from now on. Buttons that are already
		// in the tree are never passed to the handler.
		GetTree().NodeAdded += HandleNodeAdded;
	}

	public override void _Ready()
	{
		AddToGroup("Persist");

		// Each song's Finished starts the next one, so playback cycles one, two, three, one until
		// something stops it.
		_songOne.Finished += () => { _songTwo.Play(); };
		_songTwo.Finished += () => { _songThree.Play(); };
		_songThree.Finished += () => { _songOne.Play(); };

		SetMusicVolume(CurrentMusicPercentage);
		SetSoundVolume(CurrentSoundPercentage);
	}

	public void StartMusic()
	{
		_songOne.Play();
	}

	public void PauseMusic()
	{
		// Only song one's volume is captured, and all three songs are reset to it after stopping.
		float originalVolume = _songOne.VolumeDb;
		Tween tween = CreateTween();
		// Tweeners run one after another by default, so the three 0.2 s fades take about 0.6 s
		// before the stop callback runs.
		tween.TweenProperty(_songOne, "volume_db", -100, 0.2);
		tween.TweenProperty(_songTwo, "volume_db", -100, 0.2);
		tween.TweenProperty(_songThree, "volume_db", -100, 0.2);
		tween.Chain().TweenCallback(Callable.From(() =>
		{
			_songOne.Stop();
			_songTwo.Stop();
			_songThree.Stop();
			
			_songOne.VolumeDb = originalVolume;
			_songTwo.VolumeDb = originalVolume;
			_songThree.VolumeDb = originalVolume;
		}));
	}

	private void HandleNodeAdded(Node node)
	{
		// Buttons that already have a ButtonDown connection are skipped, so they get no automatic
		// click sound from here.
		if (node is Button button && button.GetSignalConnectionList(BaseButton.SignalName.ButtonDown).Count == 0)
		{
			button.ButtonDown += ButtonPressed;
		}
	}

	public void PlayDuckSound()
	{
		_duckSound.Play();
	}

	public void StartParkAmbience()
	{
		// Starts silent and fades up to 0 dB over one second.
		_parkAmbience.VolumeDb = -100;
		_parkAmbience.Play();
		CreateTween().TweenProperty(_parkAmbience, "volume_db", 0, 1.0);
	}

	public void StopParkAmbience()
	{
		var tween = CreateTween();
		tween.TweenProperty(_parkAmbience, "volume_db", -100, 1.0);
		tween.TweenCallback(Callable.From(() => {
			_parkAmbience.Stop();
			// Left at -100 dB after stopping. StartParkAmbience sets this value again anyway.
			_parkAmbience.VolumeDb = -100;
		}));
	}

	public void StartIncreaseInspirationMeter()
	{
		_increaseInspirationMeter.Play();
	}

	public void InspirationGained()
	{
		_inspirationGained.Play();
	}

	public void ButtonPressed()
	{
		_buttonPressed.Play();
	}

	public void FurniturePlaced()
	{
		_furniturePlaced.Play();
	}

	public void FurnitureDestroyed()
	{
		_furnitureDestroyed.Play();
	}

	public void MenuOpened()
	{
		_menuOpened.Play();
	}

	public void MenuClosed()
	{
		_menuClosed.Play();
	}

	public void DayEnded()
	{
		_dayEnded.Play();
	}

	public void Success()
	{
		_success.Play();
	}

	public void Failure()
	{
		_failure.Play();
	}

	public void HelpAsked()
	{
		_helpAsked.Play();
	}

	public void GroupAdvertisement()
	{
		_groupAdvertisement.Play();
	}

	public void StartThreeSecondAction()
	{
		_threeSecondAction.Play();
	}

	public void StopThreeSecondAction()
	{
		_threeSecondAction.Stop();
	}

	public void StartMiniGameMusic()
	{
		// The old songs fade out over the tween while the mini-game music starts at once.
		PauseMusic();
		_miniGameMusic.Play();
	}

	public void StopMiniGameMusic()
	{
		_miniGameMusic.Stop();
		// Resumes from song one, not from the song that was interrupted.
		StartMusic();
	}

	public void SetMusicVolume(double value)
	{
		CurrentMusicPercentage = value;
        // The bus is looked up by name on every call, and the fraction is converted to decibels.
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Music"), (float)Mathf.LinearToDb(value));
    }

	public void SetSoundVolume(double value)
	{
		CurrentSoundPercentage = value;
        AudioServer.SetBusVolumeDb(AudioServer.GetBusIndex("Sound"), (float)Mathf.LinearToDb(value));
    }

	public void Save(Godot.Collections.Dictionary globalSaveData)
	{
		// Replaces any earlier "SoundSettings" entry.
		globalSaveData["SoundSettings"] = new Godot.Collections.Dictionary() 
		{
			{ "MusicVolume", CurrentMusicPercentage},
			{ "SoundVolume", CurrentSoundPercentage}
		};
	}

	public void LoadSaveData(Godot.Collections.Dictionary globalSaveData)
	{
		// If the key is missing, the current values (the defaults unless changed) are kept. If the
		// key is present, both keys are read.
		if (globalSaveData.ContainsKey("SoundSettings"))
		{
			Godot.Collections.Dictionary device = globalSaveData["SoundSettings"].AsGodotDictionary();
			CurrentMusicPercentage = device["MusicVolume"].AsDouble();
			CurrentSoundPercentage = device["SoundVolume"].AsDouble();
		}

		SetMusicVolume(CurrentMusicPercentage);
		SetSoundVolume(CurrentSoundPercentage);

		_songOne.Play();
	}

	/// <summary>
	/// This parameterless overload does nothing.
	/// </summary>
	public void LoadSaveData() {}
}
