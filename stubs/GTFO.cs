// Stand-in for GTFO, the game that Netstat is a plug-in for: the types and members that the plug-in
// names, and a session of the local client with a master played in-process (SNet_SessionHub). What
// the client sends goes out through Steamworks' SendP2PPacket; the master does what the vanilla game
// does with it, and what comes back is read through ReadP2PPacket and handed to the game's handlers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes;
using Player;
using SNetwork;
using Steamworks;
using UnityEngine;

public enum eGameStateName { Lobby, InLevel }

public static class GameStateManager
{
    public static eGameStateName CurrentStateName { get; set; } = eGameStateName.Lobby;
}

public static class SystemTime
{
    public static float Now => Time.time;
}

public enum eFocusState { FPS, FPS_Scan, FPS_Battery, FPS_ItemInLocker, GearSpawn }

public class FocusStateManager
{
    public static FocusStateManager Current { get; } = new();

    public eFocusState m_currentState = eFocusState.FPS;
}

public static class RundownManager
{
    public static Action? OnExpeditionGameplayStarted;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void EndGameSession() => GameStateManager.CurrentStateName = eGameStateName.Lobby;
}

public class PlayerChatManager
{
    public struct pChatMessage
    {
        public pPlayer fromPlayer;
        public pChatText message;
    }

    public struct pChatText
    {
        public string m_data;
    }

    public static PlayerChatManager Current { get; } = new();

    public static bool InChatMode { get; set; }

    public SNet_Packet<pChatMessage> m_sendChatMessage = new(SNet_SessionHub.ChatPacket, 0) { m_channelType = SNet_ChannelType.GameOrderCritical };

    /// <summary>The messages shown in the chat.</summary>
    public readonly List<string> m_chatLog = new();

    public static void WantToSentTextMessage(PlayerAgent fromPlayer, string message, PlayerAgent? toPlayer = null)
    {
        var data = new pChatMessage { fromPlayer = { lookup = fromPlayer.Owner.Lookup }, message = { m_data = message } };
        Current.m_sendChatMessage.Send(data, Current.m_sendChatMessage.m_channelType, SNet.Master!);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoSendChatMessage(pChatMessage data) => m_chatLog.Add($"{data.fromPlayer.lookup}: {data.message.m_data}");
}

public enum eNavMarkerStyle { PlayerPingLookat }

public enum eNavMarkerStatus { Hidden, Visible }

public enum eNavMarkerInteractionType { Place, Remove }

public struct pNavMarkerState
{
    public eNavMarkerStatus status;
    public eNavMarkerStyle style;
    public Vector3 worldPos;
    public ushort terminalItemId;
}

public struct pNavMarkerInteraction
{
    public eNavMarkerInteractionType type;
    public eNavMarkerStyle style;
    public Vector3 worldPos;
    public ushort terminalItemId;
}

public class SyncedNavMarkerReplicator
{
    private readonly SyncedNavMarkerWrapper _wrapper;
    private pNavMarkerState _state;

    public SNet_ChannelType m_channelType = SNet_ChannelType.GameOrderCritical;
    public SNet_Packet<pNavMarkerState> m_statePacket_Recall;
    public SNet_Packet<pNavMarkerInteraction> m_interactionPacket;

    internal SyncedNavMarkerReplicator(SyncedNavMarkerWrapper wrapper)
    {
        _wrapper = wrapper;
        m_statePacket_Recall = new(SNet_SessionHub.NavStatePacket, wrapper.m_playerIndex);
        m_interactionPacket = new(SNet_SessionHub.NavInteractionPacket, wrapper.m_playerIndex);
    }

    public void AttemptInteract(pNavMarkerInteraction interaction) => m_interactionPacket.Send(interaction, m_channelType, SNet.Master!);

    internal void ReceiveState(pNavMarkerState state)
    {
        var old = _state;
        _state = state;
        _wrapper.OnStateChange(old, state, false);
    }
}

public class SyncedNavMarkerWrapper
{
    public int m_playerIndex;
    public SyncedNavMarkerReplicator m_stateReplicator;

    /// <summary>What the player sees of the marker.</summary>
    public eNavMarkerStatus m_status;

    public SyncedNavMarkerWrapper(int playerIndex)
    {
        m_playerIndex = playerIndex;
        m_stateReplicator = new(this);
    }

    public float AutoHideDelay => 3f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnStateChange(pNavMarkerState oldState, pNavMarkerState newState, bool isDropinState) => m_status = newState.status;
}

public class PlayerGuiLayer
{
    public GameObject m_playerStatus = new("PUI_PlayerStatus");
}

public class GuiManager
{
    public static GuiManager Current { get; } = new();

    public static PlayerGuiLayer PlayerLayer { get; } = new();

