/*
 * Periodically takes one system-wide resource sample from SystemMetricsCollector and queues it as
 * a SystemResources storage item for SendingSystemResourcesDataWorker. The interval comes from
 * SystemMetricsCollectConfig.CollectWorkerInterval and follows configuration changes. When limits
 * are enabled, a sample is kept only if at least one configured threshold is exceeded. Elapsed
 * resolves a fresh AppDbContext, lets CollectData add at most one item, and saves it.
 */
namespace App.Workers;

using Autofac;

using Awesome.Worker.Base;

using LazyCache;

using System;
using App.Enums;
using App.Extensions;
using App.Helpers;
using App.Interfaces;
using App.Models;
using App.Models.Config;
using App.Models.SystemMetrics;

using System.Reactive.Linq;

public sealed class SystemMetricsCollectWorker : BaseWorker
{
    private static readonly TimeSpan ErrorLogInterval = TimeSpan.FromMinutes(30);

    private readonly Guid _deviceGuid;
    private readonly IRemoteConfigurationService _configurationService;
    private readonly SystemMetricsCollector _metricsCollector;
    
    public SystemMetricsCollectWorker(IAppCache appCache, Serilog.ILogger logger, 
        IRemoteConfigurationService configurationService, 
        TerminalInfo terminalInfo, 
        SystemMetricsCollector metricsCollector) : base("SystemMetricsCollectWorker", CalculateInterval(configurationService.Get().SystemMetricsCollectConfig.CollectWorkerInterval), logger)
    {
        _deviceGuid = terminalInfo.DeviceGuid;
        _configurationService = configurationService;
        _metricsCollector = metricsCollector;

        // Throttled to the last change after one quiet second; a missing section keeps the current
        // Interval, and zero, negative or unchanged values leave it alone.
        _configurationService.Changed
            .Throttle(1.Seconds())
            .Subscribe(newConfig =>
            {
                var newInterval = TimeSpan.FromSeconds(newConfig?.SystemMetricsCollectConfig?.CollectWorkerInterval ?? Interval.TotalSeconds);
                if (newInterval > TimeSpan.Zero && Interval != newInterval)
                {
                    ChangeInterval(newInterval);
                }
            });

        Start();
    }

    public override void Elapsed()
    {
        try
        {
            using var dbContext = App.AppContext.Container.Resolve<AppDbContext>();
            CollectData(dbContext.StorageItems.Add);
            dbContext.SaveChanges();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, ex.Message);
        }
    }

    private void CollectData(Func<StorageItem, Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<StorageItem>> add)
    {
        try
        {
            var metrics = _metricsCollector.GetSystemWideMetrics();
            // A null sample adds nothing for this run and logs nothing.
            if (metrics is null)
            {
                return;
            }

            metrics.TerminalId = _deviceGuid;

            var config = _configurationService.Get();
            // With limits enabled and none exceeded, the sample is dropped; with limits disabled
            // every sample is stored.
            if (config.SystemMetricsCollectConfig.LimitsEnabled && !IsAnyLimitExceeded(config, metrics))
            {
                return;
            }

            add(new StorageItem
            {
                CreatedAt = DateTime.Now,
                Id = Guid.NewGuid(),
                JsonData = metrics.ToJson(),
                Status = StorageItemStatus.New,
                Type = StorageItemType.SystemResources
            });
        }
        catch (Exception exception)
        {
            // Collection errors are caught here, so Elapsed still calls SaveChanges; they go to
            // ThrottledLog with a 30-minute interval under a fixed key rather than to
            // Logger.Error.
            ThrottledLog.Warning(
                Logger,
                "system-metrics:collect",
                ErrorLogInterval,
                exception,
                "[{WorkerName}] Ошибка сбора системных метрик: {ErrMsg}",
                nameof(SystemMetricsCollectWorker),
                exception.Message);
        }
    }

    /// <summary>
    /// Returns true on the first metric strictly above its threshold; a threshold of 0 disables
    /// that check. E.g. MinCpuUsagePercent 80 with CPU at 85 returns true, while CPU at 80 falls
    /// through. If all five thresholds are 0 it returns false, so with limits enabled no sample is
    /// stored.
    /// </summary>
    private bool IsAnyLimitExceeded(
        MonitoringAgentConfig config,
        SystemResourceUsageItem metrics)
    {
        var limits = config.SystemMetricsCollectConfig.CollectLimits;

        if (limits.MinCpuUsagePercent != 0 &&
            metrics.CpuUsagePercent > limits.MinCpuUsagePercent)
        {
            return true;
        }

        if (limits.MinMemoryUsagePercent != 0 &&
            metrics.MemoryUsagePercent > limits.MinMemoryUsagePercent)
        {
            return true;
        }

        if (limits.MinDiskTimePercent != 0 &&
            metrics.DiskTimePercent > limits.MinDiskTimePercent)
        {
            return true;
        }

        if (limits.MinNetworkSentMB != 0 &&
            metrics.NetworkSentMB > limits.MinNetworkSentMB)
        {
            return true;
        }

        if (limits.MinNetworkReceivedMB != 0 &&
            metrics.NetworkReceivedMB > limits.MinNetworkReceivedMB)
        {
            return true;
        }

        return false;
    }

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
    /// Under 1 second falls back to four minutes, unlike the sending workers, which fall back to
    /// one minute.
    /// </summary>
    private static TimeSpan CalculateInterval(int interval)
    {
        return interval >= 1 ? interval.Seconds() : 4.Minutes();
    }
}
