/*
 * Defines ready-made graph settings and the data sources that feed them. Each StatGraphConfig
 * pairs an array of StatGraph.DataSource entries with a unit, a plot range, a sample rate and
 * number formatting. Each source is a label plus a callback that reads a live figure from
 * NetstatAPI or SNet. TryGet resolves a text key or an eNetstatGraph value to one of the shared
 * static configs.
 */
using Graphlib;
using Netstat.Telemetry;
using SNetwork;
using System;
using static Netstat.UI.StatSourceLib;

namespace Netstat.UI;


public class StatConfigLib
{
    /// <summary>
    /// Plots whole milliseconds without SI prefixes, starting from a 0–500 range with autoscaling
    /// in steps of 50.
    /// </summary>
    public static readonly StatGraphConfig Ping = new()
    {
        Sources = StatSourceLib.WPing,
        Unit = "ms",
        PlotMin = 0.0f,
        PlotMax = 500.0f,
        PlotAutoScale = true,
        PlotAutoScaleIncrement = 50.0f,
        AbbreviateWithSIPrefix = false,
        SampleRate = 2.0f,
        Precision = 0
    };

    /// <summary>
    /// Rx and Tx share one B/s graph. SI abbreviation lets large byte rates be shortened with K, M
    /// and similar prefixes.
    /// </summary>
    public static readonly StatGraphConfig RxTx = new()
    {
        Sources = WRxTx,
        Unit = "B/s",
        PlotMin = 0.0f,
        PlotMax = 1000.0f,
        PlotAutoScale = true,
        PlotAutoScaleIncrement = 500.0f,
        AbbreviateWithSIPrefix = true,
        SampleRate = 2.0f,
        Precision = 0
    };

    /// <summary>
    /// One series per SNet_ChannelType. Short channel names keep the labels compact.
    /// </summary>
    public static readonly StatGraphConfig RxChannelsShort = new()
    {
        Sources = WRxChannelsShort,
        Unit = "B/s",
        PlotMin = 0.0f,
        PlotMax = 1000.0f,
        PlotAutoScale = true,
        PlotAutoScaleIncrement = 500.0f,
        AbbreviateWithSIPrefix = true,
        SampleRate = 2.0f,
        Precision = 0
    };

    public static readonly StatGraphConfig TxChannelsShort = new()
    {
        Sources = WTxChannelsShort,
        Unit = "B/s",
        PlotMin = 0.0f,
        PlotMax = 1000.0f,
        PlotAutoScale = true,
        PlotAutoScaleIncrement = 500.0f,
        AbbreviateWithSIPrefix = true,
        SampleRate = 2.0f,
        Precision = 0
    };

    /// <summary>
    /// Local client and host tick times on one 0–200 ms graph.
    /// </summary>
    public static readonly StatGraphConfig CSTT = new()
    {
        Sources = WCSTT,
        Unit = "ms",
        PlotMin = 0.0f,
        PlotMax = 200.0f,
        PlotAutoScale = true,
        PlotAutoScaleIncrement = 50.0f,
        AbbreviateWithSIPrefix = false,
        SampleRate = 2.0f,
        Precision = 0
    };

    /// <summary>
    /// Matching is exact and case-sensitive. Any other key yields default(eNetstatGraph), so
    /// TryGet's result for an unknown key depends on whether that zero value is one of its cases.
    /// </summary>
    public static eNetstatGraph Str2GraphType(string key) =>
        key switch
        {
            "ping" => eNetstatGraph.Ping,
            "rxtx" => eNetstatGraph.RxTx,
            "rxchan" => eNetstatGraph.RxChan,
            "txchan" => eNetstatGraph.TxChan,
            "cstt" => eNetstatGraph.CSTT,
            _ => default
        };

    public static bool TryGet(string key, out StatGraphConfig conf) => TryGet(Str2GraphType(key), out conf);

    /// <summary>
    /// For unlisted values, returns false and sets conf to default, so callers must check the
    /// result before using conf.
    /// </summary>
    public static bool TryGet(eNetstatGraph type, out StatGraphConfig conf)
    {
        switch (type)
        {
            case eNetstatGraph.Ping:
                conf = Ping;
                break;
            case eNetstatGraph.RxTx:
                conf = RxTx;
                break;
            case eNetstatGraph.RxChan:
                conf = RxChannelsShort;
                break;
            case eNetstatGraph.TxChan:
                conf = TxChannelsShort;
                break;
            case eNetstatGraph.CSTT:
                conf = CSTT;
                break;
            default:
                conf = default;
                return false;
        }

        return true;
    }
}

