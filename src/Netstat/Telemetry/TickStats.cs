namespace Netstat.Telemetry
{
    public struct TickStats
    {
        /// <summary>Seconds between the player's position updates.</summary>
        public float TickTime;
    }
}
