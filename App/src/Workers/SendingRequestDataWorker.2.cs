using App.Enums;
using App.Interfaces;
using App.Models;
using Awesome.Worker.Base;
using Serilog;

namespace App.Workers;

/// <summary>
/// Sends stored Request items through the monitoring service, one batch per run.
/// </summary>
public class SendingRequestDataWorker : SendingDataWorker<RequestItem>
{
    public SendingRequestDataWorker(ILogger logger, TerminalInfo terminalInfo, ITerminalMonitoringService monitoringService)
        : base(logger, terminalInfo, items => monitoringService.SendRequestItems(items.Item1, items.Item2, items.Item3).Wait(), StorageItemType.Request)
    {
    }
}
