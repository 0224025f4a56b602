/*
 * One ping's sequence number, send and receive times, and acknowledgement.
 */
namespace Netstat.Telemetry
{
    public struct PingInfo
    {
        public uint SeqNumber;
        public float SendTime;
        public float RecvTime;
        public bool Ackd;
    }
}
