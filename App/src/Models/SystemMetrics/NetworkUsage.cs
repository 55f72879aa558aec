namespace App.Models.SystemMetrics
{
    /// <summary>
    /// Network traffic in megabytes: running totals sent and received, plus separate sent and
    /// received amounts.
    /// </summary>
    public class NetworkUsage
    {
        public float TotalSentMB { get; set; }

        public float TotalReceivedMB { get; set; }

        public float SentMB { get; set; }

        public float ReceivedMB { get; set; }
    }
}
