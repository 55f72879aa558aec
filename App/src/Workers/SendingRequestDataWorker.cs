/*
 * Sends New Request items via SendRequestItems on the base's one-minute default; the blocking Wait
 * wraps send errors, and the base tests the inner message for 500.
 */
namespace App.Workers;

using Awesome.Worker.Base;

using App.Enums;
using App.Interfaces;
using App.Models;

public class SendingRequestDataWorker : SendingDataWorker<RequestItem>
{
    public SendingRequestDataWorker(
        Serilog.ILogger logger,
        TerminalInfo terminalInfo,
        ITerminalMonitoringService monitoringService)
        : base(
            logger,
            terminalInfo,
            args => { monitoringService.SendRequestItems(args.deviceId, args.componentToken, args.items).Wait(); },
            StorageItemType.Request)
    {
    }
}
