/*
 * Holds Netstat's user settings. Init opens the plug-in's .cfg file in the BepInEx config folder,
 * binds each setting with its section, default and description, and keeps the entries it gets
 * back. Each static property reads its entry's current value on every access, so Init must run
 * before any property is read, since the entries are null until then. Any change to a setting
 * raises the file's SettingChanged event, which marks the UI manager dirty when one exists.
 * EnableGraphs is the only setting that code can also write.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using Netstat.UI;
using UnityEngine;

namespace Netstat.Config
{
    public static class ConfigMgr
    {
        private static ConfigFile _config;

        private static ConfigEntry<bool> _debug;
        private static ConfigEntry<NetstatAPI.PingerTypeEnum> _pingerType;
        private static ConfigEntry<bool> _enableGraphs;
        private static ConfigEntry<KeyCode> _graphToggleKey;
        private static ConfigEntry<Vector2> _uiAnchor;
        private static ConfigEntry<Vector2> _uiAnchorOffset;
        private static ConfigEntry<Vector2> _graphSize;
        private static ConfigEntry<string> _graphsInOrder;
        private static ConfigEntry<eNetstatGraph> _enabledGraphs;
        private static ConfigEntry<bool> _detailsBarEnabled;
        private static ConfigEntry<eNetstatData> _detailsBarData;

        public static bool Debug => _debug.Value;
        public static NetstatAPI.PingerTypeEnum PingerType => _pingerType.Value;
        /// <summary>
        /// Writing goes through the config entry, so a changed value is saved and raises
        /// SettingChanged, and the UI is marked dirty just as for any other edit.
        /// </summary>
        public static bool EnableGraphs { get => _enableGraphs.Value; set => _enableGraphs.Value = value; }
        public static KeyCode GraphToggleKey => _graphToggleKey.Value;
        public static Vector2 UIAnchor => _uiAnchor.Value;
        public static Vector2 UIAnchorOffset => _uiAnchorOffset.Value;
        public static Vector2 GraphSize => _graphSize.Value;
        /// <summary>
        /// This is parsed anew on each read: the text is split at commas and each trimmed name is
        /// mapped by StatConfigLib.Str2GraphType, so "ping, rxtx" yields the ping graph type and
        /// then the rxtx one, in the order written.
        /// </summary>
        public static IEnumerable<eNetstatGraph> GraphsInOrder => _graphsInOrder.Value.Split(',').Select(key => StatConfigLib.Str2GraphType(key.Trim()));
        public static eNetstatGraph EnabledGraphs => _enabledGraphs.Value;
        public static bool DetailsBarEnabled => _detailsBarEnabled.Value;
        public static eNetstatData DetailsBarData => _detailsBarData.Value;

        public static void Init()
        {
            // The second argument asks for the file to be written at once if it does not exist
            // yet; values already in the file override the defaults given to Bind below.
            _config = new ConfigFile(Path.Combine(Paths.ConfigPath, $"{Plugin.GUID}.cfg"), true);

            _debug = _config.Bind("General", "Debug", false, "Log debug messages");
            _pingerType = _config.Bind("General", "PingerType", NetstatAPI.PingerTypeEnum.Hybrid,
                "How ping to the host is measured: Chat, Marker (nav marker, in a level only) or Hybrid (chat in the lobby, marker in a level)");

            _enableGraphs = _config.Bind("UI", "EnableGraphs", true, "Show the graphs");
            _graphToggleKey = _config.Bind("UI", "GraphToggleKey", KeyCode.F7, "Key that shows or hides the graphs");
            // These are normalised screen coordinates: (1, 0.5) is the middle of the right edge,
            // and with the default offset of (-120, 0) the graphs sit 120 pixels left of that
            // point.
            _uiAnchor = _config.Bind("UI", "UIAnchor", new Vector2(1f, 0.5f), "Where on the screen the graphs are anchored (0 to 1 on each axis)");
            _uiAnchorOffset = _config.Bind("UI", "UIAnchorOffset", new Vector2(-120f, 0f), "Offset of the graphs from their anchor, in pixels");
            _graphSize = _config.Bind("UI", "GraphSize", new Vector2(200f, 100f), "Size of each graph's plot, in pixels");
            _graphsInOrder = _config.Bind("UI", "GraphsInOrder", "ping,rxtx,rxchan,txchan,cstt",
                "Order of the graphs, a comma list of: ping, rxtx (bytes received and sent), rxchan and txchan (bytes per channel), cstt (client and server tick times)");
            _enabledGraphs = _config.Bind("UI", "EnabledGraphs", eNetstatGraph.Ping | eNetstatGraph.RxTx | eNetstatGraph.RxChan | eNetstatGraph.TxChan | eNetstatGraph.CSTT,
                "Graphs that are shown: Ping, RxTx, RxChan, TxChan, CSTT");
            _detailsBarEnabled = _config.Bind("UI", "DetailsBarEnabled", true, "Show the details bar");
            _detailsBarData = _config.Bind("UI", "DetailsBarData", eNetstatData.Ping | eNetstatData.Rx | eNetstatData.Tx | eNetstatData.STT | eNetstatData.CTT,
                "What the details bar shows: Ping, Rx, Tx, STT, CTT");

            // Every changed setting only marks the UI dirty; the null-conditional skips this while
            // no UIManager instance exists.
            _config.SettingChanged += (_, _) => UIManager.Instance?.SetDirty();
        }
    }
}
