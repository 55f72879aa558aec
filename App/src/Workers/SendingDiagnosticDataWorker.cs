/*
 * Sends New Diagnostic storage items through SendDiagnosticItems at the base default of one
 * minute; Wait blocks and rethrows failures wrapped, so the base reads InnerException.
 */
namespace App.Workers;

using Awesome.Worker.Base;

using App.Enums;
using App.Interfaces;
using App.Models;

public class SendingDiagnosticDataWorker : SendingDataWorker<DiagnosticItem>
{
	public SendingDiagnosticDataWorker(
		Serilog.ILogger logger,
		TerminalInfo terminalInfo,
		ITerminalMonitoringService monitoringService)
		: base(
			logger,
			terminalInfo,
			args => { monitoringService.SendDiagnosticItems(args.deviceId, args.componentToken, args.items).Wait(); },
			StorageItemType.Diagnostic)
	{
	}
}
