/*
 * These tests check the per-channel traffic counters in NetstatAPI.Channels, indexed by
 * SNet_ChannelType. They also check the graph sources that read those counters and the tick times
 * taken from locomotion. The counters hold the totals of the last completed one-second window, so
 * the tests wait for a window to close before asserting. The Send helper posts a reliable packet
 * on the BotCommands channel, and each test that changes locomotion puts it back to 0.05 s.
 */
using Netstat.Telemetry;
using Netstat.UI;
using SNetwork;
using Steamworks;
using Xunit;

namespace Netstat.Tests;

public class TrafficTests
{
    public TrafficTests() => Game.Init();

    private static bool Send(ulong to, int size) =>
        SteamNetworking.SendP2PPacket(new CSteamID(to), new byte[size], (uint)size, EP2PSend.k_EP2PSendReliable, (int)SNet_ChannelType.BotCommands);

    [Fact]
    public void TrafficPerChannelIsCountedAndGraphedInItsDirection()
    {
        // With the master sending locomotion every 0.1 s and the local player every 0.05 s, one
        // second holds about 10 received and 20 sent packets.
        SNet_SessionHub.Current!.MasterLocomotionInterval = 0.1f;
        Game.Run(2.5f);
        var nc = NetstatAPI.Channels[(int)SNet_ChannelType.GameNonCritical];
        Assert.InRange(nc.PacketsSent, 19u, 21u);     // the local player's locomotion
        Assert.InRange(nc.PacketsReceived, 9u, 11u);  // the master's
        Assert.True(NetstatAPI.Channels[(int)SNet_ChannelType.SessionOrderCritical].BytesReceived > 0); // chat pings
        // The total received also includes other channels, such as the chat pings.
        Assert.True(NetstatAPI.BytesReceived >= nc.BytesReceived + 1);

        var rx = StatConfigLib.RxChannelsShort.Sources[(int)SNet_ChannelType.GameNonCritical];
        var tx = StatConfigLib.TxChannelsShort.Sources[(int)SNet_ChannelType.GameNonCritical];
        // Each graph source reads the same counter, under a short channel label.
        Assert.Equal(("Rx NC", (float)nc.BytesReceived), (rx.Label, rx.ValueProvider()));
        Assert.Equal(("Tx NC", (float)nc.BytesSent), (tx.Label, tx.ValueProvider()));
        SNet_SessionHub.Current.MasterLocomotionInterval = 0.05f;
    }

    [Fact]
    public void CountsRollOverEachSecondPerChannelAndSkipFailedSends()
    {
        // Sends one byte, then runs frames until the window holding it is published, so the next
        // sends start in a fresh second.
        Send(SNet.Master!.Lookup, 1);
        while (NetstatAPI.Channels[(int)SNet_ChannelType.BotCommands].BytesSent != 1)
            Game.Run(0.01f); // until the second rolls over

        // A packet sent to the local player's own lookup is counted once as sent and once as
        // received.
        Assert.True(Send(SNet.LocalPlayer!.Lookup, 100)); // to itself: it comes back
        // Sending to lookup 0 fails, and the failed send must not be counted, which leaves the
        // totals at 100 bytes and 1 packet.
        Assert.False(Send(0, 50));
        Game.Run(1.05f);
        var bc = NetstatAPI.Channels[(int)SNet_ChannelType.BotCommands];
        Assert.Equal((100u, 1u, 100u, 1u), (bc.BytesSent, bc.PacketsSent, bc.BytesReceived, bc.PacketsReceived));
        Assert.Equal(0u, NetstatAPI.Channels[(int)SNet_ChannelType.SessionMigration].BytesSent);

        // A full second with no sends makes the next window read zero.
        Game.Run(1f);
        Assert.Equal(0u, NetstatAPI.Channels[(int)SNet_ChannelType.BotCommands].BytesSent);
    }

    [Fact]
    public void TickTimesComeFromLocomotionAndGrowWhileNoneComes()
    {
        var session = SNet_SessionHub.Current!;
        session.MasterLocomotionInterval = 0.1f;
        Game.Run(1f);
        // The master's tick time follows its 0.1 s interval, and the local player's follows 0.05
        // s.
        Assert.InRange(NetstatAPI.GetTickStat(SNet.Master!.Lookup).TickTime, 0.095f, 0.115f);
        Assert.InRange(NetstatAPI.GetTickStat(SNet.LocalPlayer!.Lookup).TickTime, 0.045f, 0.065f);

        // With no locomotion from the master, its tick time keeps growing with the time since the
        // last one, about 0.5 s here.
        session.MasterMoving = false;
        Game.Run(0.5f);
        Assert.InRange(NetstatAPI.GetTickStat(SNet.Master.Lookup).TickTime, 0.45f, 0.65f);

        // TickTimer.Start clears the stats, and a lookup with no player reads 0.
        TickTimer.Start();
        Assert.Equal(0f, NetstatAPI.GetTickStat(SNet.Master.Lookup).TickTime);
        Assert.Equal(0f, NetstatAPI.GetTickStat(12345).TickTime);
        session.MasterMoving = true;
        session.MasterLocomotionInterval = 0.05f;
    }
}
