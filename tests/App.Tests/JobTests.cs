/*
 * Each test builds a TestAgent, disposed when the test ends, and drives one job through its entry
 * point. These entry points are HTTP posts to a NancyHost on a free port, tasks run through
 * agent.RunTask, and configuration files written to the agent's TerminalService folder. A task's
 * returned object carries "status" and "result". Before running tasks, each test resolves or
 * constructs MonitoringAgentTaskHandler or the configuration service, so their subscriptions exist
 * first. HandTerminalFolders swaps in TerminalFolders so the front's config and log folders exist
 * under the agent's root; a test that skips it sees those tasks fail.
 */
using System.IO.Compression;
using System.Net;
using System.Reflection;
using Awesome.Worker.Base;
using Nancy.Hosting.Self;
using Newtonsoft.Json.Linq;
using App.Enums;
using App.Handlers;
using App.Interfaces;
using App.Models.Config;
using App.Nancy.Bootstrappers;
using App.Services.Config;
using App.Workers;

namespace App.Tests;

/// <summary>
/// The jobs that people drive from outside: the local API, the TerminalService tasks and the
/// remote configuration.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The front's folders, laid out as on a terminal under a temporary folder.
    /// </summary>
    private sealed class TerminalFolders : IIikoEnvironmentService
    {
        /// <summary>
        /// Builds CashServer/PluginConfigs with three plugin folders, each holding a config.xml
        /// that is a single empty element named after the plugin, plus a Logs folder holding two
        /// logs.
        /// </summary>
        public TerminalFolders(string root)
        {
            var cashServer = Path.Combine(root, "Users", "cashier", "AppData", "Roaming", "iiko", "CashServer");
            Configs = Path.Combine(cashServer, "PluginConfigs");
            Logs = Path.Combine(cashServer, "Logs");
            foreach (var plugin in new[] { "delivery", "icloud-s", "loyalty" })
            {
                Directory.CreateDirectory(Path.Combine(Configs, plugin));
                File.WriteAllText(Path.Combine(Configs, plugin, "config.xml"), $"<{plugin}/>");
            }

            Directory.CreateDirectory(Logs);
            File.WriteAllText(Path.Combine(Logs, "older.log"), "older");
            // The pause keeps older.log's creation time strictly before newer.log's, which the
            // newest-created-first test relies on; without it the two times could tie.
            Thread.Sleep(50);
            File.WriteAllText(Path.Combine(Logs, "newer.log"), "newer");
        }

        public string Configs { get; }

        public string Logs { get; }

        /// <summary>
        /// Only the config and log folders are faked; the installed-plugins folder comes back null.
        /// </summary>
        public string TryGetInstalledPluginsFolder() => null;

        public string TryGetPluginConfigsFolder() => Configs;

        public string TryGetIikoLogsFolder() => Logs;
    }

    /// <summary>
    /// The handler is built by hand with TerminalFolders in place of the container's environment
    /// service, and the instance is discarded. The test relies on its constructor having hooked
    /// into agent.TerminalService.
    /// </summary>
    private static void HandTerminalFolders(TestAgent agent)
        => _ = new MonitoringAgentTaskHandler(agent.TerminalService, new TerminalFolders(agent.Root),
            agent.Resolve<IFileExportService>(), agent.Resolve<IUpdaterPathService>(), agent.Logger);

    private static string[] ZipEntries(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        // Names are sorted so they can be compared with a fixed array whatever order the archive
        // stores them in.
        return zip.Entries.Select(entry => entry.FullName).Order().ToArray();
    }

    /// <summary>
    /// Keeps the order in which the task returned the files, since that order is what the
    /// log-listing tests assert.
    /// </summary>
    private static IEnumerable<string> FileNames(JObject result) => result["result"]!.Select(file => (string)file["FileName"]);

    [Fact]
    public void LocalApiStoresWhatPluginsPost()
    {
        using var agent = new TestAgent();
        var url = $"http://localhost:{TestListener.FreePort()}/";
        var host = new NancyHost(new CustomBootstrapper(), new Uri(url));
        host.Start();
        try
        {
            // BaseAddress ends in a slash, so relative paths such as "hi" are appended to it
            // rather than replacing its last segment.
            using var client = new HttpClient { BaseAddress = new Uri(url) };
            // Blocks on each post and keeps only the status code.
            HttpStatusCode Post(string path, string body) => client.PostAsync("api/v1/monitoring/" + path, new StringContent(body)).Result.StatusCode;
            var sentId = Guid.NewGuid();

            Assert.Equal("Hi", client.GetStringAsync("hi").Result);
            // Two diagnostic items, one carrying an Id chosen by the sender; the asserts below
            // expect both stored, stamped with the agent's TerminalId, and given an Id other than
            // the sent one.
            Assert.Equal(HttpStatusCode.OK, Post("diagnostic_items", $"[{{\"Id\":\"{sentId}\",\"ComponentKey\":\"printer\"}},{{\"ComponentKey\":\"scanner\"}}]"));
            Assert.Equal(HttpStatusCode.OK, Post("request_items", "[{\"RequestPath\":\"/orders\"}]"));
            // An empty array is accepted with 200 and adds nothing, which the later count of
            // exactly two diagnostics confirms.
            Assert.Equal(HttpStatusCode.OK, Post("diagnostic_items", "[]"));
            // A body that is not JSON surfaces as a 500 and adds no item.
            Assert.Equal(HttpStatusCode.InternalServerError, Post("diagnostic_items", "not json"));

            var diagnostics = agent.Items(StorageItemType.Diagnostic).Select(item => JObject.Parse(item.JsonData)).ToList();
            // Sorted first because the order of stored items is not what is being checked.
            Assert.Equal(new[] { "printer", "scanner" }, diagnostics.Select(item => (string)item["ComponentKey"]).Order());
            Assert.All(diagnostics, item => Assert.Equal(agent.DeviceGuid, (Guid)item["TerminalId"]));
            Assert.DoesNotContain(diagnostics, item => (Guid)item["Id"] == sentId);
            var request = JObject.Parse(Assert.Single(agent.Items(StorageItemType.Request)).JsonData);
            Assert.Equal(("/orders", agent.DeviceGuid), ((string)request["RequestPath"], (Guid)request["TerminalId"]));
        }
        finally
        {
            // Stopped in finally so the listener and its port are released even when an assertion
            // fails.
            host.Stop();
        }
    }

    [Fact]
    public void InstalledPluginsAreListedWithTheirManifests()
    {
        using var agent = new TestAgent();
        var plugins = Path.Combine(agent.Root, "programs", @"iiko\SyrveRMS\Front.Net\Plugins");
        Directory.CreateDirectory(Path.Combine(plugins, "Delivery"));
        File.WriteAllText(Path.Combine(plugins, "Delivery", "Manifest.xml"), "<Manifest/>");
        Directory.CreateDirectory(Path.Combine(plugins, "Loyalty"));
        File.WriteAllText(Path.Combine(plugins, "Loyalty", "Loyalty.dll"), "");
        // Points the handler at the fake root, where Delivery has a Manifest.xml and Loyalty only
        // a DLL; the variable is removed again in finally.
        Environment.SetEnvironmentVariable("ProgramW6432", Path.Combine(agent.Root, "programs"));
        // Resolved before RunTask so the handler is subscribed when the task arrives.
        agent.Resolve<MonitoringAgentTaskHandler>();
        try
        {
            var (result, _) = agent.RunTask("plugins_installed", new { });

            Assert.Equal("Success", (string)result["status"]);
            // Keyed by folder name so each plugin's entry can be checked directly.
            var found = result["result"]!.ToDictionary(plugin => Path.GetFileName((string)plugin["Folder"]));
            Assert.Equal("<Manifest/>", (string)found["Delivery"]["Manifest"]);
            Assert.Equal("Manifest not found", (string)found["Loyalty"]["Manifest"]);
            Assert.EndsWith("Loyalty.dll", (string)found["Loyalty"]["Files"]!.Single()["Path"]);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ProgramW6432", null);
        }
    }

    [Fact]
    public void PluginConfigsAreZippedWholeOrByName()
    {
        using var agent = new TestAgent();
        HandTerminalFolders(agent);

        var (whole, wholeId) = agent.RunTask("iiko_plugin_files_get_configs", new { });
        // The leading dot in ".icloud-s" is still matched to the icloud-s folder. A named request
        // puts the folders at the archive root, while the whole request keeps PluginConfigs in the
        // entry paths.
        var (named, namedId) = agent.RunTask("iiko_plugin_files_get_configs", new { directories = new[] { "delivery", ".icloud-s" } });
        // An unknown name fails the task, and the message lists the folders that do exist as
        // "delivery, icloud-s, loyalty".
        var (unknown, _) = agent.RunTask("iiko_plugin_files_get_configs", new { directories = new[] { "kitchen" } });

        Assert.Equal("Success", (string)whole["status"]);
        Assert.Contains("PluginConfigs/loyalty/config.xml", ZipEntries(agent.Attachment(wholeId)));
        Assert.Equal(new[] { "delivery/config.xml", "icloud-s/config.xml" }, ZipEntries(agent.Attachment(namedId)));
        Assert.Equal("Failed", (string)unknown["status"]);
        Assert.Contains("delivery, icloud-s, loyalty", (string)unknown["result"]!["Message"]);
    }

    [Fact]
    public void PluginConfigDirectoriesAreListed()
    {
        using var agent = new TestAgent();
        HandTerminalFolders(agent);

        var (result, _) = agent.RunTask("iiko_plugin_files_list_config_directories", new { });

        Assert.Equal(new[] { "delivery", "icloud-s", "loyalty" }, result["result"]!["Directories"]!.Select(name => (string)name));
    }

    [Fact]
    public void FrontLogsAreListedNewestCreatedFirst()
    {
        using var agent = new TestAgent();
        HandTerminalFolders(agent);

        var (result, _) = agent.RunTask("iiko_plugin_files_iiko_log_file_names", new { });

        // Creation time decides the order, newest first, so newer.log leads although it sorts
        // after older.log by name.
        Assert.Equal(new[] { "newer.log", "older.log" }, FileNames(result));
    }

    [Fact]
    public void FrontLogIsAttachedByNameAndNoPathIsTaken()
    {
        using var agent = new TestAgent();
        HandTerminalFolders(agent);

        var (result, id) = agent.RunTask("iiko_plugin_files_load_iiko_log", new { file_name = "newer.log" });
        // A name with a parent-directory segment fails the task rather than being read from
        // outside the Logs folder.
        var (outside, _) = agent.RunTask("iiko_plugin_files_load_iiko_log", new { file_name = "../newer.log" });

        Assert.Equal("Success", (string)result["status"]);
        Assert.Equal("newer", File.ReadAllText(agent.Attachment(id)));
        Assert.Equal("Failed", (string)outside["status"]);
    }

    [Fact]
    public void WithoutTheFrontsFoldersItsTasksFailWithTheReason()
    {
        using var agent = new TestAgent();
        // No TerminalFolders here; the handler comes from the container, and both front tasks are
        // expected to fail with a non-empty message.
        agent.Resolve<MonitoringAgentTaskHandler>();

        var (listing, _) = agent.RunTask("iiko_plugin_files_list_config_directories", new { });
        var (log, _) = agent.RunTask("iiko_plugin_files_load_iiko_log", new { file_name = "front.log" });

        Assert.Equal(("Failed", "Failed"), ((string)listing["status"], (string)log["status"]));
        Assert.False(string.IsNullOrEmpty((string)log["result"]!["Message"]));
    }

    [Fact]
    public void UpdaterLogsAreListedNewestWrittenFirst()
    {
        using var agent = new TestAgent();
        agent.Resolve<MonitoringAgentTaskHandler>();
        var logs = agent.Resolve<IUpdaterPathService>().ServiceLogsFolderPath;
        File.WriteAllText(Path.Combine(logs, "first.log"), "first");
        File.WriteAllText(Path.Combine(logs, "second.log"), "second");
        // Moving first.log's write time a minute ahead makes it the newest written, so it leads
        // although second.log was created later.
        File.SetLastWriteTime(Path.Combine(logs, "first.log"), DateTime.Now.AddMinutes(1));

        var (result, _) = agent.RunTask("iiko_plugin_files_updater_log_file_names", new { });

        Assert.Equal(new[] { "first.log", "second.log" }, FileNames(result));
    }

    [Fact]
    public void UpdaterLogIsAttachedByName()
    {
        using var agent = new TestAgent();
        agent.Resolve<MonitoringAgentTaskHandler>();
        File.WriteAllText(Path.Combine(agent.Resolve<IUpdaterPathService>().ServiceLogsFolderPath, "updater.log"), "updated");

        var (result, id) = agent.RunTask("iiko_plugin_files_load_updater_log", new { file_name = "updater.log" });

        Assert.Equal("Success", (string)result["status"]);
        Assert.Equal("updated", File.ReadAllText(agent.Attachment(id)));
    }

    [Fact]
    public void NetworkTestMeasuresEachUrlCountTimes()
    {
        // Answers 404 for /missing and 200 elsewhere; the asserts below expect a 6-byte body on
        // success.
        using var listener = new TestListener { Answer = path => path == "/missing" ? 404 : 200 };
        using var agent = new TestAgent();
        agent.Resolve<MonitoringAgentTaskHandler>();

        // count = 2 asks for two attempts per URL, and the results come back URL by URL with
        // try_index 1 then 2.
        var (measured, _) = agent.RunTask("network_test", new { urls = new[] { listener.Url + "a", listener.Url + "b" }, count = 2 });
        // Without count, a single attempt is expected; the 404 becomes an entry with exception
        // fields instead of failing the task.
        var (missing, _) = agent.RunTask("network_test", new { urls = new[] { listener.Url + "missing" } });
        // No urls at all still succeeds, with an empty result.
        var (none, _) = agent.RunTask("network_test", new { });

        Assert.Equal(
            new[] { ("a", 1), ("a", 2), ("b", 1), ("b", 2) },
            measured["result"]!.Select(entry => (((string)entry["url"]).Substring(listener.Url.Length), (int)entry["try_index"])));
        Assert.All(measured["result"]!, entry => Assert.Equal(6, (long)entry["content_length"]));
        var failure = missing["result"]!.Single();
        Assert.Equal("Exception", (string)failure["exception_type_name"]);
        Assert.NotNull(failure["exception_message"]);
        Assert.Equal(("Success", 0), ((string)none["status"], none["result"]!.Count()));
    }

    [Fact]
    public void SystemResourcesListEachProcess()
    {
        using var agent = new TestAgent();
        agent.Resolve<MonitoringAgentTaskHandler>();

        var (result, _) = agent.RunTask("check_system_resources", new { });

        Assert.Equal("Success", (string)result["status"]);
        // The test process itself must appear, found by its id, with a working set above zero.
        Assert.Contains(result["result"]!, entry => (int?)entry["process_id"] == Environment.ProcessId && (long)entry["process_working_set_64"] > 0);
    }

    [Fact]
    public void LocalConfigIsSentAndTheTaskDone()
    {
        using var agent = new TestAgent();
        // Only the configuration service is resolved; it answers get_local_config with Done and
        // the defaults (StorageTime 10, CollectWorkerInterval 20 in the sent file).
        agent.Resolve<IRemoteConfigurationService>();

        var (result, _) = agent.RunTask("get_local_config", new { });

        Assert.Equal(("Done", 10), ((string)result["status"], (int)result["result"]!["StorageTime"]));
        var sent = JObject.Parse(File.ReadAllText(Path.Combine(agent.TerminalServiceFolder, "agent-configuration.json")));
        Assert.Equal(20, (int)sent["SystemMetricsCollectConfig"]!["CollectWorkerInterval"]);
    }

    [Fact]
    public void PushedConfigurationIsSavedAnnouncedAndFollowedByTheWorkers()
    {
        using var agent = new TestAgent();
        var configurationService = (MonitoringAgentConfigurationService)agent.Resolve<IRemoteConfigurationService>();
        var worker = agent.Resolve<SystemMetricsCollectWorker>();
        MonitoringAgentConfig announced = null;
        // Records the last config announced through Changed; the subscription is disposed with the
        // test.
        using var subscription = configurationService.Changed.Subscribe(config => announced = config);
        // Interval is a non-public instance property of BaseWorker, read by reflection to see
        // whether the worker took up the pushed value.
        var interval = typeof(BaseWorker).GetProperty("Interval", BindingFlags.NonPublic | BindingFlags.Instance)!;

        var pushed = configurationService.GetDefaultConfig();
        pushed.SystemMetricsCollectConfig.CollectWorkerInterval = 7;
        var configuration = Path.Combine(agent.TerminalServiceFolder, "configuration");
        // Written under a .tmp name and then moved to new.json, so new.json appears complete in
        // one step.
        File.WriteAllText(Path.Combine(configuration, "new.tmp"), configurationService.GetConfigAsString(pushed));
        File.Move(Path.Combine(configuration, "new.tmp"), Path.Combine(configuration, "new.json"));

        // Both waits poll because the push is picked up asynchronously; a CollectWorkerInterval of
        // 7 is expected to become a 7-second worker Interval.
        TestAgent.WaitUntil(() => announced?.SystemMetricsCollectConfig.CollectWorkerInterval == 7);
        var saved = JObject.Parse(File.ReadAllText(configurationService.GetConfigFilePath()));
        Assert.Equal(7, (int)saved["SystemMetricsCollectConfig"]!["CollectWorkerInterval"]);
        TestAgent.WaitUntil(() => (TimeSpan)interval.GetValue(worker)! == TimeSpan.FromSeconds(7));
    }

    [Fact]
    public void MissingConfigIsSavedAsDefaultsAndAnUnreadableOneLeftAsItIs()
    {
        using var agent = new TestAgent();
        var configurationService = (MonitoringAgentConfigurationService)agent.Resolve<IRemoteConfigurationService>();
        var file = configurationService.GetConfigFilePath();

        // With no config file yet, Get yields the defaults and saves them, so the file holds
        // StorageTime 10 as well.
        Assert.Equal(10, configurationService.Get().StorageTime);
        Assert.Equal(10, (int)JObject.Parse(File.ReadAllText(file))["StorageTime"]);
        // Waits until the defaults have been sent as agent-configuration.json before the config
        // file is overwritten below.
        TestAgent.WaitUntil(() => File.Exists(Path.Combine(agent.TerminalServiceFolder, "agent-configuration.json")));

        // An unreadable file makes Load fall back to the defaults (SendWorkerInterval 20) and
        // leaves the bad file as it was.
        File.WriteAllText(file, "not json");
        Assert.Equal(20, configurationService.Load().SystemMetricsCollectConfig.SendWorkerInterval);
        Assert.Equal("not json", File.ReadAllText(file));
    }
}