    public SyncedNavMarkerWrapper[] m_playerPings = Enumerable.Range(0, SNet_SessionHub.MaxPlayers).Select(i => new SyncedNavMarkerWrapper(i)).ToArray();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void AttemptSetPlayerPingStatus(PlayerAgent sourceAgent, bool visible, Vector3 worldPos = default, eNavMarkerStyle style = default) =>
        Current.m_playerPings[sourceAgent.Owner.PlayerSlotIndex()].m_stateReplicator.AttemptInteract(new pNavMarkerInteraction
        {
            type = visible ? eNavMarkerInteractionType.Place : eNavMarkerInteractionType.Remove,
            style = style,
            worldPos = worldPos,
        });
}

namespace Globals
{
    public static class Global
    {
        public static Action? OnAllManagersSetup;
    }
}

namespace Player
{
    public class PlayerAgent
    {
        public SNet_Player Owner = null!;
        public PlayerSync Sync = null!;
    }

    public static class PlayerManager
    {
        public static PlayerAgent? GetLocalPlayerAgent() => SNet.LocalPlayer?.m_agent;
    }

    public struct pPlayerLocomotion
    {
        public Vector3 Pos;
    }

    public class PlayerSync
    {
        public PlayerAgent m_agent = null!;
        public Vector3 m_position;
        private readonly SNet_Packet<pPlayerLocomotion> _locomotionPacket = new(SNet_SessionHub.LocomotionPacket, 0);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void IncomingLocomotion(pPlayerLocomotion data) => m_position = data.Pos;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendLocomotion(pPlayerLocomotion data)
        {
            m_position = data.Pos;
            _locomotionPacket.Send(data, SNet_ChannelType.GameNonCritical, SNet.Master!);
        }
    }
}

namespace SNetwork
{
    public enum SNet_ChannelType { SessionOrderCritical, SessionMigration, GameOrderCritical, GameReceiveCritical, GameNonCritical, BotCommands }

    public struct pPlayer
    {
        public ulong lookup;
    }

    public class SNet_Player : UnityEngine.Object
    {
        internal int m_slot;
        internal PlayerAgent m_agent = null!;

        public ulong Lookup { get; set; }

        public int PlayerSlotIndex() => m_slot;
    }

    public class SNet_Core : Il2CppObjectBase { }

    public class SNet_Core_STEAM : SNet_Core
    {
        public Dictionary<ulong, SNet_Player> m_playerLookup = new();
    }

    public static class SNet
    {
        public static SNet_Core Core { get; } = new SNet_Core_STEAM();
        public static SNet_Player? Master { get; internal set; }
        public static SNet_Player? LocalPlayer { get; internal set; }
        public static bool IsMaster => LocalPlayer != null && LocalPlayer == Master;
    }

    public class SNet_Packet<T> where T : struct
    {
        private readonly byte _kind, _key;

        public SNet_ChannelType m_channelType;

        internal SNet_Packet(byte kind, int key)
        {
            _kind = kind;
            _key = (byte)key;
        }

        public void Send(T data, SNet_ChannelType type, SNet_Player toPlayer)
        {
            var bytes = SNet_SessionHub.Encode(_kind, _key, data);
            SteamNetworking.SendP2PPacket(new CSteamID(toPlayer.Lookup), bytes, (uint)bytes.Length, EP2PSend.k_EP2PSendReliable, (int)type);
        }
    }

    /// <summary>
    /// The session: the local client in the lobby of a master played in-process. Each frame the
    /// master handles what has reached it, hides markers after their delay and sends its locomotion
    /// while it moves; then the client reads its packets and sends its own locomotion, 20 a second.
    /// </summary>
    public class SNet_SessionHub : MonoBehaviour
    {
        internal const byte ChatPacket = 1, NavStatePacket = 2, NavInteractionPacket = 3, LocomotionPacket = 4;
        internal const int MaxPlayers = 4;
        private const float LocomotionInterval = 0.05f;
        private static readonly JsonSerializerOptions s_json = new() { IncludeFields = true };

        private readonly pNavMarkerState[] _markers = new pNavMarkerState[MaxPlayers];
        private readonly float[] _markerHideTimes = new float[MaxPlayers];
        private readonly byte[] _buffer = new byte[4096];
        private float _nextMasterLocomotion, _nextLocalLocomotion;

        public static SNet_SessionHub? Current { get; private set; }

        /// <summary>Seconds between the master's locomotion updates while it moves.</summary>
        public float MasterLocomotionInterval = LocomotionInterval;
        public bool MasterMoving = true;

        /// <summary>Joins the lobby of the in-process master, as the player in slot 1.</summary>
        public static SNet_SessionHub JoinLobby()
        {
            SNet.Master = NewPlayer(76561197960265729, 0);
            SNet.LocalPlayer = NewPlayer(76561197960265730, 1);
            SteamNetworking.LocalUser = SNet.LocalPlayer.Lookup;
            Current = new GameObject(nameof(SNet_SessionHub)).AddComponent<SNet_SessionHub>();
            Current._nextMasterLocomotion = Current._nextLocalLocomotion = Time.time;
            Current.OnJoinedLobby();
            return Current;
        }

