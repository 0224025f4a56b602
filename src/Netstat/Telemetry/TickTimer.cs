using System.Collections.Generic;
using HarmonyLib;
using Player;
using UnityEngine;

namespace Netstat.Telemetry
{
    // Tick time from player locomotion: the time between a player's successive position updates
    // (20 a second while the player moves). The master's incoming updates give the server tick time,
    // the local player's outgoing ones the client tick time.
    [HarmonyPatch]
    public class TickTimer : MonoBehaviour
    {
        private struct PlayerTicks
        {
            public float LastUpdateTime;
            public float Interval;
        }

        private static readonly Dictionary<ulong, PlayerTicks> _players = new();

        public static void Start()
        {
            _players.Clear();
        }

        public static TickStats GetTickStat(ulong steamId)
        {
            if (!_players.TryGetValue(steamId, out var ticks))
                return default;

            // While no update comes, the tick time grows with the time since the last one:
            return new TickStats { TickTime = Mathf.Max(ticks.Interval, Time.time - ticks.LastUpdateTime) };
        }

        private static void OnLocomotion(PlayerSync sync)
        {
            ulong lookup = sync.m_agent.Owner.Lookup;
            float now = Time.time;

            if (_players.TryGetValue(lookup, out var ticks))
                _players[lookup] = new PlayerTicks { LastUpdateTime = now, Interval = now - ticks.LastUpdateTime };
            else
                _players[lookup] = new PlayerTicks { LastUpdateTime = now };
        }

        [HarmonyPatch(typeof(PlayerSync), nameof(PlayerSync.IncomingLocomotion))]
        [HarmonyPostfix]
        private static void PlayerSync_IncomingLocomotion(PlayerSync __instance) => OnLocomotion(__instance);

        [HarmonyPatch(typeof(PlayerSync), nameof(PlayerSync.SendLocomotion))]
        [HarmonyPostfix]
        private static void PlayerSync_SendLocomotion(PlayerSync __instance) => OnLocomotion(__instance);
    }
}
