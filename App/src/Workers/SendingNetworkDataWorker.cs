/*
 * Delivers queued Network items, written by CheckNetworkWorker, via SendNetworkItems on the base's
 * one-minute default; blocking on Wait lets a failed send throw into the base's status handling.
 */
namespace App.Workers;

using Awesome.Worker.Base;

using App.Enums;
using App.Interfaces;
using App.Models;

public class SendingNetworkDataWorker : SendingDataWorker<NetworkItem>
{
    public SendingNetworkDataWorker(
        Serilog.ILogger logger,
        TerminalInfo terminalInfo,
        ITerminalMonitoringService monitoringService)
        : base(
            logger,
            terminalInfo,
            args => { monitoringService.SendNetworkItems(args.deviceId, args.componentToken, args.items).Wait(); },
            StorageItemType.Network)
    {
    }
}
