using HarmonyLib;
using SNetwork;
using UnityEngine;

// WARN: This is a pretty hacky solution to ping (through abuse of internal GTFO mechanics & designed not to be used for practical purposes)
//       It was only designed for display purposes. As such, certain aspects of the code are suboptimal
//       and could be a point for further development in the future.
//       I did, however, try to design the mods functionality, so its less likely to crash clients:
//       - the mod is designed so that it won't send an excessive amount of packets
//       - a lot of measures are taken to make sure its hard to stress the chat manager (as it is a pretty small queue)
namespace Netstat.Telemetry
{
    [HarmonyPatch]
    internal class ChatPinger : MonoBehaviour, IPinger
    {
        /// <summary>
        /// XOR mask applied to the local lookup while a probe is sent, and to incoming sender
        /// lookups, so our own echoed probes can be told apart from other chat.
        /// </summary>
        private const ulong  MAGIC_NUMBER = 11474180236421424882UL;

        private static uint BUFFER_SIZE = 10;
        private static PingInfo[] _buffer = new PingInfo[BUFFER_SIZE];
        private static uint _seqNumber = 0;

        private static float _lastPingReceived = 0.0f;

        /// <summary>
        /// Reads 0 on the host or with no master, because probes only run from a client to the
        /// master.
        /// </summary>
        public static float Ping => SNet.Master != null && !SNet.IsMaster ? _ping : 0f;
        private static float _ping = 0.0f;
        public static float RawPing => SNet.Master != null && !SNet.IsMaster ? _rawPing : 0f;
        private static float _rawPing = 0.0f;
        public static float Jitter => SNet.Master != null && !SNet.IsMaster ? _jitter : 0f;
        private static float _jitter = 0.0f;
        public static float RawJitter => SNet.Master != null && !SNet.IsMaster ? _rawJitter : 0f;
        private static float _rawJitter = 0.0f;

        public static bool IsDesynced { get; private set; }

        /// <summary>
        /// Restarts the sequence at 0 and primes slot 0 so the first send and the receive window
        /// check agree.
        /// </summary>
        public static void Start()
        {
            _seqNumber = 0;
            _buffer[_seqNumber].SeqNumber = _seqNumber;
            _buffer[_seqNumber].Ackd = false;
            _running = true;
        }

        private static bool _running = false;

        private static void Pause()
        {
            _running = false;
        }

        [HarmonyPatch(typeof(SNet_SessionHub), "OnJoinedLobby")]
        [HarmonyPrefix]
        private static void SNet_SessionHub_OnJoinedLobby()
        {
            Start();
        }

        [HarmonyPatch(typeof(SNet_SessionHub), "LeaveHub")]
        [HarmonyPrefix]
        private static void SNet_SessionHub_LeaveHub()
        {
            Pause();
        }

        private unsafe void Update()
        {
            var manager = PlayerChatManager.Current;
            if (manager == null)
                return;

            // Make sure the chat manager is in the correct mode:
            manager.m_sendChatMessage.m_channelType = SNet_ChannelType.SessionOrderCritical;

            // Runs only in Chat mode, or in Hybrid mode outside a level; MarkerPinger covers
            // Hybrid inside a level.
            if ((Config.ConfigMgr.PingerType != NetstatAPI.PingerTypeEnum.Hybrid ||
                GameStateManager.CurrentStateName == eGameStateName.InLevel) &&
                Config.ConfigMgr.PingerType != NetstatAPI.PingerTypeEnum.Chat)
                return;

            if (!_running)
                return;

            if (SNet.IsMaster)
            {
                IsDesynced = false;
                return;
            }

            if (SNet.Master == null)
                return;

            Player.PlayerAgent? localPlayer = Player.PlayerManager.GetLocalPlayerAgent();
            if (localPlayer == null)
                return;

            float now = SystemTime.Now;

            if (now > _nextPingSendTime)
            {
                // At most one probe every 0.5 s; no echo for more than 1 s flags desync.
                _nextPingSendTime = now + 0.5f;

                if (now - _lastPingReceived > 1f)
                {
                    IsDesynced = true;
                }

                // Stamps the slot for the current sequence, then pre-labels the next slot.
                // Example: _seqNumber 12 fills slot 2, then slot 3 gets SeqNumber 13, which the
                // receive window compares against.
                ref PingInfo ping = ref _buffer[_seqNumber++ % BUFFER_SIZE];
                ping.SendTime = now;
                ping.Ackd = false;
                _buffer[_seqNumber % BUFFER_SIZE].SeqNumber = _seqNumber;

                string message;
                // The 4 bytes of the sequence number become two UTF-16 chars; OnPingReceive reads
                // them back as a uint.
                fixed (uint* ptr = &ping.SeqNumber)
                    message = new string((char*)ptr, 0, 2);

                // Lookup is XOR'd just to make sure network won't reject the packet immediately
                localPlayer.Owner.Lookup ^= MAGIC_NUMBER;
                PlayerChatManager.WantToSentTextMessage(
                    localPlayer, 
                    message,
                    null
                );
                // The second XOR restores the real lookup; the send must sit between the two XORs.
                localPlayer.Owner.Lookup ^= MAGIC_NUMBER;
            }
        }

        private static float _nextPingSendTime = 0f;

        [HarmonyPatch(typeof(PlayerChatManager), "DoSendChatMessage")]
        [HarmonyPrefix]
        private static unsafe bool OnPingReceive(PlayerChatManager __instance, PlayerChatManager.pChatMessage data)
        {
            // Anything that is not our own masked probe falls through. The original handler runs
            // only if the sender lookup belongs to a known player, so masked probes from other
            // clients are dropped.
            if (!_running
                || SNet.IsMaster 
                || SNet.Master == null || SNet.LocalPlayer == null
                || (data.fromPlayer.lookup ^ MAGIC_NUMBER) != SNet.LocalPlayer.Lookup)
            {
                var core = SNet.Core.TryCast<SNet_Core_STEAM>();
                if (core == null)
                    return true;

                return core.m_playerLookup.ContainsKey(data.fromPlayer.lookup);
            }

            float receiveTime = SystemTime.Now;

            uint seqNumber;
            fixed (char* ptr = data.message.m_data)
                seqNumber = *(uint*)ptr;

            // Unsigned difference from the newest sequence: 10 or more behind, or ahead (wraps
            // large), means the slot was reused. Example: newest 13, received 5 gives 8 and is
            // kept; received 3 gives 10 and is dropped.
            if ((_buffer[_seqNumber % BUFFER_SIZE].SeqNumber - seqNumber) >= BUFFER_SIZE)
                return false;

            ref PingInfo ping = ref _buffer[seqNumber % BUFFER_SIZE];
            // Each sequence is counted once even if echoed twice.
            if (ping.Ackd)
                return false;

            ping.Ackd = true;
            ping.RecvTime = receiveTime;

            // Round trip in seconds, clamped to 0..1.
            float newPing = Mathf.Clamp(ping.RecvTime - ping.SendTime, 0f, 1f);
            _rawJitter = Mathf.Abs(newPing - _rawPing);
            _rawPing = newPing;

            // Jitter averages with weight 1/16, ping with weight 1/2. Example: _ping 0.10 and raw
            // 0.20 give 0.15.
            _jitter += (_rawJitter - _jitter) / 16f;
            _ping = 0.5f * _ping + 0.5f * _rawPing;

            _lastPingReceived = receiveTime;
            IsDesynced = false;

            return false;
        }
    }
}
