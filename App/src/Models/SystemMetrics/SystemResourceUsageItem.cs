using System;

namespace App.Models.SystemMetrics
{
    /// <summary>
    /// Stored system-wide usage sample: CPU, memory and disk-time percentages, network megabytes
    /// and a timestamp. TerminalId defaults to Guid.Empty, not a new GUID.
    /// </summary>
    public class SystemResourceUsageItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public Guid TerminalId { get; set; } = Guid.Empty;

        public DateTime Timestamp { get; set; }

        public float CpuUsagePercent { get; set; }

        public float MemoryUsagePercent { get; set; }

        public float DiskTimePercent { get; set; }

        public float NetworkSentMB { get; set; }

        public float NetworkReceivedMB { get; set; }
    }
}
