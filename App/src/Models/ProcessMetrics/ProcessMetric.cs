namespace App.Models.ProcessMetrics
{
    /// <summary>
    /// Snapshot of one process: its id, name and executable path, together with its CPU and memory
    /// usage.
    /// </summary>
    public class ProcessMetric
    {
        public int ProcessId { get; set; }

        public string ProcessName { get; set; }

        public string ExecutablePath { get; set; }

        public float CpuUsage { get; set; }

        public float MemoryUsage { get; set; }
    }
}
