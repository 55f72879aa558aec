using System;

namespace App.Models.ProcessMetrics
{
    /// <summary>
    /// Stored per-process usage record with timestamp, name, path, CPU and memory. Unlike most
    /// other items here, TerminalId defaults to Guid.Empty and stays empty until assigned.
    /// </summary>
    public class ProcessResourceUsageItem
    {
        public Guid Id { get; set; } = Guid.NewGuid();

        public Guid TerminalId { get; set; } = Guid.Empty;

        public DateTime Timestamp { get; set; }

        public string ProcessName { get; set; }

        public string ExecutablePath { get; set; }

        public float CpuUsage { get; set; }

        public float MemoryUsage { get; set; }
    }
}
