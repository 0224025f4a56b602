/*
 * Lets a non-master client measure round-trip time to the master by sending probes through the
 * local player's nav marker, while leaving the player's own marker usable. Update sends a probe
 * every half second while config selects Marker mode, or Hybrid mode in a level. A probe sends a
 * Hidden marker state and a Remove interaction to the master, with worldPos.x carrying a tag bit
 * pattern and worldPos.y carrying a sequence number, both bit-cast into floats. The OnStateChange
 * prefix recognises tagged states for the local slot and matches them against a ten-slot ring
 * buffer to update ping and jitter. When the player places a real marker, probing stops until its
 * auto-hide delay passes, and a probe that hides it is undone by re-placing the cached marker.
 */
using System;
using HarmonyLib;
using SNetwork;
using UnityEngine;

namespace Netstat.Telemetry
{
    [HarmonyPatch]
    internal class MarkerPinger : MonoBehaviour, IPinger
    {
        /// <summary>
        /// Stored as raw bits in worldPos.x so incoming state changes can be recognised as probes;
        /// it is compared bit-for-bit after SingleToUInt32Bits, never as a float.
        /// </summary>
        private const uint MAGIC_NUMBER = 0xABCDEFAF;

        /// <summary>
        /// Ring of send records indexed by sequence modulo BUFFER_SIZE. _seqNumber is the number
        /// the next probe will use, and its slot is stamped with that number ahead of time.
        /// </summary>
        private static uint BUFFER_SIZE = 10;
        private static PingInfo[] _buffer = new PingInfo[BUFFER_SIZE];
        private static uint _seqNumber = 0;

        /// <summary>
        /// Time of the last acknowledged probe; Update flags desync when more than one second
        /// passes without one.
        /// </summary>
        private static float _lastPingReceived = 0.0f;

        private static float _ping = 0.0f;
        private static float _rawPing = 0.0f;
        private static float _jitter = 0.0f;
        private static float _rawJitter = 0.0f;

        /// <summary>
        /// All four readings report zero on the master or when there is no master, since only a
        /// non-master client measures.
        /// </summary>
        public static float Ping => SNet.Master != null && !SNet.IsMaster ? _ping : 0f;
        public static float RawPing => SNet.Master != null && !SNet.IsMaster ? _rawPing : 0f;
        public static float Jitter => SNet.Master != null && !SNet.IsMaster ? _jitter : 0f;
        public static float RawJitter => SNet.Master != null && !SNet.IsMaster ? _rawJitter : 0f;

        /// <summary>
        /// False while the player's own marker holds control, because no probes are sent until
        /// _markerAutoHideTime passes.
        /// </summary>
        public static bool IsMeasuring => _running && SystemTime.Now > _markerAutoHideTime;

        public static bool IsDesynced { get; private set; }

        private static int _localPlayerSlotIndex = -1;
        private static SyncedNavMarkerWrapper _localPlayerNavMarker = null;

        /// <summary>
        /// Stamps slot 0 with sequence 0 so the window check in OnRecievePingStatus has a valid
        /// latest number. Zeroing both timers makes the next Update send a probe at once.
        /// </summary>
        public static void Start()
        {
            _seqNumber = 0;
            _buffer[_seqNumber].SeqNumber = _seqNumber;
            _buffer[_seqNumber].Ackd = false;

            _markerAutoHideTime = 0;
            _nextPingSendTime = 0;
            _running = true;
        }

        private static bool _running = false;

        /// <summary>
        /// Clearing the slot index keeps OnRecievePingStatus from matching any marker until Update
        /// looks the slot up again.
        /// </summary>
        private static void Pause()
        {
            _running = false;
            _localPlayerSlotIndex = -1;
            _localPlayerNavMarker = null;
        }

        [HarmonyPatch(typeof(RundownManager), nameof(RundownManager.EndGameSession))]
        [HarmonyPrefix]
        private static void RundownManager_EndGameSession()
        {
            Pause();
        }

        [HarmonyPatch(typeof(SNet_SessionHub), "LeaveHub")]
        [HarmonyPrefix]
        private static void SNet_SessionHub_LeaveHub()
        {
            Pause();
        }

