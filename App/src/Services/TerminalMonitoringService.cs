using System;
using System.Net.Http;
using System.Threading.Tasks;
using App.DelegatingHandlers;
using App.Extensions;
using App.Interfaces;
using App.Models;
using App.Models.ProcessMetrics;
using App.Models.SystemMetrics;
using Autofac;
using Clients.Keycloak.DelegatingHandlers;
using Newtonsoft.Json;

namespace App.Services;

/// <summary>
/// Posts each kind of monitoring item to its own resource endpoint on the monitoring server.
/// </summary>
public class TerminalMonitoringService : ITerminalMonitoringService
{
    private const string MonitoringServer = "https://monitoring.agent.example";

    private readonly string _monitoringServer;

    /// <summary>
    /// Without an address the items go to the default monitoring server.
    /// </summary>
    public TerminalMonitoringService(string monitoringServer = null)
    {
        _monitoringServer = string.IsNullOrWhiteSpace(monitoringServer) ? MonitoringServer : monitoringServer.TrimEnd('/');
    }

    public async Task SendProcessResourcesItems(string deviceId, string componentToken, ProcessResourceUsageItem[] items)
    {
        await SendItems("processes", deviceId, componentToken, items);
    }

    public async Task SendSystemResourcesItems(string deviceId, string componentToken, SystemResourceUsageItem[] items)
    {
        await SendItems("resources", deviceId, componentToken, items);
    }

    public async Task SendDiagnosticItems(string deviceId, string componentToken, DiagnosticItem[] items)
    {
        await SendItems("diagnostics", deviceId, componentToken, items);
    }

    public async Task SendNetworkItems(string deviceId, string componentToken, NetworkItem[] items)
    {
        await SendItems("network", deviceId, componentToken, items);
    }

    public async Task SendPerformanceMetricItems(string deviceId, string componentToken, PerformanceMetricItem[] items)
    {
        await SendItems("performance_metrics", deviceId, componentToken, items);
    }

    public async Task SendRequestItems(string deviceId, string componentToken, RequestItem[] items)
    {
        await SendItems("requests", deviceId, componentToken, items);
    }

    /// <summary>
    /// Sends collected monitoring items to the remote terminal monitoring endpoint.
    /// Uses an <see cref="HttpClient"/> built on Autofac-resolved logging and Keycloak handlers,
    /// serializes the payload as non-indented JSON, and ensures successful status response.
    /// </summary>
    /// <typeparam name="TItem">Type of monitoring item being transmitted.</typeparam>
    /// <param name="resourceName">Logical monitoring resource path segment.</param>
    /// <param name="deviceId">Target terminal identifier.</param>
    /// <param name="componentToken">Component token; not used by the request.</param>
    /// <param name="items">Collected monitoring records to send.</param>
    private async Task SendItems<TItem>(string resourceName, string deviceId, string componentToken, TItem[] items) where TItem : class
    {
        // A new handler chain is resolved on every call; HttpClient disposes it together with the
        // client.
        var loggerMessageHandler = AppContext.Container.Resolve<LoggerMessageHandler>();
        loggerMessageHandler.InnerHandler = AppContext.Container.Resolve<KeycloakAuthMessageHandler>();

        using var httpClient = new HttpClient(loggerMessageHandler);
        // Each batch gets up to 40 seconds before the send is cancelled with an exception.
        httpClient.Timeout = TimeSpan.FromSeconds(40);

        var path = $"{_monitoringServer}/api/v1/terminals/{deviceId}/monitoring/{resourceName}";
        using var httpRequestMessage = new HttpRequestMessage(HttpMethod.Post, path);

        httpRequestMessage.Content = new StringContent(items.ToJson(Formatting.None), null, "application/json");

        using var responseMessage = await httpClient.SendAsync(httpRequestMessage);
        // A non-success status throws, so callers see the failure and can keep the items for a
        // later attempt.
        responseMessage.EnsureSuccessStatusCode();
    }
}
