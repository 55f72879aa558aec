/*
 * Uploads queued Network storage items as NetworkItem arrays through the monitoring service,
 * blocking on each send until it completes.
 */
using App.Enums;
using App.Interfaces;
using App.Models;
using Awesome.Worker.Base;
using Serilog;

namespace App.Workers;

public class SendingNetworkDataWorker : SendingDataWorker<NetworkItem>
{
    public SendingNetworkDataWorker(ILogger logger, TerminalInfo terminalInfo, ITerminalMonitoringService monitoringService)
        : base(logger, terminalInfo, items => monitoringService.SendNetworkItems(items.Item1, items.Item2, items.Item3).Wait(), StorageItemType.Network)
    {
    }
}
