/*
 * Uploads queued ProcessResources items. Its send interval comes in seconds from the remote
 * process-resource settings and is updated whenever that configuration changes.
 */
using App.Enums;
using App.Extensions;
using App.Interfaces;
using App.Models;
using App.Models.Config;
using App.Models.ProcessMetrics;
using Awesome.Worker.Base;
using Serilog;
using System.Reactive.Linq;

namespace App.Workers;

public class SendingProcessResourceDataWorker : SendingDataWorker<ProcessResourceUsageItem>
{
    private readonly IRemoteConfigurationService _configurationService;

    public SendingProcessResourceDataWorker(ILogger logger,
        TerminalInfo terminalInfo,
        ITerminalMonitoringService monitoringService,
        IRemoteConfigurationService configurationService) // Сбор метрик запускаем только при необходимости
            : base(logger, terminalInfo,
                  items => monitoringService.SendProcessResourcesItems(items.Item1, items.Item2, items.Item3).Wait(),
                  StorageItemType.ProcessResources,
                  CalculateInterval(configurationService.Get().ProcessResourceCollectConifg.SendWorkerInterval))
    {
        _configurationService = configurationService;

        // Throttle applies only the last change after a one-second quiet spell. A missing section
        // keeps the current interval, and a non-positive value is ignored, so runtime changes
        // never set zero. Example: SendWorkerInterval 30 switches the worker to 30 seconds, while
        // 0 leaves the interval as it is.
        _configurationService.Changed
            .Throttle(1.Seconds())
            .Subscribe(newConfig =>
            {
                var newInterval = TimeSpan.FromSeconds(newConfig?.ProcessResourceCollectConifg?.SendWorkerInterval ?? base.Interval.TotalSeconds);

                if (newInterval > TimeSpan.Zero && base.Interval != newInterval)
                {
                    base.ChangeInterval(newInterval);
                }
            });

        Start();
    }

    /// <summary>
    /// A value below 1 gives null rather than a zero or negative interval, and 15 gives 15 seconds.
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
