/*
 * Periodically samples resource usage of processes, optionally drops those under the configured
 * CPU and memory minimums, and stores each remaining one as a new JSON storage record. The
 * constructor takes its first interval from the remote configuration, subscribes to configuration
 * changes so the interval can be retuned later, and then starts the worker. On each tick a fresh
 * database context is resolved. CollectData stages records through that context's Add method, and
 * SaveChanges then writes them all in one batch. Failures while collecting are logged and
 * swallowed, so records staged before the failure are still saved.
 */
using App.Enums;
using App.Extensions;
using App.Helpers;
using App.Interfaces;
using App.Models;
using App.Models.Config;
using App.Models.ProcessMetrics;
using Autofac;
using Awesome.Worker.Base;
using LazyCache;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Serilog;
using System.Reactive.Linq;

namespace App.Workers.ProcessMetrics;

/// <summary>
/// Сбор метрик выбранных процессов
/// </summary>
public sealed class ProcessResourceCollectWorker : BaseWorker
{
    private readonly Guid _deviceGuid;
    private readonly IRemoteConfigurationService _configurationService;
    private readonly ProcessMetricsCollector _metricsCollector;

    public ProcessResourceCollectWorker( IAppCache appCache, ILogger logger, IRemoteConfigurationService configurationService, TerminalInfo terminalInfo, ProcessMetricsCollector metricsCollector) 
        : base(nameof(ProcessResourceCollectWorker), CalculateInterval(configurationService.Get().ProcessResourceCollectConifg.CollectWorkerInterval), logger)
    {
        _deviceGuid = terminalInfo.DeviceGuid;
        _configurationService = configurationService;
        _metricsCollector = metricsCollector;

        // Config changes are throttled to one second. Null or non-positive values keep the current
        // interval.
        _configurationService.Changed
            .Throttle(1.Seconds())
            .Subscribe(newConfig =>
            {
                // Unlike the constructor, this path applies no 5 second fallback. A new value of 0
                // or -2 fails the check below and leaves the current interval in place.
                var newInterval = TimeSpan.FromSeconds(newConfig?.ProcessResourceCollectConifg?.CollectWorkerInterval ?? base.Interval.TotalSeconds);

                if (newInterval > TimeSpan.Zero && base.Interval != newInterval)
                {
                    base.ChangeInterval(newInterval);
                }
            });

        // Start is called only after all fields are assigned and the change subscription exists,
        // so the first tick has the collector and device id available.
        Start();
    }

    public override void Elapsed()
    {
        try
        {
            // Each tick uses its own context, and the using disposes it at the end, so tracked
            // entities do not build up across ticks.
            using var dbContext = AppContext.Container.Resolve<AppDbContext>();
            // CollectData only stages entities through Add. Nothing reaches the database until
            // SaveChanges on the next line.
            CollectData(dbContext.StorageItems.Add);
            dbContext.SaveChanges();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, ex.Message);
        }
    }

    private void CollectData( Func<StorageItem, EntityEntry<StorageItem>?> add)
    {
        try
        {
            List<ProcessResourceUsageItem> processMetrics = _metricsCollector.GetAllProcessesMetrics();

            // With limits enabled, only processes over a threshold are kept, and a run with none
            // stores nothing.
            if (_configurationService.Get().ProcessResourceCollectConifg.LimitsEnabled)
            {
                Console.WriteLine($"   До проверки лимитов: {processMetrics.Count}");
                processMetrics = CheckLimits(_configurationService.Get().ProcessResourceCollectConifg.CollectLimits, processMetrics);
                Console.WriteLine($"После проверки лимитов: {processMetrics.Count}");

                if (!processMetrics.Any())
                {
                    return;
                }
            }

            // Every kept process gets its own StorageItem, tagged with this terminal's id.
            processMetrics.ForEach(item =>
            {
                // The terminal id is set before ToJson, so it is part of the serialized payload.
                item.TerminalId = _deviceGuid;
                add(new StorageItem
                {
                    CreatedAt = DateTime.Now,
                    Id = Guid.NewGuid(),
                    JsonData = item.ToJson(),
                    Status = StorageItemStatus.New,
                    Type = StorageItemType.ProcessResources
                });
            });
        }
        catch (Exception ex)
        {
            // Errors are logged at information level and not rethrown, so Elapsed still calls
            // SaveChanges for any items added before the failure.
            Logger.Information(ex, "[{WorkerName}] Error while collecting process metrics: {ErrMsg}", nameof(ProcessResourceCollectWorker), ex.Message);
        }
    }

    private void LogMetrics(List<ProcessResourceUsageItem> processMetrics)
    {
        processMetrics.ForEach(metric =>
        {
            Console.WriteLine("Process: " + metric.ProcessName);
            Console.WriteLine("  Path: " + metric.ExecutablePath);
            Console.WriteLine($"  CPU: {metric.CpuUsage:F2}%");
            Console.WriteLine($"  Memory: {metric.MemoryUsage:F2}% (Working Set)");
            Console.WriteLine("----------------------------------" + Environment.NewLine);
        });
    }

    /// <summary>
    /// A process is kept if either CPU or memory is above its minimum. With a minimum of 0, any
    /// nonzero usage passes.
    /// </summary>
    private List<ProcessResourceUsageItem> CheckLimits(ProcessResourceCollectLimits limits, List<ProcessResourceUsageItem> metrics )
    {
        // Both comparisons are strict. With minimums CPU 10 and memory 5, a process at CPU 3 and
        // memory 7 is kept because of memory. A process at exactly CPU 10 and memory 5 is dropped.
        return metrics.Where(x => x.CpuUsage > limits.MinCpuUsagePercent || x.MemoryUsage > limits.MinMemoryUsagePercent).ToList();
    }

    /// <summary>
    /// Values are in seconds. Below 1 falls back to 5 seconds.
    /// </summary>
    private static TimeSpan CalculateInterval(int interval)
    {
        // For example, -3 or 0 gives 5 seconds, and 1 gives 1 second.
        if (interval < 1)
        {
            return 5.Seconds();
        }
        return interval.Seconds();
    }
}
