namespace App.Models.Config
{
    /// <summary>
    /// Minimum CPU and memory usage percentages used as per-process collection limits.
    /// </summary>
    public class ProcessResourceCollectLimits
    {
        public float MinCpuUsagePercent { get; set; }

        public float MinMemoryUsagePercent { get; set; }
    }
}
