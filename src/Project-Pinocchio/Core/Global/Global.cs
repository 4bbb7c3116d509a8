/*
 * Holds game-wide state and writes saves. SaveGame builds a fresh dictionary from every "Persist"
 * group node that implements ISaveAble, writes it as tab-indented JSON to the path that
 * StaticValues.GetSaveLocation gives for GlobalSaveFileName, and then calls SaveSettings.
 * SaveSettings does the same for IDeviceSaveAble nodes, adds window state and the save name, and
 * writes a separate device file.
 */
using Godot;
using System;
using System.Linq;

public partial class Global : Node2D
{
	[Export]
	public BookLoader BookLoader;
	[Export]
	public EventBus EventBus;

	public MainLevel Level;
	public Godot.Collections.Dictionary GlobalSaveData;
	public Godot.Collections.Dictionary DeviceSaveData;

	public bool IsDemo = StaticValues.IsDemo;
	public bool IsOffSteam;
	public bool IsDevBuild;
	public bool IsSteamActive;
	public string PlayerSteamName = "Me";

	public Player Player;

	public bool IsExistingSave
	{
		get
		{
			// With no save data built or assigned, there is no existing save.
			if (GlobalSaveData == null) return false;
			return GlobalSaveData.TryGetValue("IsExistingSave", out var save) && save.AsBool();
		}
	}

	public string GlobalSaveFileName { get; internal set; }
	public bool NeedLoadMigrationForPointOne { get; internal set; }

	public override void _Ready()
	{
		IsDevBuild = OS.IsDebugBuild();
	}

	public void SetLevel(MainLevel newLevel)
	{
		Level = newLevel;
	}

	public void Save(Godot.Collections.Dictionary globalSaveData)
	{
	}

	public void LoadSaveData(Godot.Collections.Dictionary saveData)
	{
	}

	public void SaveGame()
	{
		EventBus.EmitSignal(EventBus.SignalName.GameSavingStarted);
		// A new dictionary on each save keeps keys from an earlier save from carrying over.
		GlobalSaveData = new Godot.Collections.Dictionary();
		GlobalSaveData.Add("IsExistingSave", true);
		GlobalSaveData.Add("Version", StaticValues.VersionNumber);

		var nodes = GetTree().GetNodesInGroup("Persist").ToList();
		foreach (var node in nodes)
		{
			// Nodes without ISaveAble are skipped here; SaveSettings collects the device side.
			if (node is not ISaveAble saveable) continue;
			saveable.Save(GlobalSaveData);
		}

		using var dirAccess = DirAccess.Open("user://");
		// Creates the save folder if it is missing, so opening the file for writing can succeed.
		dirAccess.MakeDirRecursive(StaticValues.SaveFolder);
		var json = Json.Stringify(GlobalSaveData, "\t");

		var file = FileAccess.Open(StaticValues.GetSaveLocation(GlobalSaveFileName), FileAccess.ModeFlags.Write);
		file.StoreString(json);
		file.Close();

		SaveSettings();
	}

	public void SaveSettings()
	{
		var deviceSave = new Godot.Collections.Dictionary();
		var nodes = GetTree().GetNodesInGroup("Persist").ToList();
		foreach (var node in nodes)
		{
			if (node is not IDeviceSaveAble saveable) continue;
			saveable.Save(deviceSave);
		}

		var isFullscreen = DisplayServer.WindowGetMode() == DisplayServer.WindowMode.Fullscreen;
		deviceSave.Add("isFullScreen", isFullscreen);
		// Records which save file was written last.
		deviceSave.Add("LastSave", GlobalSaveFileName);

		var json = Json.Stringify(deviceSave, "\t");

		var file = FileAccess.Open(StaticValues.DeviceSaveLocation, FileAccess.ModeFlags.Write);
		file.StoreString(json);
		file.Close();
	}
}
