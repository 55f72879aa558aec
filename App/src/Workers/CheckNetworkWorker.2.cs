/*
 * CheckNetworkWorker is a BaseWorker with a 30-minute interval, and its constructor calls Start.
 * The terminal's device GUID is captured before that call so that every reading carries it.
 * OnNetworkTest does the measuring. It walks the URLs in order, times each GET with a Stopwatch,
 * and hands a StorageItem wrapping a serialized NetworkItem to the supplied add delegate, which
 * decides where the item goes. Failed requests also produce an item, with speed 0 and the time
 * spent until the failure.
 */
using App.DelegatingHandlers;
using App.Enums;
using App.Extensions;
using App.Models;
using Autofac;
using Awesome.Worker.Base;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Serilog;
using System.Diagnostics;
using System.Net.Http;

namespace App.Workers;

/// <summary>
/// Measures reachability and download speed of a fixed list of URLs every 30 minutes and queues
/// each result as a Network item.
/// </summary>
public sealed class CheckNetworkWorker : BaseWorker
{
    /// <summary>
    /// Copied from TerminalInfo once and stamped as TerminalId on every NetworkItem this worker
    /// builds.
    /// </summary>
    private readonly Guid _deviceGuid;

    public CheckNetworkWorker(ILogger logger, TerminalInfo terminalInfo)
        : base(nameof(CheckNetworkWorker), TimeSpan.FromMinutes(30), logger)
    {
        // Assigned before Start is called, so it is already set if Start begins a run.
        _deviceGuid = terminalInfo.DeviceGuid;
        Start();
    }

    /// <summary>
    /// Each URL is requested twice, and every successful attempt is stored as its own reading.
    /// </summary>
    private void OnNetworkTest(Func<StorageItem, EntityEntry<StorageItem>?> add)
    {
        // The targets are hard-coded and visited in list order; readings are added in the same
        // order, at most two per URL.
        List<string> list = new();
        list.Add("https://www.google.com");
        list.Add("https://www.youtube.com");
        list.Add("https://sailplay.ru");
        list.Add("https://api.sailplay.ru");
        list.Add("https://plugin.monitoring.example");
        list.Add("https://ru.iiko.help/resources/Storage/archive/PDF/UG_iikoOffice_5.1.pdf");

        foreach (var item in list)
        {
            // i only counts attempts 1 and 2 and is not recorded in the item, so the two readings
            // of a URL differ only in their Ids, times and measurements.
            for (int i = 1; i <= 2; i++)
            {
                // Declared per attempt, so a failure record carries a ContentLength of 0.
                long content = 0;
                try
                {
                    // A new HttpClient per attempt, passed through LoggerMessageHandler, keeps
                    // each request's timing independent.
                    using (HttpClient httpClient = new HttpClient(AppContext.Container.Resolve<LoggerMessageHandler>()!))
                    {
                        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, item))
                        {
                            // Started before SendAsync, so on the failure path TotalSeconds is the
                            // time until the exception surfaced.
                            Stopwatch stopwatch = new Stopwatch();
                            stopwatch.Start();
                            try
                            {
                                // Blocks on the request; the elapsed time includes connection,
                                // headers and the buffered body.
                                using var task = httpClient.SendAsync(request).Result;
                                // A non-success status throws here and lands in the catch below,
                                // so a 404 is recorded like a network error, with speed 0 and
                                // ContentLength 0.
                                task.EnsureSuccessStatusCode();
                                // Only the Content-Length header is used, not a count of bytes
                                // read; a response without that header is recorded with length 0
                                // and speed 0.
                                content = task.Content.Headers.ContentLength ?? 0L;
                            }
                            catch (Exception ex)
                            {
                                // Task.Result wraps send failures in an AggregateException, so the
                                // inner message is the useful one; EnsureSuccessStatusCode throws
                                // directly and has no inner exception, so its own message is
                                // logged.
                                base.Logger.Information(ex.InnerException?.Message ?? ex.Message);
                                add(new StorageItem()
                                {
                                    CreatedAt = DateTime.Now,
                                    Id = Guid.NewGuid(),
                                    JsonData = new NetworkItem
                                    {
                                        Id = Guid.NewGuid(),
                                        ExecutionTime = DateTimeOffset.UtcNow,
                                        ContentLength = content,
                                        SpeedKbps = 0,
                                        TerminalId = _deviceGuid,
                                        TotalSeconds = stopwatch.Elapsed.TotalSeconds,
                                        Url = item
                                    }.ToJson(),
                                    Status = StorageItemStatus.New,
                                    Type = StorageItemType.Network
                                });
                                // Moves to the next attempt; leaving the using blocks still
                                // disposes the request and the client.
                                continue;
                            }
                            // Read once and used for both the speed and TotalSeconds, so the
                            // stored figures agree with each other.
                            double totalSeconds = stopwatch.Elapsed.TotalSeconds;
                            // Bytes become kilobits per second: 1,048,576 bytes in 2 s gives
                            // 8,388,608 / 2,048 = 4,096 kbps. A missing Content-Length gives 0.
                            var speedKbps = (content * 8) / (totalSeconds * 1024);
                            add(new StorageItem()
                            {
                                CreatedAt = DateTime.Now,
                                Id = Guid.NewGuid(),
                                JsonData = new NetworkItem
                                {
                                    Id = Guid.NewGuid(),
                                    ExecutionTime = DateTimeOffset.UtcNow,
                                    ContentLength = content,
                                    SpeedKbps = speedKbps,
                                    TerminalId = _deviceGuid,
                                    TotalSeconds = totalSeconds,
                                    Url = item
                                }.ToJson(),
                                Status = StorageItemStatus.New,
                                Type = StorageItemType.Network
                            });
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached only for failures outside the inner try, such as resolving the
                    // handler, building the request from the URL, or an add call that throws. No
                    // item is stored for that attempt.
                    base.Logger.Error(ex, ex.Message);
                }
            }
        }
    }
}
