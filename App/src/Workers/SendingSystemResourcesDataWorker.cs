/*
 * Sends SystemResources items written by SystemMetricsCollectWorker, at
 * SystemMetricsCollectConfig.SendWorkerInterval seconds, following that setting when configuration
 * changes; the base constructor starts it.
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
using App.Models.SystemMetrics;

public class SendingSystemResourcesDataWorker : SendingDataWorker<SystemResourceUsageItem>
{
	private readonly IRemoteConfigurationService _configurationService;

	public SendingSystemResourcesDataWorker(
		Serilog.ILogger logger,
		TerminalInfo terminalInfo,
		ITerminalMonitoringService monitoringService,
		IRemoteConfigurationService configurationService)
		: base(
			logger,
			terminalInfo,
			args =>
			{
				monitoringService.SendSystemResourcesItems(args.deviceId, args.componentToken, args.items).Wait();
			}, 
			StorageItemType.SystemResources,
			CalculateInterval(configurationService.Get().SystemMetricsCollectConfig.SendWorkerInterval))
	{
		_configurationService = configurationService;

		// Throttle waits for one second without changes; a null config or section falls back to
		// the current Interval, and non-positive or unchanged values are ignored.
		_configurationService.Changed
			.Throttle(1.Seconds())
			.Subscribe(newConfig =>
			{
				var newInterval = TimeSpan.FromSeconds(newConfig?.SystemMetricsCollectConfig?.SendWorkerInterval ?? Interval.TotalSeconds);
				if (newInterval > TimeSpan.Zero && Interval != newInterval)
				{
					ChangeInterval(newInterval);
				}
			});
	}

    /// <summary>
    /// Values under 1 become null, giving the base's one-minute default; 45 gives 45 seconds.
    /// </summary>
    private static TimeSpan? CalculateInterval(int interval) => interval >= 1 ? interval.Seconds() : null;
}
