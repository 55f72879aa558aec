namespace App.Models.Config
{
    /// <summary>
    /// Minimum thresholds for system metrics: CPU, memory and disk time as percentages, and network
    /// sent and received in megabytes.
    /// </summary>
    public class SystemMetricsCollectLimits
    {
        public float MinCpuUsagePercent { get; set; }

        public float MinMemoryUsagePercent { get; set; }

        public float MinDiskTimePercent { get; set; }

        public float MinNetworkSentMB { get; set; }

        public float MinNetworkReceivedMB { get; set; }
    }
}
