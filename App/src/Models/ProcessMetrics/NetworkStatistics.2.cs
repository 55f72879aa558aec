/*
 * Plain holder for a pair of sent and received byte counts.
 */
namespace App.Models.ProcessMetrics
{
    public class NetworkStatistics
    {
        public long BytesSent { get; set; }
        public long BytesReceived { get; set; }
    }
}
