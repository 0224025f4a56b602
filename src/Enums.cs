/*
 * Bit-flag names for Netstat's graphs and data series, which can be combined with bitwise OR.
 */
using System;

namespace Netstat
{
    [Flags]
    public enum eNetstatGraph
    {
        Ping = 1,
        RxTx = 2,
        RxChan = 4,
        TxChan = 8,
        CSTT = 16
    }

    [Flags]
    public enum eNetstatData
    {
        Ping = 1,
        Rx = 2,
        Tx = 4,
        STT = 8,
        CTT = 16
    }
}
