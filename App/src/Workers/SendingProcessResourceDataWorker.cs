/*
 * Sends ProcessResources items on an interval read from
 * ProcessResourceCollectConifg.SendWorkerInterval, in seconds, and retunes it when the remote
 * configuration changes.
 */
namespace App.Workers;

using Awesome.Worker.Base;

using System;
using System.Reactive.Linq;

using App.Enums;
using App.Extensions;
using App.Interfaces;
using App.Models;
using App.Models.Config;
using App.Models.ProcessMetrics;

public class SendingProcessResourceDataWorker : SendingDataWorker<ProcessResourceUsageItem>
{
    private readonly IRemoteConfigurationService _configurationService;

    public SendingProcessResourceDataWorker(
        Serilog.ILogger logger,
        TerminalInfo terminalInfo,
        ITerminalMonitoringService monitoringService,
        IRemoteConfigurationService configurationService)
        : base(
            logger,
            terminalInfo,
            args =>
            {
                monitoringService.SendProcessResourcesItems(args.deviceId, args.componentToken, args.items).Wait();
            },
            StorageItemType.ProcessResources,
            CalculateInterval(configurationService.Get().ProcessResourceCollectConifg.SendWorkerInterval))
    {
        _configurationService = configurationService;

        // Bursts of change notifications are throttled to the last one after one quiet second; a
        // missing config section keeps the current Interval, so nothing changes.
        _configurationService.Changed
            .Throttle(1.Seconds())
            .Subscribe(newConfig =>
            {
                var newInterval = TimeSpan.FromSeconds(newConfig?.ProcessResourceCollectConifg?.SendWorkerInterval ?? Interval.TotalSeconds);
                // Zero or negative seconds are ignored, and an equal interval skips the reset.
                if (newInterval > TimeSpan.Zero && Interval != newInterval)
                {
                    ChangeInterval(newInterval);
                }
            });

        Start();
    }

    /// <summary>
    /// Below 1 second yields null, so the base falls back to one minute; 30 yields 30 seconds.
    /// </summary>
    private static TimeSpan? CalculateInterval(int interval) => interval >= 1 ? interval.Seconds() : null;
}