/// <summary>
/// Each ValueProvider runs only when called, so the sources read current values at every sample
/// rather than once at static initialization.
/// </summary>
public static class StatSourceLib
{
    public static readonly StatGraph.DataSource Ping = new()
    {
        Label = "Ping",
        ValueProvider = () => NetstatAPI.PingMs
    };

    public static readonly StatGraph.DataSource Rx = new()
    {
        Label = "Rx",
        ValueProvider = () => NetstatAPI.BytesReceived,
    };

    public static readonly StatGraph.DataSource Tx = new()
    {
        Label = "Tx",
        ValueProvider = () => NetstatAPI.BytesSent,
    };

    /// <summary>
    /// Scales TickTime by 1000 to match the ms unit, so 0.016 becomes 16. With no local player it
    /// yields 0 and skips GetTickStat.
    /// </summary>
    public static readonly StatGraph.DataSource CTT = new()
    {
        Label = "CTT",
        ValueProvider = () => SNet.LocalPlayer ? NetstatAPI.GetTickStat(SNet.LocalPlayer.Lookup).TickTime * 1000.0f : 0.0f
    };

    /// <summary>
    /// The same figure for the session master, or 0 when there is none.
    /// </summary>
    public static readonly StatGraph.DataSource STT = new()
    {
        Label = "STT",
        ValueProvider = () => SNet.Master ? NetstatAPI.GetTickStat(SNet.Master.Lookup).TickTime * 1000.0f : 0.0f
    };

    public static readonly StatGraph.DataSource[] WPing = { Ping };

    public static readonly StatGraph.DataSource[] WRxTx = { Rx, Tx };

    /// <summary>
    /// Builds one source per SNet_ChannelType in enum order. Each lambda captures its own value and
    /// casts it to int to index NetstatAPI.Channels. The span therefore needs more entries than the
    /// largest enum value.
    /// </summary>
    public static readonly StatGraph.DataSource[] WRxChannels = Array.ConvertAll((SNet_ChannelType[])Enum.GetValues(typeof(SNet_ChannelType)), value => new StatGraph.DataSource()
    {
        Label = $"Tx {SteamP2P.SNetChannelType2Str(value)}",
        ValueProvider = () => NetstatAPI.Channels[(int)value].BytesSent
    });



    public static readonly StatGraph.DataSource[] WTxChannels = Array.ConvertAll((SNet_ChannelType[])Enum.GetValues(typeof(SNet_ChannelType)), value => new StatGraph.DataSource()
    {
        Label = $"Rx {SteamP2P.SNetChannelType2Str(value)}",
        ValueProvider = () => NetstatAPI.Channels[(int)value].BytesReceived
    });

    /// <summary>
    /// Same construction with short channel names; this array feeds RxChannelsShort.
    /// </summary>
    public static readonly StatGraph.DataSource[] WRxChannelsShort = Array.ConvertAll((SNet_ChannelType[])Enum.GetValues(typeof(SNet_ChannelType)), value => new StatGraph.DataSource()
    {
        Label = $"Rx {SteamP2P.SNetChannelType2StrShort(value)}",
        ValueProvider = () => NetstatAPI.Channels[(int)value].BytesReceived
    });



    /// <summary>
    /// Same construction with short channel names; this array feeds TxChannelsShort.
    /// </summary>
    public static readonly StatGraph.DataSource[] WTxChannelsShort = Array.ConvertAll((SNet_ChannelType[])Enum.GetValues(typeof(SNet_ChannelType)), value => new StatGraph.DataSource()
    {
        Label = $"Tx {SteamP2P.SNetChannelType2StrShort(value)}",
        ValueProvider = () => NetstatAPI.Channels[(int)value].BytesSent
    });

    /// <summary>
    /// Client and server tick time, drawn together.
    /// </summary>
    public static readonly StatGraph.DataSource[] WCSTT = { CTT, STT };
}
