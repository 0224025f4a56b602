/*
 * Declares static Ping and IsDesynced properties that pinger types expose.
 */
namespace Netstat.Telemetry
{
    internal interface IPinger
    {
        public static bool IsDesynced { get; }

        public static float Ping { get; }
    }
}
