// Stand-in for Steamworks.NET's P2P networking, over which GTFO's SNet talks to the other players:
// an in-process network in which every packet arrives half the round-trip time after it is sent.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) => m_SteamID = id;
    }

    public enum EP2PSend { k_EP2PSendReliable = 2 }

    public struct P2PSessionState_t
    {
        public int m_nBytesQueuedForSend;
        public int m_nPacketsQueuedForSend;
    }

    public static class SteamNetworking
    {
        internal record Packet(ulong From, ulong To, byte[] Data, int Channel, float Arrival);

        private static readonly List<Packet> s_inFlight = new();

        /// <summary>The round-trip time of the network, in seconds.</summary>
        public static float RoundTripTime { get; set; } = 0.08f;

        /// <summary>The steam id of this machine's user.</summary>
        internal static ulong LocalUser;

        internal static void Send(ulong from, ulong to, byte[] data, int channel, float sentAt) =>
            s_inFlight.Add(new Packet(from, to, data, channel, sentAt + RoundTripTime / 2));

        /// <summary>The earliest packet to <paramref name="to"/> on the channel (any channel when negative) that has arrived by now.</summary>
        internal static bool Receive(ulong to, int channel, out Packet packet)
        {
            packet = s_inFlight.Where(p => p.To == to && (channel < 0 || p.Channel == channel) && p.Arrival <= Time.time)
                .OrderBy(p => p.Arrival).FirstOrDefault()!;
            return packet != null && s_inFlight.Remove(packet);
        }

        internal static void Clear() => s_inFlight.Clear();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool SendP2PPacket(CSteamID steamIDRemote, byte[] pubData, uint cubData, EP2PSend eP2PSendType, int nChannel = 0)
        {
            if (steamIDRemote.m_SteamID == 0 || cubData > pubData.Length)
                return false;
            Send(LocalUser, steamIDRemote.m_SteamID, pubData[..(int)cubData], nChannel, Time.time);
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool ReadP2PPacket(byte[] pubDest, uint cubDest, out uint pcubMsgSize, out CSteamID psteamIDRemote, int nChannel = 0)
        {
            pcubMsgSize = 0;
            psteamIDRemote = default;
            if (!Receive(LocalUser, nChannel, out var packet))
                return false;
            pcubMsgSize = (uint)packet.Data.Length;
            psteamIDRemote = new CSteamID(packet.From);
            packet.Data.AsSpan(0, (int)Math.Min(cubDest, pcubMsgSize)).CopyTo(pubDest);
            return true;
        }

        public static bool GetP2PSessionState(CSteamID steamIDRemote, out P2PSessionState_t pConnectionState)
        {
            var queued = s_inFlight.Where(p => p.From == LocalUser && p.To == steamIDRemote.m_SteamID).ToList();
            pConnectionState = new P2PSessionState_t { m_nBytesQueuedForSend = queued.Sum(p => p.Data.Length), m_nPacketsQueuedForSend = queued.Count };
            return steamIDRemote.m_SteamID != 0;
        }
    }
}
