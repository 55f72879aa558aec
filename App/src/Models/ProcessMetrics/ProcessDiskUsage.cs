namespace App.Models.ProcessMetrics
{
    /// <summary>
    /// Read and write speeds of one process's disk activity, in megabytes.
    /// </summary>
    public class ProcessDiskUsage
    {
        public float ReadSpeedMB { get; set; }

        public float WriteSpeedMB { get; set; }
    }
}
