/*
 * Periodically takes a system-wide resource snapshot of CPU, memory, disk time and network traffic
 * and queues it as a New SystemResources storage item. The collect interval comes in seconds from
 * the remote config and is re-applied when that config changes. When limits are enabled, a
 * snapshot is queued only if at least one configured threshold is exceeded, so quiet periods
 * produce no rows.
 */
using System.Reactive.Linq;
using App.Enums;
using App.Extensions;
using App.Helpers;
using App.Interfaces;
using App.Models;
using App.Models.Config;
using App.Models.SystemMetrics;
using Awesome.Worker.Base;
using LazyCache;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Serilog;

namespace App.Workers;

/// <summary>
/// Сбор метрик системы
/// </summary>
public sealed class SystemMetricsCollectWorker : BaseWorker
{
    private readonly Guid _deviceGuid;
    private readonly IRemoteConfigurationService _configurationService;

    public SystemMetricsCollectWorker(IAppCache appCache, ILogger logger, IRemoteConfigurationService configurationService, TerminalInfo terminalInfo)
        : base(nameof(SystemMetricsCollectWorker), CalculateInterval(configurationService.Get().SystemMetricsCollectConfig.CollectWorkerInterval), logger)
    {
        _deviceGuid = terminalInfo.DeviceGuid;
        _configurationService = configurationService;

        // This works like the send workers' update: a missing section or a non-positive value
        // leaves the interval unchanged.
        _configurationService.Changed
            .Throttle(1.Seconds())
            .Subscribe(newConfig =>
            {
                var newInterval = TimeSpan.FromSeconds(newConfig?.SystemMetricsCollectConfig?.CollectWorkerInterval ?? base.Interval.TotalSeconds);

                if (newInterval > TimeSpan.Zero && base.Interval != newInterval)
                {
                    base.ChangeInterval(newInterval);
                }
            });

        Start();
    }

    private void CollectData(Func<StorageItem, EntityEntry<StorageItem>?> add)
    {
        // Any failure while collecting or checking limits is logged at Information level and the
        // snapshot is dropped. Nothing is retried until the next tick.
        SystemResourceUsageItem? item = null;
        try
        {
            var collector = new SystemMetricsCollector();
            item = collector.GetSystemWideMetrics();
            item.TerminalId = _deviceGuid;

            // Example: with limits on and MinCpuUsagePercent 80, a snapshot at 85% CPU is queued.
            // One at 50% is discarded unless another limit is exceeded.
            if (_configurationService.Get().SystemMetricsCollectConfig.LimitsEnabled)
            {
                bool isLimitExceeded = IsAnyLimitExceeded(_configurationService.Get(), item);
                if (!isLimitExceeded)
                {
                    return;
                }
            }

            add(new StorageItem
            {
                CreatedAt = DateTime.Now,
                Id = Guid.NewGuid(),
                JsonData = item.ToJson(),
                Status = StorageItemStatus.New,
                Type = StorageItemType.SystemResources
            });
        }
        catch (Exception ex)
        {
            Logger.Information(ex, "[{WorkerName}] Error while collecting system metrics: {ErrMsg}", nameof(SystemMetricsCollectWorker), ex.Message);
        }
    }

    /// <summary>
    /// A threshold of 0 disables that check. The other checks use strict greater-than, and the
    /// first one exceeded returns true. With every threshold at 0 this returns false, so no
    /// snapshot is stored while limits are enabled.
    /// </summary>
    private bool IsAnyLimitExceeded(MonitoringAgentConfig config, SystemResourceUsageItem metrics)
    {
        var limits = config.SystemMetricsCollectConfig.CollectLimits;

        if (limits.MinCpuUsagePercent != 0d && metrics.CpuUsagePercent > limits.MinCpuUsagePercent)
            return true;

        if (limits.MinMemoryUsagePercent != 0d && metrics.MemoryUsagePercent > limits.MinMemoryUsagePercent)
            return true;

        if (limits.MinDiskTimePercent != 0d && metrics.DiskTimePercent > limits.MinDiskTimePercent)
            return true;

        if (limits.MinNetworkSentMB != 0d && metrics.NetworkSentMB > limits.MinNetworkSentMB)
            return true;

        if (limits.MinNetworkReceivedMB != 0d && metrics.NetworkReceivedMB > limits.MinNetworkReceivedMB)
            return true;

        return false;
    }

    /// <summary>
    /// Writes one snapshot as a block of log lines framed by dashed separators, with CPU and memory
    /// at two decimals and network totals at three.
    /// </summary>
    private void LogMetrics(SystemResourceUsageItem metrics)
    {
        Logger.Information("------------ Метрика");
        Logger.Information($"[{metrics.Timestamp:u}] Терминал: {metrics.TerminalId}");
        Logger.Information($"Общая загрузка CPU: {metrics.CpuUsagePercent:F2}");
        Logger.Information($"Использование памяти: {metrics.MemoryUsagePercent:F2}");
        Logger.Information($"Активность диска (Disk Time): {metrics.DiskTimePercent}");
        Logger.Information($"Сеть. Отправлено за интервал: {metrics.NetworkSentMB:F3} MB");
        Logger.Information($"Сеть. Получено за интервал: {metrics.NetworkReceivedMB:F3} MB");
        Logger.Information("------------");
    }

    /// <summary>
    /// Unlike the send workers, a value below 1 falls back to four minutes instead of null, and 90
    /// gives 90 seconds.
    /// </summary>
    private static TimeSpan CalculateInterval(int interval)
    {
        if (interval < 1)
        {
            return 4.Minutes();
        }
        return interval.Seconds();
    }
}
