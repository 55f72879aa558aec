namespace App.Models.ProcessMetrics
{
    /// <summary>
    /// Network traffic of one process, sent and received, in megabytes.
    /// </summary>
    public class ProcessNetworkUsage
    {
        public float BytesSentMB { get; set; }

        public float BytesReceivedMB { get; set; }
    }
}
