/*
 * Holds eight unsigned 32-bit counters for bytes and packets received and sent. Each count has an
 * underscore-prefixed field paired with a plainly named one. The parameterless constructor sets
 * all eight to zero.
 */
namespace Netstat.Telemetry
{
    public struct ChannelStats
    {
        public uint _accumulatedBytesReceived = 0;
        public uint BytesReceived = 0;
        public uint _accumulatedPacketsReceived = 0;
        public uint PacketsReceived = 0;

        public uint _accumulatedBytesSent = 0;
        public uint BytesSent = 0;
        public uint _accumulatedPacketsSent = 0;
        public uint PacketsSent = 0;

        public ChannelStats()
        {
            _accumulatedBytesReceived = 0;
            BytesReceived = 0;
            _accumulatedPacketsReceived = 0;
            PacketsReceived = 0;

            _accumulatedBytesSent = 0;
            BytesSent = 0;
            _accumulatedPacketsSent = 0;
            PacketsSent = 0;
        }
    }
}
