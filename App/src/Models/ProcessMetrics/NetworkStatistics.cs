/*
 * Counts of bytes sent and received, held as 64-bit integers.
 */
namespace App.Models.ProcessMetrics
{
    public class NetworkStatistics
    {
        public long BytesSent { get; set; }

        public long BytesReceived { get; set; }
    }
}