        private static SNet_Player NewPlayer(ulong lookup, int slot)
        {
            var player = new SNet_Player { Lookup = lookup, m_slot = slot };
            player.m_agent = new PlayerAgent { Owner = player, Sync = new PlayerSync() };
            player.m_agent.Sync.m_agent = player.m_agent;
            ((SNet_Core_STEAM)SNet.Core).m_playerLookup[lookup] = player;
            return player;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnJoinedLobby() => GameStateManager.CurrentStateName = eGameStateName.Lobby;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void LeaveHub()
        {
            SNet.Master = SNet.LocalPlayer = null;
            ((SNet_Core_STEAM)SNet.Core).m_playerLookup.Clear();
            SteamNetworking.Clear();
            Destroy(gameObject);
        }

        internal static byte[] Encode<T>(byte kind, byte key, T data) =>
            new[] { kind, key }.Concat(JsonSerializer.SerializeToUtf8Bytes(data, s_json)).ToArray();

        private static T Decode<T>(ReadOnlySpan<byte> data) => JsonSerializer.Deserialize<T>(data[2..], s_json);

        private void Update()
        {
            var master = SNet.Master!;
            float now = Time.time;

            while (SteamNetworking.Receive(master.Lookup, -1, out var packet))
                MasterReceive(packet);

            for (int slot = 0; slot < MaxPlayers; slot++)
            {
                if (_markers[slot].status == eNavMarkerStatus.Visible && _markerHideTimes[slot] <= now)
                    SetMarker(slot, _markers[slot] with { status = eNavMarkerStatus.Hidden }, _markerHideTimes[slot], SNet_ChannelType.GameOrderCritical);
            }

            if (!MasterMoving)
                _nextMasterLocomotion = now;
            for (; MasterMoving && _nextMasterLocomotion <= now; _nextMasterLocomotion += MasterLocomotionInterval)
                MasterSend(LocomotionPacket, 0, new pPlayerLocomotion { Pos = new Vector3(_nextMasterLocomotion, 0, 0) }, SNet_ChannelType.GameNonCritical, _nextMasterLocomotion);

            for (int channel = 0; channel <= (int)SNet_ChannelType.BotCommands; channel++)
            {
                while (SteamNetworking.ReadP2PPacket(_buffer, (uint)_buffer.Length, out uint size, out var remote, channel))
                    ClientReceive(_buffer.AsSpan(0, (int)size), remote);
            }

            if (now >= _nextLocalLocomotion)
            {
                _nextLocalLocomotion = Math.Max(_nextLocalLocomotion + LocomotionInterval, now);
                SNet.LocalPlayer!.m_agent.Sync.SendLocomotion(new pPlayerLocomotion { Pos = new Vector3(0, 0, now) });
            }
        }

        private void MasterReceive(SteamNetworking.Packet packet)
        {
            switch (packet.Data[0])
            {
                case ChatPacket: // relayed to every player, the sender too: the local client is the only other one
                    SteamNetworking.Send(SNet.Master!.Lookup, SNet.LocalPlayer!.Lookup, packet.Data, (int)SNet_ChannelType.SessionOrderCritical, packet.Arrival);
                    break;
                case NavStatePacket:
                    SetMarker(packet.Data[1], Decode<pNavMarkerState>(packet.Data), packet.Arrival, (SNet_ChannelType)packet.Channel);
                    break;
                case NavInteractionPacket:
                    var interaction = Decode<pNavMarkerInteraction>(packet.Data);
                    SetMarker(packet.Data[1], new pNavMarkerState
                    {
                        status = interaction.type == eNavMarkerInteractionType.Place ? eNavMarkerStatus.Visible : eNavMarkerStatus.Hidden,
                        style = interaction.style,
                        worldPos = interaction.worldPos,
                        terminalItemId = interaction.terminalItemId,
                    }, packet.Arrival, (SNet_ChannelType)packet.Channel);
                    break;
            }
        }

        private void SetMarker(int slot, pNavMarkerState state, float time, SNet_ChannelType channel)
        {
            _markers[slot] = state;
            _markerHideTimes[slot] = time + GuiManager.Current.m_playerPings[slot].AutoHideDelay;
            MasterSend(NavStatePacket, slot, state, channel, time);
        }

        private static void MasterSend<T>(byte kind, int key, T data, SNet_ChannelType channel, float time) =>
            SteamNetworking.Send(SNet.Master!.Lookup, SNet.LocalPlayer!.Lookup, Encode(kind, (byte)key, data), (int)channel, time);

        private static void ClientReceive(ReadOnlySpan<byte> data, CSteamID remote)
        {
            switch (data[0])
            {
                case ChatPacket:
                    PlayerChatManager.Current.DoSendChatMessage(Decode<PlayerChatManager.pChatMessage>(data));
                    break;
                case NavStatePacket:
                    GuiManager.Current.m_playerPings[data[1]].m_stateReplicator.ReceiveState(Decode<pNavMarkerState>(data));
                    break;
                case LocomotionPacket:
                    ((SNet_Core_STEAM)SNet.Core).m_playerLookup[remote.m_SteamID].m_agent.Sync.IncomingLocomotion(Decode<pPlayerLocomotion>(data));
                    break;
            }
        }
    }
}
