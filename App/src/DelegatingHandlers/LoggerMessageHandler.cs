/*
 * Times each outgoing HTTP request and writes one Information log entry per call. On success the
 * entry holds method, URL, status code and elapsed milliseconds; on failure it holds method, URL
 * and the error message, and the exception is then rethrown unchanged. Because the constructor
 * installs its own HttpClientHandler, the handler works as a complete pipeline on its own.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Serilog;

namespace App.DelegatingHandlers
{
    public class LoggerMessageHandler : DelegatingHandler
    {
        private readonly ILogger _logger;

        public LoggerMessageHandler(ILogger logger)
        {
            _logger = logger;
            InnerHandler = new HttpClientHandler();
        }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var sw = Stopwatch.StartNew();
            HttpResponseMessage response;
            try
            {
                response = await base.SendAsync(request, cancellationToken);
            }
            catch (Exception ex)
            {
                // Uses the inner exception's message when there is one, otherwise the outer one;
                // unlike the success entry, this one has no timing.
                _logger.Information("{Method} {Url}\n\tMessage:{Message}", request.Method.Method, request.RequestUri, ex.InnerException?.Message ?? ex.Message);
                throw;
            }

            _logger.Information("{Method} {Url} {Status} {ElapsedMilliseconds}", request.Method.Method, request.RequestUri, response.StatusCode.ToString(), sw.ElapsedMilliseconds);

            return response;
        }
    }
}
