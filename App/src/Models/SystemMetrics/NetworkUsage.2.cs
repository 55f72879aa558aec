/*
 * Holds four megabyte-valued figures for sent and received network traffic, two of them named as
 * totals; it has no logic.
 */
using System.Management;

namespace App.Models.SystemMetrics
{
    /// <summary>
    /// Информация об использовании сети
    /// </summary>
    public class NetworkUsage
    {
        public float TotalSentMB { get; set; }
        public float TotalReceivedMB { get; set; }
        public float SentMB { get; set; }
        public float ReceivedMB { get; set; }
    }
}
