/*
 * Samples a fixed set of 23 performance counters through PerformanceCounterCollector and queues
 * one PerformanceMetric storage item per value read. Elapsed, run with a 10-minute interval,
 * resolves a fresh AppDbContext, lets CollectData add items to it, and saves them together; a
 * failed save is logged and that sample is lost. Counter failures do not stop the loop: they are
 * gathered into one warning per run, passed to ThrottledLog under a fixed key.
 */
namespace App.Workers;

using Autofac;
using System;
using System.Text;
using Awesome.Worker.Base;
using App.Enums;
using App.Extensions;
using App.Helpers;
using App.Models;

public sealed class PerformanceMetricCollectWorker : BaseWorker
{
    /// <summary>
    /// Immutable counter address: category, counter name, and an optional instance, left null for
    /// single-instance categories such as Memory and System.
    /// </summary>
    private sealed class MetricDefinition
    {
        public MetricDefinition(string category, string parameter, string? instance = null)
        {
            Category = category;
            Parameter = parameter;
            Instance = instance;
        }

        public string Category { get; }

        public string Parameter { get; }

        public string? Instance { get; }
    }

    /// <summary>
    /// Passed to ThrottledLog as the interval for the collect-failure warning key.
    /// </summary>
    private static readonly TimeSpan ErrorLogInterval = TimeSpan.FromMinutes(30);
    private static readonly MetricDefinition[] MetricDefinitions =
    {
        new("Processor", "% Processor Time", "_Total"),
        new("Processor", "% User Time", "_Total"),
        new("Processor", "% Privileged Time", "_Total"),
        new("Processor", "Interrupts/sec", "_Total"),

        new("Memory", "Available MBytes"),
        new("Memory", "Committed Bytes"),
        new("Memory", "Page Faults/sec"),
        new("Memory", "Pages/sec"),
        new("Memory", "Cache Faults/sec"),

        new("PhysicalDisk", "Disk Reads/sec", "_Total"),
        new("PhysicalDisk", "Disk Writes/sec", "_Total"),
        new("PhysicalDisk", "Avg. Disk Queue Length", "_Total"),
        new("PhysicalDisk", "% Disk Time", "_Total"),
        new("PhysicalDisk", "Disk Bytes/sec", "_Total"),

        new("Network Interface", "Bytes Total/sec", "_Total"),
        new("Network Interface", "Bytes Received/sec", "_Total"),
        new("Network Interface", "Bytes Sent/sec", "_Total"),
        new("Network Interface", "Current Bandwidth", "_Total"),
        new("Network Interface", "Output Queue Length", "_Total"),

        new("System", "System Calls/sec"),
        new("System", "Context Switches/sec"),
        new("System", "Processes"),
        new("System", "Threads")
    };

    private readonly Guid _deviceGuid;
    private readonly PerformanceCounterCollector _counterCollector;

    public PerformanceMetricCollectWorker(
        Serilog.ILogger logger,
        TerminalInfo terminalInfo,
        PerformanceCounterCollector counterCollector)
        : base("PerformanceMetricCollectWorker", TimeSpan.FromMinutes(10), logger)
    {
        _deviceGuid = terminalInfo.DeviceGuid;
        _counterCollector = counterCollector;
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
        var failedMetricsCount = 0;
        Exception? lastError = null;
        var failedMetrics = new StringBuilder();

        // Each definition is tried once per run; the stored item keeps category and parameter but
        // not the instance.
        foreach (var metric in MetricDefinitions)
        {
            if (_counterCollector.TryGetNextValue(metric.Category, metric.Parameter, metric.Instance, out var value, out var exception))
            {
                add(new StorageItem
                {
                    Id = Guid.NewGuid(),
                    CreatedAt = DateTime.Now,
                    Status = StorageItemStatus.New,
                    Type = StorageItemType.PerformanceMetric,
                    JsonData = new PerformanceMetricItem
                    {
                        Id = Guid.NewGuid(),
                        TerminalId = _deviceGuid,
                        Category = metric.Category,
                        Parameter = metric.Parameter,
                        Value = value,
                        ExecutionTime = DateTimeOffset.UtcNow
                    }.ToJson()
                });
                continue;
            }

            // A false result with no exception is skipped silently and is not counted as a
            // failure.
            if (exception is null)
            {
                continue;
            }

            failedMetricsCount++;
            // The ??= keeps the first exception of the run, which is the one attached to the
            // warning.
            lastError ??= exception;

            // Builds a comma-separated list, e.g. two failures give "Memory/Pages/sec,
            // System/Threads".
            if (failedMetrics.Length > 0)
            {
                failedMetrics.Append(", ");
            }

            failedMetrics.Append(metric.Category).Append('/').Append(metric.Parameter);
        }

        // Warns, in Russian, that FailedCount of TotalCount performance metrics could not be
        // collected, listing them; with 3 failures the message reads 3 of 23.
        if (failedMetricsCount > 0)
        {
            ThrottledLog.Warning(
                Logger,
                "performance-metric:collect",
                ErrorLogInterval,
                lastError,
                "Не удалось собрать {FailedCount} из {TotalCount} показателей производительности: {FailedMetrics}",
                failedMetricsCount,
                MetricDefinitions.Length,
                failedMetrics.ToString());
        }
    }
}
