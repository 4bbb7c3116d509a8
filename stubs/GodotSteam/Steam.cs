// Stand-in for the GodotSteam plug-in (Steam's sign-in, store and stats service), which no
// package serves. Only the members the game calls: init always succeeds, stats and achievements
// are kept in memory (a new achievement is printed), the persona name comes from PINOCCHIO_STEAM_NAME
// or the login name, and the store overlay only prints that it would open.
using System;
using System.Collections.Generic;
using Godot;

namespace GodotSteam;

public enum SteamInitStatus
{
    SteamworksActive = 0,
    SteamworksFailedToInitialize = 1,
    SteamworksCannotInitialize = 2
}

public class SteamInitResult
{
    public SteamInitStatus Status { get; init; }
    public string Verbal { get; init; } = string.Empty;
}

public static class Steam
{
    private const ulong LocalSteamId = 76561197960265729;
    private static readonly Dictionary<string, int> Stats = new();
    private static readonly HashSet<string> Achievements = new();

    /// <summary>Raised once, on the first process frame after SteamInit, as the embedded callbacks would.</summary>
    public static event Action<long, long, long> CurrentStatsReceived;

    public static SteamInitResult SteamInit(bool retrieveStats = true)
    {
        CurrentStatsReceived = null;
        if (retrieveStats && Engine.GetMainLoop() is SceneTree tree)
        {
            void RaiseStatsReceived()
            {
                tree.ProcessFrame -= RaiseStatsReceived;
                long.TryParse(OS.GetEnvironment("SteamAppId"), out var appId);
                CurrentStatsReceived?.Invoke(appId, 1, (long)LocalSteamId);
            }
            tree.ProcessFrame += RaiseStatsReceived;
        }
        return new SteamInitResult { Status = SteamInitStatus.SteamworksActive, Verbal = "Steamworks active." };
    }

    public static bool IsSteamRunning() => true;

    public static ulong GetSteamID() => LocalSteamId;

    public static string GetFriendPersonaName(ulong steamId)
    {
        var name = System.Environment.GetEnvironmentVariable("PINOCCHIO_STEAM_NAME");
        return string.IsNullOrEmpty(name) ? System.Environment.UserName : name;
    }

    public static int GetStatInt(string statName) => Stats.GetValueOrDefault(statName);

    public static bool SetStatInt(string statName, int value)
    {
        Stats[statName] = value;
        return true;
    }

    public static bool StoreStats() => true;

    public static bool SetAchievement(string achievementName)
    {
        if (Achievements.Add(achievementName)) GD.Print($"Steam: achievement {achievementName} set");
        return true;
    }

    public static void ActivateGameOverlayToStore(long appId = 0)
    {
        GD.Print($"Steam overlay: would open the store page of app {appId}");
    }
}
