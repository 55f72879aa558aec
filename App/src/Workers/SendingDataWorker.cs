using Autofac;

using System;
using System.Linq;
using System.Reactive.Linq;
using Awesome.Worker.Base;

using App.DelegatingHandlers;
using App.Enums;
using App.Extensions;
using App.Interfaces;
using App.Models;
using App.Models.Config;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;

namespace App.Workers;

public class SendingDataWorker<TData> : BaseWorker where TData : class
{
	private static Guid _deviceGuid;
	private readonly StorageItemType _itemType;
	private readonly Action<(string deviceId, string componentToken, TData[] items)> _sendingFunc;

	/// <summary>
	/// Without an interval the worker sends once a minute. The worker starts itself.
	/// </summary>
	protected SendingDataWorker(
		Serilog.ILogger logger,
		TerminalInfo terminalInfo,
		Action<(string deviceId, string componentToken, TData[] items)> sendingFunc,
		StorageItemType itemType,
		TimeSpan? interval = null)
		: base(typeof(TData).Name + "SendingWorker", interval ?? TimeSpan.FromMinutes(1), logger)
	{
		_deviceGuid = terminalInfo.DeviceGuid;
		_itemType = itemType;
		_sendingFunc = sendingFunc;
		Start();
	}

	public override void Elapsed()
	{
		try
		{
			using var dbContext = AppContext.Container.Resolve<AppDbContext>();

			// Takes at most the 100 newest New items of this type per run, read once, so only the
			// items sent are marked; any older backlog waits for later runs.
			var items = dbContext.StorageItems
				.OrderByDescending(item => item.CreatedAt)
				.Where(item => item.Status == StorageItemStatus.New)
				.Where(item => item.Type == _itemType)
				.Take(100)
				.ToList();

			if (items.Any())
			{
				try
				{
					_sendingFunc((_deviceGuid.ToString(), "<UNIQUE_REVISION>", items.Select(item => item.JsonData.FromJson<TData>()).ToArray()));
				}
				catch (Exception ex) when ((ex.InnerException?.Message ?? ex.Message).Contains("500"))
				{
					// An error whose message contains "500" marks the batch Failed, and the drop
					// worker then deletes it. Other errors leave the items New so they are sent
					// again.
					foreach (var item in items)
						item.Status = StorageItemStatus.Failed;

					dbContext.SaveChanges();

					return;
				}
				catch (Exception ex)
				{
					Logger.Information(ex.InnerException?.Message ?? ex.Message);

					return;
				}

				// This is reached only after the send returned without an exception.
				foreach (var item in items)
					item.Status = StorageItemStatus.Sended;

				dbContext.SaveChanges();
			}
		}
		catch (Exception ex)
		{
			Logger.Error(ex, ex.Message);
		}
	}
}
