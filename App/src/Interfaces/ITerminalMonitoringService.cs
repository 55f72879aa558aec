/*
 * Contract for sending monitoring data in batches. It has six methods, one per kind of item, and
 * each takes a device ID, a component token and an array of that item type, and completes as a
 * Task. The kinds match every StorageItemType value except None.
 */
using System.Threading.Tasks;
using App.Models;
using App.Models.ProcessMetrics;
using App.Models.SystemMetrics;

namespace App.Interfaces
{
    public interface ITerminalMonitoringService
    {
        Task SendNetworkItems(string deviceId, string componentToken, NetworkItem[] items);
        Task SendDiagnosticItems(string deviceId, string componentToken, DiagnosticItem[] items);
        Task SendRequestItems(string deviceId, string componentToken, RequestItem[] items);
        Task SendPerformanceMetricItems(string deviceId, string componentToken, PerformanceMetricItem[] items);
        Task SendSystemResourcesItems(string deviceId, string componentToken, SystemResourceUsageItem[] items);
        Task SendProcessResourcesItems(string deviceId, string componentToken, ProcessResourceUsageItem[] items);
    }
}
