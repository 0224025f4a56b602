/*
 * A static facade that exposes ping, jitter, tick and Steam P2P traffic figures. Pinger readings
 * come from the chat-based or the marker-based pinger, chosen per read. Traffic counters are
 * forwarded to SteamP2P.
 */
using Netstat.Telemetry;
using System;

namespace Netstat;

public static class NetstatAPI
{
    public enum PingerTypeEnum
    {
        Hybrid,
        Chat,
        Marker
    }

    public static PingerTypeEnum PingerType => Config.ConfigMgr.PingerType;
    /// <summary>
    /// Hybrid resolves to Marker while the game state is InLevel and to Chat otherwise. Other
    /// settings pass through unchanged. This is evaluated on every read, so it follows state
    /// changes.
    /// </summary>
    public static PingerTypeEnum EffectivePingerType => PingerType == PingerTypeEnum.Hybrid ? (GameStateManager.CurrentStateName == eGameStateName.InLevel ? PingerTypeEnum.Marker : PingerTypeEnum.Chat) : PingerType;

    public static float Ping => EffectivePingerType == PingerTypeEnum.Chat ? ChatPinger.Ping : MarkerPinger.Ping;
    public static float RawPing => EffectivePingerType == PingerTypeEnum.Chat ? ChatPinger.RawPing : MarkerPinger.RawPing;

    /// <summary>
    /// Scales seconds to milliseconds and truncates, so 0.0437 becomes 43.
    /// </summary>
    public static int PingMs => (int)(Ping * 1000f);
    public static int RawPingMs => (int)(RawPing * 1000f);

    public static float Jitter => EffectivePingerType == PingerTypeEnum.Chat ? ChatPinger.Jitter : MarkerPinger.Jitter;
    public static float RawJitter => EffectivePingerType == PingerTypeEnum.Chat ? ChatPinger.RawJitter : MarkerPinger.RawJitter;

    /// <summary>
    /// Truncated to int but returned as float, so the value is always a whole number of
    /// milliseconds.
    /// </summary>
    public static float JitterMs => (int)(Jitter * 1000f);
    public static float RawJitterMs => (int)(RawJitter * 1000f);

    /// <summary>
    /// The chat pinger counts as always active; the marker pinger counts as active only while it is
    /// measuring.
    /// </summary>
    public static bool IsPingerActive => EffectivePingerType == PingerTypeEnum.Chat ? true : MarkerPinger.IsMeasuring;

    public static bool IsDesynced => EffectivePingerType == PingerTypeEnum.Chat ? ChatPinger.IsDesynced : MarkerPinger.IsDesynced;

    public static TickStats GetTickStat(ulong steamId) => TickTimer.GetTickStat(steamId);

    /// <summary>
    /// ReadOnlySpan lets callers read per-channel stats without writing through it.
    /// </summary>
    public static ReadOnlySpan<ChannelStats> Channels => SteamP2P.Channels;
    public static uint BytesReceived => SteamP2P.BytesReceived;
    public static uint PacketsReceived => SteamP2P.PacketsReceived;
    public static uint BytesSent => SteamP2P.BytesSent;
    public static uint PacketsSent => SteamP2P.PacketsSent;
    public static int BytesQueuedForSend => SteamP2P.BytesQueuedForSend;
    public static int PacketsQueuedForSend => SteamP2P.PacketsQueuedForSend;
}
