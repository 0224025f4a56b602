/*
 * These tests check NetstatAPI's ping readings against the round-trip time set on SteamNetworking,
 * advancing the game in 10 ms frames with Game.Run. Hybrid mode picks the chat pinger in the lobby
 * and the marker pinger in a level. All tests share one loaded plug-in and session, so each one
 * that changes the round trip, game state or pinger type sets them back afterwards, usually by
 * rejoining at 0.08 s.
 */
using System;
using Player;
using SNetwork;
using Steamworks;
using UnityEngine;
using Xunit;
using static Netstat.NetstatAPI;

namespace Netstat.Tests;

public class PingTests
{
    private const ulong ChatPingMagic = 11474180236421424882UL; // ChatPinger's MAGIC_NUMBER

    public PingTests() => Game.Init();

    private static PlayerChatManager.pChatMessage Message(ulong lookup, string text) =>
        new() { fromPlayer = { lookup = lookup }, message = { m_data = text } };

    [Fact]
    public void ChatPingInTheLobbyMeasuresTheRoundTrip()
    {
        Game.Rejoin(0.2f);
        Game.Run(3f);
        Assert.Equal(PingerTypeEnum.Chat, EffectivePingerType);
        // A 0.2 s round trip should read as 200 ms, with a margin for the 10 ms frame step.
        Assert.InRange(PingMs, 195, 215);
        Assert.False(IsDesynced);
        Game.Rejoin(0.08f);
    }

    [Fact]
    public void MarkerPingInALevelMeasuresTheRoundTripAndPausesWhileTheOwnMarkerShows()
    {
        try
        {
            // Entering a level and starting gameplay makes Hybrid switch to the marker pinger.
            GameStateManager.CurrentStateName = eGameStateName.InLevel;
            RundownManager.OnExpeditionGameplayStarted?.Invoke();
            SteamNetworking.RoundTripTime = 0.15f;
            Game.Run(3f);
            Assert.Equal(PingerTypeEnum.Marker, EffectivePingerType);
            Assert.InRange(PingMs, 145, 165);

            // At this round trip a ping is always on its way after the mark: the pinger gives the marker back.
            SteamNetworking.RoundTripTime = 0.6f;
            // The local player's own marker, taken from the slot the pinger also uses.
            var marker = GuiManager.Current.m_playerPings[SNet.LocalPlayer!.PlayerSlotIndex()];
            GuiManager.AttemptSetPlayerPingStatus(PlayerManager.GetLocalPlayerAgent()!, true, new Vector3(1, 2, 3));
            Game.Run(2.5f);
            Assert.Equal(eNavMarkerStatus.Visible, marker.m_status);
            Assert.False(IsPingerActive);
            Game.Run(3f);
            Assert.Equal(eNavMarkerStatus.Hidden, marker.m_status);
            Assert.True(IsPingerActive);
        }
        finally
        {
            // Ending the session and rejoining puts later tests back in the lobby at 80 ms.
            RundownManager.EndGameSession();
            Game.Rejoin(0.08f);
        }
    }

    [Fact]
    public void ChatMessageFromAnUnknownSenderIsDroppedAndARepeatedPingIgnored()
    {
        var chat = PlayerChatManager.Current;
        // A sender lookup of 12345 matches no player, so the message is dropped and only the
        // master's line reaches the log.
        chat.DoSendChatMessage(Message(12345, "who am I"));
        chat.DoSendChatMessage(Message(SNet.Master!.Lookup, "hello"));
        Assert.Equal($"{SNet.Master.Lookup}: hello", Assert.Single(chat.m_chatLog));
        // Cleared so that the later Assert.Empty sees only what this test sends.
        chat.m_chatLog.Clear();

        Game.Rejoin(0.08f);
        Game.Run(0.8f); // ping 0 (sent within half a second) is answered
        float ping = RawPing;
        // The sender is the local lookup XORed with the magic constant, so the message is handled
        // as a ping and not logged, and RawPing stays as it was.
        chat.DoSendChatMessage(Message(SNet.LocalPlayer!.Lookup ^ ChatPingMagic, "\0\0"));
        Assert.Equal(ping, RawPing);
        Assert.Empty(chat.m_chatLog);
    }

    [Fact]
    public void DesyncedAfterASecondWithoutAnswer()
    {
        // With a 1.5 s round trip, no answer has come by 1.2 s, so the pinger reports desync; by
        // 2.2 s the answer has arrived.
        Game.Rejoin(1.5f);
        Game.Run(1.2f);
        Assert.True(IsDesynced);
        Game.Run(1f);
        Assert.False(IsDesynced);
        Game.Rejoin(0.08f);
    }

    [Fact]
    public void PingerTypeChoosesChatOrMarkerByGameState()
    {
        try
        {
            // A fixed Chat type overrides the game state, so chat is used even in a level.
            Game.SetPingerType("Chat");
            GameStateManager.CurrentStateName = eGameStateName.InLevel;
            Assert.Equal(PingerTypeEnum.Chat, EffectivePingerType);
            SteamNetworking.RoundTripTime = 0.3f;
            Game.Run(3f);
            Assert.InRange(PingMs, 295, 320);

            Game.SetPingerType("Marker");
            GameStateManager.CurrentStateName = eGameStateName.Lobby;
            Assert.Equal(PingerTypeEnum.Marker, EffectivePingerType);
            // The marker pinger is not active while the game is in the lobby.
            Assert.False(IsPingerActive);

            Game.SetPingerType("Hybrid");
            Assert.Equal(PingerTypeEnum.Chat, EffectivePingerType);
        }
        finally
        {
            // Restores Hybrid and the lobby state for later tests.
            Game.SetPingerType("Hybrid");
            GameStateManager.CurrentStateName = eGameStateName.Lobby;
            Game.Rejoin(0.08f);
        }
    }
}
