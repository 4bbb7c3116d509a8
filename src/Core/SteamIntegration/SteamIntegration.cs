/*
 * Connects to Steam at startup and mirrors per-genre completion stats. Unless Global marks the
 * game as off Steam, _Ready initialises Steamworks, sets Global.IsSteamActive, stores the player's
 * persona name and listens for CurrentStatsReceived. The handler for that event reads each stat
 * into the Stats dictionary. HandleBook later writes a genre's sold count both to that dictionary
 * and to Steam, then stores it.
 */
using Godot;
using GodotSteam;
using System;
using System.Collections.Generic;

public partial class SteamIntegration : BNode
{
	/// <summary>
	/// Read once when the node is built, so StaticValues.IsDemo must be set before then. Field
	/// initializers run before the constructor body, so the environment variable gets this value.
	/// </summary>
	private uint AppId = StaticValues.CurrentAppId;

	//stats go here, so far only handling book export levels
	private const string fantasy = "fantasy_completion";
	private const string scifi = "scifi_completion";
	private const string nonFic = "non_fic_completion";
	private const string romance = "romance_completion";
	private const string thriller = "thriller_completion";
	public Godot.Collections.Dictionary Stats = new Godot.Collections.Dictionary()
	{
		{fantasy, 0},
		{scifi, 0},
		{nonFic, 0},
		{romance, 0},
		{thriller, 0},
	};

	public SteamIntegration() => 
		OS.SetEnvironment("SteamAppId", AppId.ToString());  //need to do this so it doesnt crash on testing builds

    public override void _EnterTree()
    {
    }

    public override void _Ready()
	{
		if(Global.IsOffSteam)
			return;

		SteamInitResult initResult = Steam.SteamInit(true);
		if(initResult.Status != SteamInitStatus.SteamworksActive)
		{
			GD.Print($"Steam init error {initResult.Status}");
			return;
		}

		if(! Steam.IsSteamRunning())
		{
			GD.Print($"Steam is not running.");
			return;
		}

		Global.IsSteamActive = true;

		var steamId = Steam.GetSteamID();
		Global.PlayerSteamName = Steam.GetFriendPersonaName(steamId);

		Steam.CurrentStatsReceived += HandleStatsReceived;
    }

    /// <summary>
    /// Stats are refreshed only for a result of 1 for this app and the signed-in user. A failed
    /// result is printed, and other apps or users are silently ignored.
    /// </summary>
    private void HandleStatsReceived(long gameId, long result, long userId)
    {
		if(result != 1)
		{
			GD.Print($"steam getting current stats error {result}");
			return;
		}

		if(gameId != AppId)
			return;

		if(userId != (long)Steam.GetSteamID())
			return;

		//loads complete stat hash
		LoadStats();
    }

    private void LoadStats()
	{
		// Overwrites each existing key with Steam's current integer value for that stat name. No
		// keys are added.
		foreach(var nameObject in Stats.Keys)
		{
			var name = nameObject.AsString();
			var value = Steam.GetStatInt(name);
			
			Stats[name] = value;
        }

		GD.Print($"Steam Stats Loaded");
	}

	//keyed off Book.Genre enum
	internal void HandleBook(BookResource book, int booksSoldCount)
	{
		// This checks Global.IsDemo, not StaticValues.IsDemo.
		if(Global.IsDemo ||  Global.IsOffSteam || ! Global.IsSteamActive)
			return;//steam stats only for main game

		var genre = book.Genre;

		// A genre without a stat name throws ArgumentException instead of returning.
		var statName = genre switch
		{
			Book.Genre.Fantasy => fantasy,
			Book.Genre.SciFi => scifi,
			Book.Genre.NonFiction => nonFic,
			Book.Genre.Romance => romance,
			Book.Genre.Thriller => thriller,
			_=> throw new ArgumentException("missing genre"),
        };

		// The local copy is updated before Steam is called, so it keeps the new count even if
		// setting or storing fails.
		Stats[statName] = booksSoldCount;

		var storeResult = Steam.SetStatInt(statName, booksSoldCount);
		if(! storeResult)
		{
			GD.Print("set stat error");
			return;
		}

		var saveResult = Steam.StoreStats();
		if(!saveResult)
		{
			GD.Print("store stat error");
            return;
        }


		GD.Print("Updated stat");
	}
}
