/*
 * On each run, with a 30-minute interval given to the base, requests each URL in a fixed list
 * twice and records one Network storage item per attempt, marked New for the network sending
 * worker. Elapsed resolves a fresh AppDbContext and hands its StorageItems.Add to OnNetworkTest,
 * so every attempt's item is only tracked until the single SaveChanges after all URLs finish.
 */
namespace App.Workers;

using Autofac;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;

using Awesome.Worker.Base;

using App.DelegatingHandlers;
using App.Enums;
using App.Extensions;
using App.Models;

public sealed class CheckNetworkWorker : BaseWorker
{
	private readonly Guid _deviceGuid;
	public CheckNetworkWorker(Serilog.ILogger logger, TerminalInfo terminalInfo) : base("CheckNetworkWorker", TimeSpan.FromMinutes(30), logger)
	{
		_deviceGuid = terminalInfo.DeviceGuid;
		Start();
	}

	public override void Elapsed()
	{
		try
		{
			using var dbContext = App.AppContext.Container.Resolve<AppDbContext>();
			OnNetworkTest(dbContext.StorageItems.Add);
			dbContext.SaveChanges();
		}
		catch (Exception ex)
		{
			Logger.Error(ex, ex.Message);
		}
	}

	private void OnNetworkTest(Func<StorageItem, Microsoft.EntityFrameworkCore.ChangeTracking.EntityEntry<StorageItem>> add)
	{
		var urls = new List<string>
		{
			"https://www.google.com",
			"https://www.youtube.com",
			"https://sailplay.ru",
			"https://api.sailplay.ru",
			"https://plugin.vendor.example",
			"https://ru.iiko.help/resources/Storage/archive/PDF/UG_iikoOffice_5.1.pdf"
		};

		foreach (var url in urls)
		{
			// Two attempts per URL, so six URLs yield up to twelve items per run; each attempt
			// builds its own client and timer.
			for (int i = 1; i <= 2; i++)
			{
				// Declared per attempt, so a failure record carries a length of 0.
				long contentLength = 0;
				try
				{
					using var client = new HttpClient(App.AppContext.Container.Resolve<LoggerMessageHandler>());

					using var requestMessage = new HttpRequestMessage(HttpMethod.Get, url);

					var sw = new Stopwatch();
					sw.Start();

					try
					{
						// SendAsync without a completion option buffers the body before returning,
						// so the stopwatch covers the download, and .Result blocks the worker
						// thread; a non-2xx status throws into the failure branch.
						using var resultFromUrl = client.SendAsync(requestMessage).Result;
						resultFromUrl.EnsureSuccessStatusCode();
						// The length comes from the Content-Length header, not from counted bytes;
						// a missing header gives 0 and hence a speed of 0.
						contentLength = resultFromUrl.Content.Headers.ContentLength ?? 0;
					}
					catch (Exception ex)
					{
						Logger.Information(ex.InnerException?.Message ?? ex.Message);

						add(new StorageItem
						{
							CreatedAt = DateTime.Now,
							Id = Guid.NewGuid(),
							JsonData = new NetworkItem
							{
								Id = Guid.NewGuid(),
								ExecutionTime = DateTimeOffset.UtcNow,
								ContentLength = contentLength,
								SpeedKbps = 0,
								TerminalId = _deviceGuid,
								TotalSeconds = sw.Elapsed.TotalSeconds,
								Url = url
							}.ToJson(),
							Status = StorageItemStatus.New,
							Type = StorageItemType.Network
						});

						// A failed request is recorded, and the remaining attempts and URLs are
						// still measured.
						continue;
					}

					var seconds = sw.Elapsed.TotalSeconds;
					// Kilobits per second: 1,048,576 bytes in 2 s gives 8,388,608 / 2,048 = 4,096.
					var kbs = (contentLength * 8) / (seconds * 1024);

					add(new StorageItem
					{
						CreatedAt = DateTime.Now,
						Id = Guid.NewGuid(),
						JsonData = new NetworkItem
						{
							Id = Guid.NewGuid(),
							ExecutionTime = DateTimeOffset.UtcNow,
							ContentLength = contentLength,
							SpeedKbps = kbs,
							TerminalId = _deviceGuid,
							TotalSeconds = seconds,
							Url = url
						}.ToJson(),
						Status = StorageItemStatus.New,
						Type = StorageItemType.Network
					});
				}
				catch (Exception ex)
				{
					// Errors outside the request, such as resolving the handler or adding the
					// item, are logged and leave no record for that attempt.
					Logger.Error(ex, ex.Message);
				}
			}
		}
	}
}
