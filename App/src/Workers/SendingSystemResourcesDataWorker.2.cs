/*
 * Uploads queued SystemResources items. Its send interval comes in seconds from the remote
 * system-metrics settings and is updated when that configuration changes.
 */
using System.Reactive.Linq;
using App.Enums;
using App.Extensions;
using App.Interfaces;
using App.Models;
using App.Models.Config;
using App.Models.SystemMetrics;
using Awesome.Worker.Base;
using Serilog;

namespace App.Workers;

public class SendingSystemResourcesDataWorker : SendingDataWorker<SystemResourceUsageItem>
{
    private readonly IRemoteConfigurationService _configurationService;

    public SendingSystemResourcesDataWorker(ILogger logger, TerminalInfo terminalInfo, ITerminalMonitoringService monitoringService, IRemoteConfigurationService configurationService) // Сбор метрик запускаем только при необходимости
        : base(logger, terminalInfo,
                  items => monitoringService.SendSystemResourcesItems(items.Item1, items.Item2, items.Item3).Wait(),
                   StorageItemType.SystemResources,
                  CalculateInterval(configurationService.Get().SystemMetricsCollectConfig.SendWorkerInterval))
    {
        _configurationService = configurationService;

        // Each change is throttled to the last one in a one-second quiet spell. A missing section
        // keeps the current interval, and a value of 0 or less is ignored, so the interval only
        // changes to a positive value.
        _configurationService.Changed
            .Throttle(1.Seconds())
            .Subscribe(newConfig =>
            {
                var newInterval = TimeSpan.FromSeconds(newConfig?.SystemMetricsCollectConfig?.SendWorkerInterval ?? base.Interval.TotalSeconds);

                if (newInterval > TimeSpan.Zero && base.Interval != newInterval)
                {
                    base.ChangeInterval(newInterval);
                }
            });
    }

    /// <summary>
    /// A value below 1 yields null instead of a non-positive interval, and 60 yields one minute.
    /// </summary>
    private static TimeSpan? CalculateInterval(int interval)
    {
        if (interval < 1)
        {
            return null;
        }
        return interval.Seconds();
    }
}
