/*
 * Plain per-process usage records. ProcessMetricsCollector fills ProcessResourceUsageItem with a
 * UTC timestamp and with CPU and memory as 0–1 fractions; the disk and network holders have no
 * logic.
 */
using System;

namespace App.Models.ProcessMetrics
{
    /// <summary>
    /// Данные об использовании ресурсов процессом
    /// </summary>
    public class ProcessResourceUsageItem
    {
        /// <summary>
        /// Each instance gets a fresh GUID, while TerminalId stays empty until a caller sets it.
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// Ссылка на терминал (GUID из Program.Id)
        /// </summary>
        public Guid TerminalId { get; set; } = Guid.Empty;

        public DateTime Timestamp { get; set; }
        public string ProcessName { get; set; }
        public string ExecutablePath { get; set; }
        public float CpuUsage { get; set; }
        public float MemoryUsage { get; set; }
    }

    public class ProcessDiskUsage
    {
        public float ReadSpeedMB { get; set; }
        public float WriteSpeedMB { get; set; }
    }

    public class ProcessNetworkUsage
    {
        public float BytesSentMB { get; set; }
        public float BytesReceivedMB { get; set; }
    }
}