        // Make sure that the icon can be displayed:
        [HarmonyPatch(typeof(GuiManager), nameof(GuiManager.AttemptSetPlayerPingStatus))]
        [HarmonyPrefix]
        private static void GuiManager_AttemptSetPlayerPingStatus(Player.PlayerAgent sourceAgent, bool visible, Vector3 worldPos, eNavMarkerStyle style)
        {
            // If setting invisible then immediately allow pings:
            if (!visible)
            {
                // A hide request hands control back immediately, so probing resumes on the next
                // Update instead of waiting out the auto-hide delay.
                _markerAutoHideTime = 0;
                return;
            }

            // Disable pings when marker is enabled by a third party:
            _shouldMarkerBeVisible = false;
        }

        /// <summary>
        /// Runs every frame, and the cheap early returns come before any packet is built.
        /// </summary>
        private void Update()
        {
            // Continues only in Marker mode, or in Hybrid mode while InLevel; for example, Hybrid
            // in the lobby returns here.
            if ((Config.ConfigMgr.PingerType != NetstatAPI.PingerTypeEnum.Hybrid ||
                GameStateManager.CurrentStateName != eGameStateName.InLevel) &&
                Config.ConfigMgr.PingerType != NetstatAPI.PingerTypeEnum.Marker)
                return;

            // The master has no round trip to itself, so it never reports desync.
            if (SNet.IsMaster)
            {
                IsDesynced = false;
                return;
            }

            if (SNet.Master == null)
                return;

            if (SNet.LocalPlayer == null)
                return;

            // The slot index and marker are refreshed before the running check, so they are
            // current when pinging resumes; the null-conditional chain returns null while the GUI
            // is not ready.
            _localPlayerSlotIndex = SNet.LocalPlayer.PlayerSlotIndex();
            _localPlayerNavMarker = GuiManager.Current?.m_playerPings?[_localPlayerSlotIndex];

            if (_localPlayerNavMarker == null)
                return;

            if (!_running)
                return;

            float now = SystemTime.Now;
            // Currently have control over ping marker:
            if (now > _markerAutoHideTime)
            {
                // Throttles probes to one per 0.5 s.
                if (now > _nextPingSendTime)
                {
                    _nextPingSendTime = now + 0.5f;

                    if (now - _lastPingReceived > 1f)
                    {
                        IsDesynced = true;
                    }

                    // Post-increment fills the slot of the current number and then stamps the next
                    // slot. For example, with _seqNumber at 9, slot 9 gets the send time,
                    // _seqNumber becomes 10 and slot 0 is stamped 10.
                    ref PingInfo ping = ref _buffer[_seqNumber++ % BUFFER_SIZE];
                    ping.SendTime = now;
                    ping.Ackd = false;
                    _buffer[_seqNumber % BUFFER_SIZE].SeqNumber = _seqNumber;

                    pNavMarkerInteraction interaction = new pNavMarkerInteraction
                    {
                        type = eNavMarkerInteractionType.Remove,
                        worldPos = {
                            x = BitConverter.UInt32BitsToSingle(MAGIC_NUMBER),
                            y = BitConverter.UInt32BitsToSingle(ping.SeqNumber)
                        }
                    };

                    // Directly sets state of marker:
                    pNavMarkerState packet = new pNavMarkerState {
                        status = eNavMarkerStatus.Hidden,
                        worldPos = interaction.worldPos,
                        terminalItemId = interaction.terminalItemId,
                    };
                    var replicator = _localPlayerNavMarker.m_stateReplicator;
                    // Both packets go only to the master, over the replicator's own channel; the
                    // state packet is sent before the interaction.
                    replicator.m_statePacket_Recall.Send(packet, replicator.m_channelType, SNet.Master);

                    // Send interaction:
                    replicator.m_interactionPacket.Send(interaction, replicator.m_channelType, SNet.Master);
                }
            }
            else
            {
                // While the player's marker blocks probes, the acknowledgement time keeps moving
                // so desync is not flagged during the pause.
                _lastPingReceived = now;
            }
        }

