/*
 * These tests check what loading the plug-in leaves behind: the startup log, a single instance of
 * each behaviour, and the config file. The config file is rewritten with every setting, and bad
 * values are kept where they stand or fall back to defaults. They also check graph key lookup, the
 * overlay's graphs and details bar, and the graph toggle key. The cfg is the one Game writes
 * before loading, with mixed case, an unknown graph key and an unreadable size.
 */
using System.IO;
using System.Linq;
using Graphlib;
using Netstat.Config;
using Netstat.Telemetry;
using Netstat.UI;
using TMPro;
using UnityEngine;
using Xunit;

namespace Netstat.Tests;

public class PluginTests
{
    public PluginTests() => Game.Init();

    [Fact]
    public void LoadPatchesAndAddsTheBehavioursOnManagersSetup()
    {
        Assert.Contains("Netstat [food.quarafen.gtfo.Netstat @ 1.1.0]", Game.Log.ToString());
        Assert.Contains("Finished Patching", Game.Log.ToString());
        // The managers-setup hook runs once, so each behaviour exists exactly once.
        Assert.Single(Object.FindObjectsOfType<UIManager>());
        Assert.Single(Object.FindObjectsOfType<SteamP2P>());
        Assert.Single(Object.FindObjectsOfType<TickTimer>());
    }

    [Fact]
    public void ConfigFileIsReadAndWrittenWithEverySetting()
    {
        // The initial file held only four UI keys, so finding all eleven shows the file was
        // written back with every setting.
        var cfg = File.ReadAllText(Game.ConfigFile);
        foreach (var key in new[] { "Debug", "PingerType", "EnableGraphs", "GraphToggleKey", "UIAnchor", "UIAnchorOffset", "GraphSize", "GraphsInOrder", "EnabledGraphs", "DetailsBarEnabled", "DetailsBarData" })
            Assert.Contains($"\n{key} = ", cfg);
        Assert.Contains("GraphsInOrder = cstt,bogus,ping", cfg);
        // Keys are matched without case. The unknown "bogus" becomes the enum's default in its own
        // place, so the order of the others is kept.
        Assert.Equal(new[] { eNetstatGraph.CSTT, default, eNetstatGraph.Ping }, ConfigMgr.GraphsInOrder);
        // An unreadable value falls back to the default, with a warning:
        Assert.Equal(200f, ConfigMgr.GraphSize.x);
        Assert.Contains("\"UI.GraphSize\" could not be parsed", Game.Log.ToString());
    }

    [Fact]
    public void GraphKeysParseAndUnknownOnesHaveNoGraph()
    {
        // "txchan" resolves to a graph whose first source is the SC channel.
        Assert.True(StatConfigLib.TryGet("txchan", out var conf));
        Assert.Equal("Tx SC", conf.Sources[0].Label);
        Assert.Equal(default, StatConfigLib.Str2GraphType("bogus"));
        Assert.False(StatConfigLib.TryGet("bogus", out _));
    }

    [Fact]
    public void OverlayShowsTheEnabledGraphsInOrderAndTheDetailsBar()
    {
        // One second of frames gives the graphs and the details bar values to show.
        Game.Run(1f);
        var graphs = Object.FindObjectsOfType<StatGraph>().Where(g => g.gameObject.activeInHierarchy).OrderBy(g => g.RT.anchoredPosition.y).ToList();
        Assert.Equal(2, graphs.Count);
        // EnabledGraphs lists Ping first, yet CSTT comes first, because GraphsInOrder decides the
        // order.
        Assert.StartsWith("CTT ", graphs[0].Readout);
        Assert.Matches(@"^Ping \d+ms$", graphs[1].Readout);
        // The only TextMeshPro is the details bar, showing Ping and STT as DetailsBarData asks.
        Assert.Matches(@"^Ping \d+ms \| STT \d+ms$", Object.FindObjectsOfType<TextMeshPro>().Single().text);
    }

    [Fact]
    public void ToggleKeyIsBlockedInChatAndFocusStatesAndSavesTheSetting()
    {
        bool before = ConfigMgr.EnableGraphs;
        // F7 is ignored while chatting and in the FPS_Scan focus state, so neither press may
        // change the setting.
        PlayerChatManager.InChatMode = true;
        Input.Press(KeyCode.F7);
        Game.Run(0.02f);
        PlayerChatManager.InChatMode = false;
        FocusStateManager.Current.m_currentState = eFocusState.FPS_Scan;
        Input.Press(KeyCode.F7);
        Game.Run(0.02f);
        FocusStateManager.Current.m_currentState = eFocusState.FPS;
        Assert.Equal(before, ConfigMgr.EnableGraphs);

        // In plain FPS, F7 flips the setting, saves it to the cfg in lowercase, and shows or hides
        // the graphs to match.
        Input.Press(KeyCode.F7);
        Game.Run(0.02f);
        Assert.Equal(!before, ConfigMgr.EnableGraphs);
        Assert.Contains($"EnableGraphs = {(!before).ToString().ToLower()}", File.ReadAllText(Game.ConfigFile));
        Assert.NotEqual(before, Object.FindObjectsOfType<StatGraph>().Any(g => g.gameObject.activeInHierarchy));

        // A second press restores the setting for the tests that follow.
        Input.Press(KeyCode.F7);
        Game.Run(0.02f);
        Assert.Equal(before, ConfigMgr.EnableGraphs);
    }
}
