/*
 * Top-level monitoring agent settings: a storage time, plus separate sections for system-wide and
 * per-process metric collection.
 */
namespace App.Models.Config
{
    public class MonitoringAgentConfig
    {
        public int StorageTime { get; set; }

        public SystemMetricsCollectConfig SystemMetricsCollectConfig { get; set; }

        public ProcessResourceCollectConifg ProcessResourceCollectConifg { get; set; }
    }
}
