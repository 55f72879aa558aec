/*
 * Delivers PerformanceMetric items queued by PerformanceMetricCollectWorker through
 * SendPerformanceMetricItems, every minute by the base default; Wait turns the asynchronous call
 * into a blocking one whose errors reach the base as an AggregateException.
 */
namespace App.Workers;

using Awesome.Worker.Base;

using App.Enums;
using App.Interfaces;
using App.Models;

public class SendingPerformanceMetricDataWorker : SendingDataWorker<PerformanceMetricItem>
{
    public SendingPerformanceMetricDataWorker(
        Serilog.ILogger logger,
        TerminalInfo terminalInfo,
        ITerminalMonitoringService monitoringService)
        : base(
            logger,
            terminalInfo,
            args => { monitoringService.SendPerformanceMetricItems(args.deviceId, args.componentToken, args.items).Wait(); },
            StorageItemType.PerformanceMetric)
    {
    }
}
