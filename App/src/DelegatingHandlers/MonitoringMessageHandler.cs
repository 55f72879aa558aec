/*
 * Records every outgoing HTTP request in the database instead of logging it. Each call resolves
 * its own AppDbContext from the static container and sends the request through the
 * HttpClientHandler installed by the constructor. It then adds one StorageItem of type Request
 * with status New, whose JsonData holds a serialized RequestItem. Records for successful calls
 * carry the status code. Records for failed calls carry the exception message and type; they are
 * saved, and then the exception is rethrown.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using App.Enums;
using App.Extensions;
using App.Models;
using Autofac;
using Serilog;

namespace App.DelegatingHandlers
{
    public class MonitoringMessageHandler : DelegatingHandler
    {
        private readonly ILogger _logger;

        public MonitoringMessageHandler(ILogger logger)
        {
            _logger = logger;
            InnerHandler = new HttpClientHandler();
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // A fresh context for each request, disposed only after SaveChanges; if resolving it
            // fails, the request is never sent.
            using (var dbContext = AppContext.Container.Resolve<AppDbContext>())
            {
                var sw = Stopwatch.StartNew();
                // Taken before sending, so RequestDate and ResponseDate bracket the round trip in
                // UTC, while CreatedAt below uses local time.
                var requestDate = DateTimeOffset.UtcNow;

                HttpResponseMessage response;
                try
                {
                    response = await base.SendAsync(request, cancellationToken);
                }
                catch (Exception ex)
                {
                    dbContext.StorageItems.Add(new StorageItem()
                    {
                        CreatedAt = DateTime.Now,
                        Id = Guid.NewGuid(),
                        JsonData = new RequestItem()
                        {
                            Id = Guid.NewGuid(),
                            Host = request.RequestUri.Host,
                            RequestDate = requestDate,
                            RequestMethod = request.Method.Method,
                            RequestPath = request.RequestUri.AbsolutePath,
                            TerminalId = Guid.Empty,
                            ResponseDate = DateTimeOffset.UtcNow,
                            TotalSeconds = sw.Elapsed.TotalSeconds,
                            ResponseExceptionMessage = ex.Message,
                            ResponseExceptionType = ex.GetType().FullName
                        }.ToJson(),
                        Status = StorageItemStatus.New,
                        Type = StorageItemType.Request
                    });
                    // Saved before rethrowing so that the failure row persists; if this save
                    // throws, that exception propagates instead of the original one.
                    dbContext.SaveChanges();
                    throw;
                }

                dbContext.StorageItems.Add(new StorageItem()
                {
                    CreatedAt = DateTime.Now,
                    Id = Guid.NewGuid(),
                    JsonData = new RequestItem()
                    {
                        Id = Guid.NewGuid(),
                        Host = request.RequestUri.Host,
                        RequestDate = requestDate,
                        RequestMethod = request.Method.Method,
                        RequestPath = request.RequestUri.AbsolutePath,
                        TerminalId = Guid.Empty,
                        ResponseDate = DateTimeOffset.UtcNow,
                        TotalSeconds = sw.Elapsed.TotalSeconds,
                        ResponseStatusCode = response.StatusCode.ToString()
                    }.ToJson(),
                    Status = StorageItemStatus.New,
                    Type = StorageItemType.Request
                });
                // If this save throws, the caller receives that exception and never gets the
                // response.
                dbContext.SaveChanges();

                return response;
            }
        }
    }
}
