/*
 * Counts Steam P2P traffic per SNet channel and turns it into per-second figures. Harmony
 * postfixes on SteamNetworking's send and read calls add each successful packet to that channel's
 * running totals. Once a second of game time, Update copies those totals into the channel's
 * published fields, clears them, and sums all channels into the static totals. It also asks Steam
 * how much is still queued toward the master. All state, including the one-second gate, is static,
 * so extra instances do not sample more often.
 */
using System;
using HarmonyLib;
using SNetwork;
using Steamworks;
using UnityEngine;

namespace Netstat.Telemetry
{
    [HarmonyPatch]
    public class SteamP2P : MonoBehaviour
    {
        /// <summary>
        /// There is one slot per SNet_ChannelType value, indexed directly by the Steam channel
        /// number passed to the send and read calls.
        /// </summary>
        private static readonly ChannelStats[] _channels = new ChannelStats[Enum.GetValues<SNet_ChannelType>().Length];
        private static float _nextUpdateTime = 0f;

        /// <summary>
        /// This is a read-only view of the live array: callers see the last published second
        /// without a copy, and a span held across an Update shows the new values.
        /// </summary>
        public static ReadOnlySpan<ChannelStats> Channels => _channels;

        public static uint BytesReceived { get; private set; }
        public static uint PacketsReceived { get; private set; }
        public static uint BytesSent { get; private set; }
        public static uint PacketsSent { get; private set; }
        public static int BytesQueuedForSend { get; private set; }
        public static int PacketsQueuedForSend { get; private set; }

        public static string SNetChannelType2Str(SNet_ChannelType type) => type.ToString();

        public static string SNetChannelType2StrShort(SNet_ChannelType type) =>
            type switch
            {
                SNet_ChannelType.SessionOrderCritical => "SC",
                SNet_ChannelType.SessionMigration => "SM",
                SNet_ChannelType.GameOrderCritical => "CR",
                SNet_ChannelType.GameReceiveCritical => "RC",
                SNet_ChannelType.GameNonCritical => "NC",
                SNet_ChannelType.BotCommands => "BC",
                _ => type.ToString()
            };

        [HarmonyPatch(typeof(SteamNetworking), nameof(SteamNetworking.SendP2PPacket))]
        [HarmonyPostfix]
        private static void SteamNetworking_SendP2PPacket(bool __result, uint cubData, int nChannel)
        {
            // A failed send, or a read that found no packet, moved nothing, so it is not counted.
            if (!__result)
                return;

            _channels[nChannel]._accumulatedBytesSent += cubData;
            _channels[nChannel]._accumulatedPacketsSent++;
        }

        [HarmonyPatch(typeof(SteamNetworking), nameof(SteamNetworking.ReadP2PPacket))]
        [HarmonyPostfix]
        private static void SteamNetworking_ReadP2PPacket(bool __result, uint pcubMsgSize, int nChannel)
        {
            if (!__result)
                return;

            _channels[nChannel]._accumulatedBytesReceived += pcubMsgSize;
            _channels[nChannel]._accumulatedPacketsReceived++;
        }

        private void Update()
        {
            float now = Time.time;
            if (now < _nextUpdateTime)
                return;
            // The next sample is set one second after this one rather than after the old deadline,
            // so each published figure covers the time since the previous sample, and a slow frame
            // can stretch that past a second.
            _nextUpdateTime = now + 1f;

            uint bytesReceived = 0, packetsReceived = 0, bytesSent = 0, packetsSent = 0;
            for (int i = 0; i < _channels.Length; i++)
            {
                ref ChannelStats channel = ref _channels[i];
                channel.BytesReceived = channel._accumulatedBytesReceived;
                channel.PacketsReceived = channel._accumulatedPacketsReceived;
                channel.BytesSent = channel._accumulatedBytesSent;
                channel.PacketsSent = channel._accumulatedPacketsSent;
                // This clears the four accumulators but keeps the values just published; through
                // the ref local, the copy made by with is written back into the array slot.
                channel = channel with { _accumulatedBytesReceived = 0, _accumulatedPacketsReceived = 0, _accumulatedBytesSent = 0, _accumulatedPacketsSent = 0 };

                bytesReceived += channel.BytesReceived;
                packetsReceived += channel.PacketsReceived;
                bytesSent += channel.BytesSent;
                packetsSent += channel.PacketsSent;
            }

            BytesReceived = bytesReceived;
            PacketsReceived = packetsReceived;
            BytesSent = bytesSent;
            PacketsSent = packetsSent;

            // The queued-send figures cover only the session to the master. They keep their last
            // values when there is no master or Steam reports no session.
            if (SNet.Master != null && SteamNetworking.GetP2PSessionState(new CSteamID(SNet.Master.Lookup), out var state))
            {
                BytesQueuedForSend = state.m_nBytesQueuedForSend;
                PacketsQueuedForSend = state.m_nPacketsQueuedForSend;
            }
        }
    }
}
