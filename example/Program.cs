// The host's part: plays BepInEx loading Netstat and GTFO running a session with a master, on the
// wall clock, and prints the screen once a second. Commands on standard input, one a line: a key
// name (e.g. F7) is pressed on the next frame; "level" starts the expedition; "mark" places the
// local player's nav marker; "quit" (or the end of input) stops.
// dotnet run --project example -- [round-trip ms] [host locomotion interval ms]
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Graphlib;
using Netstat;
using Player;
using SNetwork;
using Steamworks;
using TMPro;
using UnityEngine;

float roundTripMs = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 80;
float hostIntervalMs = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 50;

new Plugin().Load();
Globals.Global.OnAllManagersSetup?.Invoke();
SteamNetworking.RoundTripTime = roundTripMs / 1000f;
SNet_SessionHub.JoinLobby().MasterLocomotionInterval = hostIntervalMs / 1000f;

var commands = new BlockingCollection<string>();
new Thread(() =>
{
    for (string? line; (line = Console.ReadLine()) != null;)
        commands.Add(line.Trim());
    commands.Add("quit");
}) { IsBackground = true }.Start();

var clock = Stopwatch.StartNew();
double lastFrame = 0, nextPrint = 1;
while (true)
{
    while (commands.TryTake(out var command))
    {
        if (command == "quit")
            return;
        if (command == "level")
        {
            GameStateManager.CurrentStateName = eGameStateName.InLevel;
            RundownManager.OnExpeditionGameplayStarted?.Invoke();
        }
        else if (command == "mark")
            GuiManager.AttemptSetPlayerPingStatus(PlayerManager.GetLocalPlayerAgent()!, true, new Vector3(1, 2, 3));
        else if (Enum.TryParse<KeyCode>(command, true, out var key))
            Input.Press(key);
        else
            Console.WriteLine($"Unknown command: {command}");
    }

    double now = clock.Elapsed.TotalSeconds;
    Engine.Frame((float)(now - lastFrame));
    lastFrame = now;
    if (now >= nextPrint)
    {
        nextPrint += 1;
        PrintScreen();
    }
    Thread.Sleep(10);
}

static void PrintScreen()
{
    Console.WriteLine($"--- screen at {Time.time:F1}s ---");
    foreach (var text in UnityEngine.Object.FindObjectsOfType<TMP_Text>().Where(t => t.IsActive() && t.text != ""))
        Console.WriteLine($"{(text is TextMeshPro ? "Details bar" : "Status")}: {Regex.Replace(text.text, "<[^>]*>", "")}");
    foreach (var graph in UnityEngine.Object.FindObjectsOfType<StatGraph>().Where(g => g.gameObject.activeInHierarchy).OrderBy(g => g.RT.anchoredPosition.y))
        Console.WriteLine($"Graph: {graph.Readout}");
    if (GameStateManager.CurrentStateName == eGameStateName.InLevel)
        Console.WriteLine($"Nav marker: {GuiManager.Current.m_playerPings[SNet.LocalPlayer!.PlayerSlotIndex()].m_status}");
}
