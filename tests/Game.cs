using System;
using System.IO;
using Netstat;
using SNetwork;
using Steamworks;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Netstat.Tests;

/// <summary>The plug-in loaded once, as BepInEx and GTFO load it, in a session with the stand-in master.</summary>
public static class Game
{
    public static readonly string ConfigFile;
    public static readonly StringWriter Log = new();

    static Game()
    {
        // A fresh temp folder as working directory keeps the relative BepInEx path and its cfg
        // private to this test run.
        Environment.CurrentDirectory = Directory.CreateTempSubdirectory("netstat").FullName;
        ConfigFile = Path.Combine("BepInEx", "config", "food.quarafen.gtfo.Netstat.cfg");
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile)!);
        // Written before Load so the plug-in reads it; the unknown graph key "bogus" and the
        // unreadable GraphSize are what PluginTests check.
        File.WriteAllText(ConfigFile, "[UI]\nGraphsInOrder = cstt,bogus,ping\nEnabledGraphs = Ping, CSTT\nDetailsBarData = Ping, STT\nGraphSize = not a size\n");

        var console = Console.Out;
        // Load's console output goes into Log, where PluginTests look for the banner and patch
        // messages.
        Console.SetOut(Log);
        new Plugin().Load();
        Globals.Global.OnAllManagersSetup?.Invoke();
        Console.SetOut(console);
        Rejoin(0.08f);
    }

    /// <summary>
    /// Empty: calling it runs the static constructor before a test.
    /// </summary>
    public static void Init() { }

    /// <summary>Leaves the lobby and joins it again, with the given round-trip time.</summary>
    public static void Rejoin(float roundTrip)
    {
        SNet_SessionHub.Current?.LeaveHub();
        SteamNetworking.RoundTripTime = roundTrip;
        SNet_SessionHub.JoinLobby();
    }

    public static void Run(float seconds)
    {
        // Fixed 10 ms frames, so 3 seconds is about 300 frames; float accumulation can add one.
        for (float t = 0; t < seconds; t += 0.01f)
            Engine.Frame(0.01f);
    }

    /// <summary>Sets PingerType in the cfg and has ConfigMgr read it again.</summary>
    public static void SetPingerType(string type)
    {
        var lines = File.ReadAllLines(ConfigFile);
        File.WriteAllLines(ConfigFile, Array.ConvertAll(lines, l => l.StartsWith("PingerType") ? $"PingerType = {type}" : l));
        Config.ConfigMgr.Init();
    }
}
