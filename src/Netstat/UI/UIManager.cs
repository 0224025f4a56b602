/*
 * Draws the netstat overlay as a singleton MonoBehaviour that owns a screen-space canvas scaled
 * against a 2560×1440 reference. On Awake it builds a root layer holding one graph per
 * eNetstatGraph value that StatConfigLib can configure, plus a details text below the graphs and a
 * details bar attached to the player status HUD. Each frame Update handles the toggle key, matches
 * the layer and bar visibility to config, applies a pending relayout requested through SetDirty,
 * then rewrites both texts. _graphDict keeps every created graph, while _graphStack holds only the
 * enabled ones in configured order and drives vertical placement.
 */
using System;
using System.Collections.Generic;
using Graphlib;
using Graphlib.UI;
using Netstat.Config;
using SNetwork;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Netstat.UI
{
    public class UIManager : MonoBehaviour
    {
        /// <summary>
        /// Set by the first Awake; later instances remove themselves, so only one overlay exists.
        /// </summary>
        public static UIManager? Instance { get; private set; } = null;

        public Vector2 Anchor => ConfigMgr.UIAnchor;
        public Vector2 AnchorOffset => ConfigMgr.UIAnchorOffset;

        /// <summary>
        /// Centred pivot makes the root layer sit centred on its anchor point.
        /// </summary>
        public readonly Vector2 Pivot = new Vector2(0.5f, 0.5f); // ui goes outwards
        /// <summary>
        /// Defaults to 200×100 and is read only for the details text's initial width; the graphs
        /// use ConfigMgr.GraphSize.
        /// </summary>
        public Vector2 Size { get; set; } = GraphSize;

        public bool Active => ConfigMgr.EnableGraphs;

        private Canvas? _canvas = null;
        private CanvasScaler? _canvasScaler = null;
        private static readonly Vector2 ReferenceResolution = new Vector2(2560, 1440);
        private static readonly Vector2 GraphSize = new Vector2(200, 100);
        private const float ElementSpacing = 4f; // spacing between UI elements

        /// <summary>
        /// Holds every created graph, including disabled ones, so toggling a graph needs no
        /// rebuild.
        /// </summary>
        private Dictionary<eNetstatGraph, StatGraph> _graphDict = new Dictionary<eNetstatGraph, StatGraph>();
        private List<StatGraph> _graphStack = new List<StatGraph>();
        /// <summary>
        /// Set by SetDirty and consumed once in Update, so several config changes in one frame
        /// cause a single relayout.
        /// </summary>
        private bool _dirty = false;

        private GameObject? _uiRoot = null;
        private RectTransform? _graphLayerTrans = null;
        private TextMeshProUGUI _detailsText = null;

        /// <summary>
        /// Measured from the centre of the player status HUD and applied to the bar's top-left
        /// pivot.
        /// </summary>
        private readonly Vector3 _detailsBarOffset = new Vector3(-340, -12, 0);
        private TextMeshPro _detailsBar = null;

        public void SetDirty()
        {
            _dirty = true;
        }

        private void Awake()
        {
            // Only the duplicate component is destroyed, and returning here keeps it from adding a
            // second canvas.
            if (Instance != null)
            {
                Destroy(this);
                return;
            }

            Instance = this;

            // Canvas setup
            _canvas = gameObject.AddComponent<Canvas>();
            _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // A high sorting order draws this overlay above canvases with lower orders.
            _canvas.sortingOrder = 1000;

            _canvasScaler = gameObject.AddComponent<CanvasScaler>();
            _canvasScaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            _canvasScaler.referenceResolution = ReferenceResolution;
            // Scales by height only; a 1920×1080 screen gives a factor of 1080/1440 = 0.75.
            _canvasScaler.matchWidthOrHeight = 1;

            CreateUI();
        }

        private void Update()
        {
            // Input handling
            if (FocusStateManager.Current.m_currentState != eFocusState.FPS_Scan &&
                FocusStateManager.Current.m_currentState != eFocusState.FPS_Battery &&
                FocusStateManager.Current.m_currentState != eFocusState.FPS_ItemInLocker &&
                FocusStateManager.Current.m_currentState != eFocusState.GearSpawn &&
                !PlayerChatManager.InChatMode &&
                Input.GetKeyDown(ConfigMgr.GraphToggleKey))
            {
                ConfigMgr.EnableGraphs = !ConfigMgr.EnableGraphs;
            }

            // SetActive is called only when the layer's own active flag differs from config, which
            // avoids work every frame.
            if (_graphLayerTrans != null && this.Active != _graphLayerTrans.gameObject.activeSelf)
            {
                _graphLayerTrans.gameObject.SetActive(this.Active);
            }

            if (_detailsBar != null && _detailsBar.IsActive() != ConfigMgr.DetailsBarEnabled)
            {
                _detailsBar?.gameObject.SetActive(ConfigMgr.DetailsBarEnabled);
            }

            // The flag is cleared before the rebuild, so a SetDirty raised during it schedules
            // another pass.
            if (_dirty)
            {
                _dirty = false;
                UpdateConfigurableValues();
                RefreshGraphStack();
            }

            UpdateTextDisplays();
        }

        private void OnDestroy()
        {
            // A destroyed duplicate leaves the real instance registered.
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Re-applies the anchor, offset and plot size from config, and keeps the details text as
        /// wide as the graphs. Without the layer it stops after resizing the text.
        /// </summary>
        private void UpdateConfigurableValues()
        {
            if (_detailsText != null)
            {
                _detailsText.rectTransform.sizeDelta = new Vector2(ConfigMgr.GraphSize.x, 12);
            }

            if (_graphLayerTrans == null)
            {
                return;
            }

            _graphLayerTrans.anchorMin = Anchor;
            _graphLayerTrans.anchorMax = Anchor;
            _graphLayerTrans.anchoredPosition3D = AnchorOffset.Extend();

            foreach (var gobj in _graphDict.Values)
            {
                gobj.PlotSize = ConfigMgr.GraphSize;
            }
        }

        private void CreateUI()
        {
            // The root is parented to this object's transform, so it renders on the canvas created
            // in Awake.
            _uiRoot = new GameObject($"{Plugin.GUID}.UI");
            _graphLayerTrans = _uiRoot.AddComponent<RectTransform>();
            _graphLayerTrans.SetParent(gameObject.transform);

            _graphLayerTrans.localScale = Vector3.one;
            _graphLayerTrans.anchorMin = Anchor;
            _graphLayerTrans.anchorMax = Anchor;
            _graphLayerTrans.pivot = Pivot;
            _graphLayerTrans.anchoredPosition3D = AnchorOffset.Extend();
            _uiRoot.SetActive(true);

            GenerateGraphs();

            // The details bar is a world-space TextMeshPro under the player status HUD, not part
            // of the graph canvas, so it shows even while the graphs are hidden.
            if (TMPUtil.CreateTMP($"{_uiRoot.name}.DetailsBar", GuiManager.PlayerLayer.m_playerStatus.transform, out var detailsBar))
            {
                detailsBar.alignment = TextAlignmentOptions.Left;
                detailsBar.enableAutoSizing = true;
                detailsBar.fontSize = 16;
                detailsBar.fontSizeMin = 12;
                detailsBar.fontSizeMax = 20;
                var rt = detailsBar.rectTransform;
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                // A top-left pivot makes the bar extend right and down from its offset.
                rt.pivot = new Vector2(0, 1);
                rt.sizeDelta = new Vector2(400, 16);
                rt.anchoredPosition3D = _detailsBarOffset;
            }

            _detailsBar = detailsBar;

            if (TMPUtil.CreateTMPUGUI($"{_uiRoot.name}.Details", _graphLayerTrans, out var detailsText))
            {
                detailsText.alignment = TextAlignmentOptions.TopLeft;
                var rt = detailsText.rectTransform;
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                // A top-right pivot places the text's top-right corner 4 units below the layer's
                // centre.
                rt.pivot = new Vector2(1, 1);
                rt.sizeDelta = new Vector2(Size.x, 12);
                rt.anchoredPosition3D = new Vector3(0, -4, 0);
            }

            _detailsText = detailsText;
        }

        public void UpdateTextDisplays()
        {
            if (_detailsText != null)
            {
                var str = "";
                // Alpha is appended to the colour as two hex digits from (sin(t·π/2)+1)·127,
                // pulsing over 4 s. At t = 1 it is FE and at t = 3 it is 00. When not desynced the
                // "\n" trims to an empty string.
                str += NetstatAPI.IsDesynced ? $"<#AF0000{(uint)((Mathf.Sin(Time.time * Mathf.PI / 2) + 1) * 127):X2}>DESYNCED</color>" : "\n";
                _detailsText.SetText(str.Trim());
            }

            if (_detailsBar != null)
            {
                var list = new List<string>();

                // Sections appear in the order ping, Rx, Tx, STT, CTT and are joined with " | ";
                // any flag not set is left out.
                if (ConfigMgr.DetailsBarData.HasFlag(eNetstatData.Ping))
                {
                    list.Add($"Ping {NetstatAPI.PingMs}ms");
                }

                if (ConfigMgr.DetailsBarData.HasFlag(eNetstatData.Rx))
                {
                    list.Add($"Rx {Util.Value2SIAbbrStr(NetstatAPI.BytesReceived, true)}B/s");
                }
                
                if (ConfigMgr.DetailsBarData.HasFlag(eNetstatData.Tx))
                {
                    list.Add($"Tx {Util.Value2SIAbbrStr(NetstatAPI.BytesSent, true)}B/s");
                }

                if (ConfigMgr.DetailsBarData.HasFlag(eNetstatData.STT))
                {
                    string tickTime = "?";
                    if (SNet.Master != null)
                        tickTime = $"{(int)(NetstatAPI.GetTickStat(SNet.Master.Lookup).TickTime * 1000)}";
                    list.Add($"STT {tickTime}ms");
                }

                if (ConfigMgr.DetailsBarData.HasFlag(eNetstatData.CTT))
                {
                    string tickTime = "?";
                    if (SNet.LocalPlayer != null)
                        tickTime = $"{(int)(NetstatAPI.GetTickStat(SNet.LocalPlayer.Lookup).TickTime * 1000)}";
                    list.Add($"CTT {tickTime}ms");
                }

                var str = string.Join(" | ", list.ToArray());

                _detailsBar?.SetText(str);
            }
        }

        /// <summary>
        /// Destroys the graphs currently in the stack, creates a graph for each enum value that has
        /// a stat config (overwriting its dictionary entry), then rebuilds the stack.
        /// </summary>
        private void GenerateGraphs()
        {
            if (_graphLayerTrans == null)
            {
                return;
            }

            foreach (var graph in _graphStack)
            {
                UnityEngine.Object.Destroy(graph.gameObject);
            }

            foreach (var value in Enum.GetValues<eNetstatGraph>())
            {
                if (StatConfigLib.TryGet(value, out var statConfig))
                {
                    _graphDict[value] = StatGraph.Create(_graphLayerTrans, ConfigMgr.GraphSize, statConfig);
                }
            }

            RefreshGraphStack();
        }

        /// <summary>
        /// Follows ConfigMgr.GraphsInOrder. Keys without a created graph are skipped, and graphs
        /// whose flag is off are hidden and left out of the layout.
        /// </summary>
        private void RefreshGraphStack()
        {
            _graphStack.Clear();

            foreach (var key in ConfigMgr.GraphsInOrder)
            {
                if (_graphDict.TryGetValue(key, out var graph))
                {
                    if (ConfigMgr.EnabledGraphs.HasFlag(key))
                    {
                        graph.gameObject.SetActive(true);
                        _graphStack.Add(graph);
                    }
                    else
                    {
                        graph.gameObject.SetActive(false);
                    }
                }
            }

            AlignGraphsVertical();
        }

        /// <summary>
        /// Stacks graphs from y = 0 upward, with each offset by the previous heights plus spacing.
        /// Two graphs 100 high sit at 0 and 104.
        /// </summary>
        private void AlignGraphsVertical()
        {
            // Vertical layout with spacing
            float currentY = 0;
            for (int i = 0; i < _graphStack.Count; i++)
            {
                _graphStack[i].RT.anchoredPosition = new Vector2(0, currentY);

                currentY += _graphStack[i].Size.y + ElementSpacing;
            }
        }
    }
}
