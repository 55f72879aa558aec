/*
 * Samples a fixed list of Windows performance counters and turns each reading into a New
 * PerformanceMetric storage item tagged with this device's GUID. The worker runs on a ten-minute
 * interval and starts itself from the constructor. CollectData walks the list, CollectAndAddMetric
 * wraps each reading in a StorageItem and hands it to the caller's add delegate, and CollectMetric
 * does the actual counter read. A counter that cannot be found is logged and skipped, so one
 * missing counter does not stop the rest.
 */
using App.Enums;
using App.Extensions;
using App.Models;
using Awesome.Worker.Base;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Serilog;
using System.Diagnostics;

namespace App.Workers;

public sealed class PerformanceMetricCollectWorker : BaseWorker
{
    private readonly Guid _deviceGuid;

    public PerformanceMetricCollectWorker( ILogger logger, TerminalInfo terminalInfo) : base(nameof(PerformanceMetricCollectWorker), TimeSpan.FromMinutes(10), logger)
    {
        _deviceGuid = terminalInfo.DeviceGuid;
        Start();
    }

    /// <summary>
    /// The add delegate decides where items go, and its return value is ignored. Each counter that
    /// is found costs a one-second sleep, so the 23 calls below take about 23 seconds when all
    /// counters are present.
    /// </summary>
    private void CollectData( Func<StorageItem, EntityEntry<StorageItem>?> add)
    {
        CollectAndAddMetric( add, "Processor", "% Processor Time", "_Total"); // (_Total) -> avg value
        CollectAndAddMetric( add, "Processor", "% User Time", "_Total"); // (_Total) -> avg value
        CollectAndAddMetric( add, "Processor", "% Privileged Time", "_Total"); // (_Total) -> avg value
        CollectAndAddMetric( add, "Processor", "Interrupts/sec", "_Total"); // (_Total) -> avg value

        CollectAndAddMetric( add, "Memory", "Available MBytes");
        CollectAndAddMetric( add, "Memory", "Committed Bytes");
        CollectAndAddMetric( add, "Memory", "Page Faults/sec");
        CollectAndAddMetric( add, "Memory", "Pages/sec");
        CollectAndAddMetric( add, "Memory", "Cache Faults/sec");

        CollectAndAddMetric( add, "Physical Disk", "Disk Reads/sec", "_Total");
        CollectAndAddMetric( add, "Physical Disk", "Disk Writes/sec", "_Total");
        CollectAndAddMetric( add, "Physical Disk", "Avg. Disk Queue Length", "_Total");
        CollectAndAddMetric( add, "Physical Disk", "% Disk Time", "_Total");
        CollectAndAddMetric( add, "Physical Disk", "Disk Bytes/sec", "_Total");

        CollectAndAddMetric( add, "Network Interface", "Bytes Total/sec", "_Total");
        CollectAndAddMetric( add, "Network Interface", "Bytes Received/sec", "_Total");
        CollectAndAddMetric( add, "Network Interface", "Bytes Sent/sec", "_Total");
        CollectAndAddMetric( add, "Network Interface", "Current Bandwidth", "_Total");
        CollectAndAddMetric( add, "Network Interface", "Output Queue Length", "_Total");

        CollectAndAddMetric( add, "System", "System Calls/sec");
        CollectAndAddMetric( add, "System", "Context Switches/sec");
        CollectAndAddMetric( add, "System", "Processes");
        CollectAndAddMetric( add, "System", "Threads");
    }

    /// <summary>
    /// Only InvalidOperationException is caught, which includes the case where no category has the
    /// counter. Any other exception leaves this method and also skips the remaining counters in
    /// CollectData.
    /// </summary>
    private void CollectAndAddMetric( Func<StorageItem, EntityEntry<StorageItem>?> add, string category, string parameter, string instance = "_Total")
    {
        try
        {
            add(new StorageItem()
            {
                Id = Guid.NewGuid(),
                CreatedAt = DateTime.Now,
                Status = StorageItemStatus.New,
                Type = StorageItemType.PerformanceMetric,
                JsonData = CollectMetric(category, parameter, instance).ToJson()
            });
        }
        catch (InvalidOperationException)
        {
            base.Logger.Error("[PerformanceMetric] Do not collect metric category:{Category} parameter:{Parameter} instance:{Instance} value:{Value}", category, parameter, instance);
        }
    }

    private PerformanceMetricItem CollectMetric(string category, string parameter, string instance = "_Total")
    {
        // Lookup is by counter name across all categories: the first category that contains
        // parameter is used, and the category argument is only copied into the log and the result.
        // So a request for Interrupts/sec reads it from whichever enumerated category has a
        // counter of that name first.
        var categories = PerformanceCounterCategory.GetCategories();

        // Нужный счетчик может быть в разных "категориях", искнать в другой, если не нашли в первой
        foreach (PerformanceCounterCategory performanceCounterCategory in categories)
        {
            if (performanceCounterCategory.CounterExists(parameter))
            {
                // A multi-instance category (e.g. Processor) is read at the given instance, a
                // single-instance one (e.g. Memory) without one.
                var instanceName = performanceCounterCategory.CategoryType == PerformanceCounterCategoryType.MultiInstance ? instance : string.Empty;
                using (PerformanceCounter performanceCounter = new PerformanceCounter(performanceCounterCategory.CategoryName, parameter, instanceName))
                {
                    // Rate counters such as Disk Reads/sec return 0 on their first NextValue call.
                    // The first read therefore only primes the counter, and the second read, one
                    // second later, gives the rate over that second.
                    performanceCounter.NextValue();
                    Thread.Sleep(1000);

                    var value = performanceCounter.NextValue();

                    base.Logger.Information("[PerformanceMetric] Collect metric category:{Category} parameter:{Parameter} instance:{Instance} value:{Value}",
                        category, parameter, instance, value);

                    return new PerformanceMetricItem
                    {
                        Id = Guid.NewGuid(),
                        TerminalId = _deviceGuid,
                        Category = category,
                        Parameter = parameter,
                        Value = value,
                        ExecutionTime = DateTimeOffset.UtcNow
                    };
                }
            }
        }
        // Reached when no category has a counter with this name. CollectAndAddMetric catches this
        // exception and logs it.
        throw new InvalidOperationException();
    }
}
