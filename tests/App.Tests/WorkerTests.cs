/*
 * Drives the agent's background workers inside a TestAgent and checks what they leave in the
 * database: system, process and performance metrics, network checks, sent diagnostics and their
 * statuses, purges of old items, recorded HTTP calls, and an ID read from a config file. Most
 * workers are resolved from the container and run by calling Elapsed directly. Two tests instead
 * wait for a run the worker starts on its own. Settings change through the remote configuration
 * service, and items are read back by type and parsed from their JSON.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;
using TerminalService.Sdk.Exceptions;
using App.DelegatingHandlers;
using App.Enums;
using App.Helpers;
using App.Interfaces;
using App.Models;
using App.Models.Config;
using App.Workers;
using App.Workers.ProcessMetrics;

namespace App.Tests;

public class WorkerTests
{
    /// <summary>
    /// Returns the saved object itself. A test that edits it later without saving relies on the
    /// worker reading this same instance.
    /// </summary>
    private static MonitoringAgentConfig Configure(TestAgent agent, Action<MonitoringAgentConfig> change)
    {
        var configurationService = agent.Resolve<IRemoteConfigurationService>();
        var config = configurationService.Get();
        change(config);
        configurationService.Save(config);
        return config;
    }

    private static JObject Data(StorageItem item) => JObject.Parse(item.JsonData);

    [Fact]
    public void StartWithoutDeviceGuidStopsWithTheConnectMessage()
    {
        var folder = Directory.CreateTempSubdirectory("agent-start-").FullName;
        // An empty device id makes Main stop before the agent runs. The console is captured for
        // the message and restored in finally.
        Environment.SetEnvironmentVariable("MONITORING_AGENT_DEVICE_GUID", "");
        Environment.SetEnvironmentVariable("MONITORING_AGENT_TERMINAL_SERVICE_FOLDER", folder);
        var output = new StringWriter();
        var console = Console.Out;
        Console.SetOut(output);
        try
        {
            Assert.Equal(1, Program.Main());
        }
        finally
        {
            Console.SetOut(console);
            Environment.SetEnvironmentVariable("MONITORING_AGENT_TERMINAL_SERVICE_FOLDER", null);
            Directory.Delete(folder, true);
        }

        Assert.Contains(TerminalConnectException.EmptyDeviceGuidMessage, output.ToString());
    }

    [Fact]
    public void SystemMetricsAreStoredUnlessLimitsAreOnAndNoneIsExceeded()
    {
        using var agent = new TestAgent();
        var config = Configure(agent, config =>
        {
            config.SystemMetricsCollectConfig.LimitsEnabled = true;
            // Minimum limits of 1000 percent can never be reached, so with limits on no reading is
            // stored.
            config.SystemMetricsCollectConfig.CollectLimits = new SystemMetricsCollectLimits { MinCpuUsagePercent = 1000, MinMemoryUsagePercent = 1000 };
        });
        var worker = agent.Resolve<SystemMetricsCollectWorker>();

        // The first reading primes the counters.
        worker.Elapsed();
        // This second call is the first real reading, and it is still dropped because no limit is
        // exceeded.
        worker.Elapsed();
        Assert.Empty(agent.Items(StorageItemType.SystemResources));

        // With limits off every reading is stored, and the worker sees this unsaved change through
        // the shared config object.
        config.SystemMetricsCollectConfig.LimitsEnabled = false;
        worker.Elapsed();

        var item = agent.Items(StorageItemType.SystemResources).First();
        Assert.Equal(agent.DeviceGuid, (Guid)Data(item)["TerminalId"]);
        // The memory share is a fraction between 0 and 1, not a 0–100 percentage.
        Assert.InRange((double)Data(item)["MemoryUsagePercent"], 0.0001, 1);
    }

    [Fact]
    public void ProcessMetricsKeepOnlyTheProcessesAboveALimit()
    {
        // An idle sleep process is a known process that should stay below both limits.
        using var sleeper = Process.Start("sleep", "30");
        using var agent = new TestAgent();
        SystemMemoryInfo.TryGetTotalPhysicalMemoryMb(out var totalMemoryMb, out _);
        // This process's memory share as a fraction. For example, 200 MB of 8000 MB gives 0.025,
        // and a limit of half that, 0.0125, keeps this process above the limit.
        var ownShare = Process.GetCurrentProcess().WorkingSet64 / 1024f / 1024f / totalMemoryMb;
        Configure(agent, config =>
        {
            config.ProcessResourceCollectConifg.LimitsEnabled = true;
            config.ProcessResourceCollectConifg.CollectLimits = new ProcessResourceCollectLimits { MinCpuUsagePercent = 1, MinMemoryUsagePercent = ownShare / 2 };
        });

        agent.Resolve<ProcessResourceCollectWorker>().Elapsed();

        var names = agent.Items(StorageItemType.ProcessResources).Select(item => (string)Data(item)["ProcessName"]).ToList();
        Assert.Contains(Process.GetCurrentProcess().ProcessName, names);
        Assert.DoesNotContain("sleep", names);
        sleeper.Kill();
    }

    [Fact]
    public void PerformanceCountersAreStoredFromTheSecondReading()
    {
        using var agent = new TestAgent();
        var worker = agent.Resolve<PerformanceMetricCollectWorker>();

        worker.Elapsed();
        worker.Elapsed();

        var metrics = agent.Items(StorageItemType.PerformanceMetric).Select(Data).ToList();
        Assert.Contains(metrics, metric => (string)metric["Category"] == "Memory" && (string)metric["Parameter"] == "Available MBytes" && (double)metric["Value"] > 0);
        Assert.Contains(metrics, metric => (string)metric["Parameter"] == "% Processor Time");
        // Cache Faults/sec is not among the counters the worker stores.
        Assert.DoesNotContain(metrics, metric => (string)metric["Parameter"] == "Cache Faults/sec");
    }

    [Fact]
    public void NetworkCheckStoresBothAttemptsOfEveryUrlEvenAfterAFailure()
    {
        using var agent = new TestAgent();
        // Resolving the worker is enough to start a run, and Elapsed is never called.
        agent.Resolve<CheckNetworkWorker>();

        // A run's items are saved together at its end.
        TestAgent.WaitUntil(() => agent.Items(StorageItemType.Network).Any(), 120);

        var items = agent.Items(StorageItemType.Network).Select(Data).ToList();
        // Twelve items are two attempts each for six URLs. The grouping checks that every URL got
        // both attempts even after a failure.
        Assert.Equal(12, items.Count);
        Assert.All(items.GroupBy(item => (string)item["Url"]), attempts => Assert.Equal(2, attempts.Count()));
    }

    [Fact]
    public void SentItemsAreMarkedByTheServersAnswer()
    {
        var listener = new TestListener();
        using var agent = new TestAgent(listener.Url);
        var first = agent.Store(StorageItemType.Diagnostic, new DiagnosticItem { ComponentKey = "printer" });
        // Reads an item's current status from the database by its Id.
        StorageItemStatus Status(StorageItem item) => agent.Items(StorageItemType.Diagnostic).Single(stored => stored.Id == item.Id).Status;
        // An item stored while the batch is on its way is not part of it.
        StorageItem storedDuringSend = null;
        // The ??= stores only on the first request, so every later answer reuses that one item.
        listener.Answer = _ => { storedDuringSend ??= agent.Store(StorageItemType.Diagnostic, new DiagnosticItem { ComponentKey = "cashbox" }); return 200; };

        // Resolving the worker starts a send on its own, which the test waits for.
        var worker = agent.Resolve<SendingDiagnosticDataWorker>();
        TestAgent.WaitUntil(() => Status(first) == StorageItemStatus.Sended);
        Assert.Equal(StorageItemStatus.New, Status(storedDuringSend));
        // Diagnostics are posted under the device id, and the send itself is also recorded as a
        // Request item.
        Assert.Contains(listener.Requests, request => request.Path == $"/api/v1/terminals/{agent.DeviceGuid}/monitoring/diagnostics" && request.Body.Contains("printer"));
        Assert.Contains(agent.Items(StorageItemType.Request), item => ((string)Data(item)["RequestPath"]).EndsWith("/monitoring/diagnostics"));

        // A 500 answer marks the sent item Failed.
        listener.Answer = _ => 500;
        var second = agent.Store(StorageItemType.Diagnostic, new DiagnosticItem { ComponentKey = "scanner" });
        worker.Elapsed();
        Assert.Equal(StorageItemStatus.Failed, Status(second));

        // With the listener closed the request cannot connect at all. The item then stays New, so
        // a later run can send it again.
        listener.Dispose();
        var third = agent.Store(StorageItemType.Diagnostic, new DiagnosticItem { ComponentKey = "drawer" });
        worker.Elapsed();
        Assert.Equal(StorageItemStatus.New, Status(third));
    }

    [Fact]
    public void PurgeDropsSentAndFailedItemsAndNewOnesOlderThanStorageTime()
    {
        using var agent = new TestAgent();
        // Sended and Failed items go whatever their age. A New item from a day ago is older than
        // the storage time, and only the fresh New item is kept.
        agent.Store(StorageItemType.Diagnostic, new { }, StorageItemStatus.Sended);
        agent.Store(StorageItemType.Network, new { }, StorageItemStatus.Failed);
        agent.Store(StorageItemType.Diagnostic, new { }, createdAt: DateTime.Now.AddDays(-1));
        var kept = agent.Store(StorageItemType.Diagnostic, new { });

        agent.Resolve<DropSendingDataWorker>().Elapsed();

        Assert.Equal(kept.Id, Assert.Single(agent.Items(StorageItemType.Diagnostic)).Id);
        Assert.Empty(agent.Items(StorageItemType.Network));
    }

    [Fact]
    public void ProcessPurgeDropsOnlyProcessItemsOlderThanItsHours()
    {
        using var agent = new TestAgent();
        // Two hours is past the process purge's limit. The SystemResources item of the same age
        // must survive because only process items are purged.
        agent.Store(StorageItemType.ProcessResources, new { }, createdAt: DateTime.Now.AddHours(-2));
        var recent = agent.Store(StorageItemType.ProcessResources, new { });
        var otherKind = agent.Store(StorageItemType.SystemResources, new { }, createdAt: DateTime.Now.AddHours(-2));

        agent.Resolve<ProcessResourceDropDataWorker>().Elapsed();

        Assert.Equal(recent.Id, Assert.Single(agent.Items(StorageItemType.ProcessResources)).Id);
        Assert.Equal(otherKind.Id, Assert.Single(agent.Items(StorageItemType.SystemResources)).Id);
    }

    [Fact]
    public void OutgoingCallsAreRecordedAnsweredOrFailed()
    {
        using var listener = new TestListener();
        using var agent = new TestAgent();
        // The handler wraps every request this client sends, so each call becomes a Request item.
        using var client = new HttpClient(agent.Resolve<MonitoringMessageHandler>());

        // One call reaches the listener and gets 200, while the other finds no server and throws.
        // Both must be recorded.
        client.GetAsync(listener.Url + "orders").Result.Dispose();
        Assert.ThrowsAny<Exception>(() => client.GetAsync("http://localhost:1/orders").Result);

        var requests = agent.Items(StorageItemType.Request).Select(Data).ToList();
        Assert.Equal(2, requests.Count);
        Assert.Contains(requests, request => (string)request["ResponseStatusCode"] == "OK" && (string)request["RequestPath"] == "/orders");
        // The failed call has no status code but records the exception type and the host.
        Assert.Contains(requests, request => request["ResponseExceptionType"] != null && (string)request["Host"] == "localhost");
    }

    [Fact]
    public void AnyDeskIdComesFromItsConfigFile()
    {
        // The test writes the real file under the machine-wide application data folder. Afterwards
        // it restores any earlier content, or removes the folder if the test created it.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "AnyDesk");
        var file = Path.Combine(folder, "system.conf");
        var saved = File.Exists(file) ? File.ReadAllText(file) : null;
        var madeFolder = !Directory.Exists(folder);
        using var agent = new TestAgent();
        var service = agent.Resolve<IAnyDeskService>();
        try
        {
            Directory.CreateDirectory(folder);
            // The id is taken from the ad.anynet.id line, and other keys are ignored.
            File.WriteAllText(file, "ad.ui.lang=ru\nad.anynet.id=123456789\n");
            Assert.Equal("123456789", service.TryGetAnyDeskId());

            // A value of only spaces, like a missing file, gives null rather than an exception.
            File.WriteAllText(file, "ad.anynet.id=  \n");
            Assert.Null(service.TryGetAnyDeskId());

            File.Delete(file);
            Assert.Null(service.TryGetAnyDeskId());
        }
        finally
        {
            if (saved != null)
                File.WriteAllText(file, saved);
            else if (madeFolder)
                Directory.Delete(folder, true);
        }
    }
}