        /// <summary>
        /// Copy of the player's last visible marker, used to restore it if a probe hides it.
        /// </summary>
        private static pNavMarkerState _cachedNavMarkerState = new pNavMarkerState();
        private static float _markerAutoHideTime = 0f;
        private static bool _shouldMarkerBeVisible = false;
        private static float _nextPingSendTime = 0f;

        /// <summary>
        /// Handles three cases: a new player marker takes control, a hidden state inside the
        /// control window is reverted, or the state is read as a probe echo.
        /// </summary>
        [HarmonyPatch(typeof(SyncedNavMarkerWrapper), nameof(SyncedNavMarkerWrapper.OnStateChange))]
        [HarmonyPrefix]
        private static void OnRecievePingStatus(SyncedNavMarkerWrapper __instance, pNavMarkerState oldState, pNavMarkerState newState, bool isDropinState)
        {
            if (SNet.IsMaster)
                return;

            if (SNet.Master == null)
                return;

            // Drop-in states replay existing state for joining players and are not responses to
            // probes.
            if (isDropinState)
                return;

            if (!_running)
                return;

            // Only state changes for the local player's slot are considered.
            if (__instance.m_playerIndex != _localPlayerSlotIndex)
                return;

            float now = SystemTime.Now;
            // A visible state seen while not already in control is treated as a player-placed
            // marker; it is cached and holds control for AutoHideDelay seconds.
            if (!_shouldMarkerBeVisible && now > _markerAutoHideTime && newState.status == eNavMarkerStatus.Visible)
            {
                _cachedNavMarkerState = newState;
                _markerAutoHideTime = now + __instance.AutoHideDelay;
                _shouldMarkerBeVisible = true;
            }
            else if (_shouldMarkerBeVisible
                     && now <= _markerAutoHideTime
                     && newState.status == eNavMarkerStatus.Hidden
                     && _cachedNavMarkerState.status == eNavMarkerStatus.Visible)
            {
                // Re-places the cached marker with its style, position and item id, because a
                // hidden state arriving within the window would otherwise remove the player's
                // marker early.
                pNavMarkerInteraction interaction = new pNavMarkerInteraction
                {
                    type = eNavMarkerInteractionType.Place,
                    style = _cachedNavMarkerState.style,
                    worldPos = _cachedNavMarkerState.worldPos,
                    terminalItemId = _cachedNavMarkerState.terminalItemId,
                };
                __instance.m_stateReplicator.AttemptInteract(interaction);
            }
            else
            {
                // Abort early if ping not from local player:
                if (BitConverter.SingleToUInt32Bits(newState.worldPos.x) != MAGIC_NUMBER)
                    return;

                // The y bits carry the sequence number exactly, because the sender wrote them with
                // UInt32BitsToSingle.
                uint seqNumber = BitConverter.SingleToUInt32Bits(newState.worldPos.y);

                // Unsigned subtraction from the latest stamped number keeps only recent probes.
                // With latest 12, sequence 5 gives 7 and is accepted, 2 gives 10 and is rejected,
                // and 13 wraps to a huge value and is rejected.
                if ((_buffer[_seqNumber % BUFFER_SIZE].SeqNumber - seqNumber) >= BUFFER_SIZE)
                    return;

                ref PingInfo ping = ref _buffer[seqNumber % BUFFER_SIZE];
                // Duplicate echoes of the same probe are ignored.
                if (ping.Ackd)
                    return;

                ping.Ackd = true;
                ping.RecvTime = now;

                // Round trip is clamped to 0–1 s. For example, sent at 10.00 and received at 10.12
                // gives 0.12. With a previous raw value of 0.10, raw jitter is 0.02, jitter moves
                // 1/16 of the way toward it, and ping becomes the mean of its old value and 0.12.
                float newPing = Mathf.Clamp(ping.RecvTime - ping.SendTime, 0f, 1f);
                _rawJitter = Mathf.Abs(newPing - _rawPing);
                _rawPing = newPing;

                _jitter += (_rawJitter - _jitter) / 16f;
                _ping = 0.5f * _ping + 0.5f * _rawPing;

                _lastPingReceived = now;
                IsDesynced = false;
            }
        }
    }
}
