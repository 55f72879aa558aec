namespace App.Models.Config
{
    /// <summary>
    /// System-wide metric collection settings: enabled by default, with collect and send worker
    /// intervals and a switchable set of minimum limits.
    /// </summary>
    public class SystemMetricsCollectConfig
    {
        public bool CollectingEnabled { get; set; } = true;
        
        public int CollectWorkerInterval { get; set; }

        public int SendWorkerInterval { get; set; }

        public SystemMetricsCollectLimits CollectLimits { get; set; }

        public bool LimitsEnabled { get; set; }
    }
}
