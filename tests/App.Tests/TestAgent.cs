/*
 * Provides the harness shared by the worker tests. TestAgent builds the agent's container the way
 * the program does, over a folder-based TerminalService, and offers helpers to store and read
 * items, hand tasks over through files and poll for conditions. TestListener is a local HTTP
 * endpoint whose answers a test can change. Parallel runs are turned off because TestAgent sets
 * the process-wide AppContext.Container and tests change environment variables and the console.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Autofac;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Serilog;
using TerminalService.Sdk;
using App.Enums;
using App.Models;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests;

/// <summary>
/// The agent as its start joins it, in a temporary folder: its own database, config file and
/// TerminalService stand-in folder.
/// </summary>
public sealed class TestAgent : IDisposable
{
    /// <summary>
    /// Auto-property initializers run before this body, so Root, DeviceGuid and Logger are set when
    /// used here. The terminal service is connected before the container is built, and each new
    /// agent replaces AppContext.Container.
    /// </summary>
    public TestAgent(string monitoringServer = "http://localhost:1")
    {
        TerminalService = new FolderTerminalService(TerminalServiceFolder);
        TerminalService.Connect(DeviceGuid);
        Container = Program.BuildContainer(Logger, TerminalService, DeviceGuid, monitoringServer, Path.Combine(Root, "data"));
        AppContext.Container = Container;
    }

    public string Root { get; } = Directory.CreateTempSubdirectory("agent-test-").FullName;

    public string TerminalServiceFolder => Path.Combine(Root, "terminal-service");

    public Guid DeviceGuid { get; } = Guid.NewGuid();

    /// <summary>
    /// A logger without sinks, so the agent's log output is discarded.
    /// </summary>
    public ILogger Logger { get; } = new LoggerConfiguration().CreateLogger();

    public FolderTerminalService TerminalService { get; }

    public IContainer Container { get; }

    public T Resolve<T>() => Container.Resolve<T>();

    public List<StorageItem> Items(StorageItemType type)
    {
        using var dbContext = Resolve<AppDbContext>();
        return dbContext.StorageItems.Where(item => item.Type == type).ToList();
    }

    public StorageItem Store(StorageItemType type, object data, StorageItemStatus status = StorageItemStatus.New, DateTime? createdAt = null)
    {
        using var dbContext = Resolve<AppDbContext>();
        // CreatedAt defaults to the current local time. Tests pass an earlier time to make an item
        // old enough for the purge workers.
        var item = new StorageItem { Type = type, Status = status, CreatedAt = createdAt ?? DateTime.Now, JsonData = JsonConvert.SerializeObject(data) };
        dbContext.StorageItems.Add(item);
        dbContext.SaveChanges();
        // The returned item's Id is read by tests after SaveChanges to find the row again.
        return item;
    }

    /// <summary>
    /// Puts a task into the stand-in's folder and waits for its result file.
    /// </summary>
    public (JObject Result, Guid Id) RunTask(string name, object payload)
    {
        var id = Guid.NewGuid();
        var tasks = Path.Combine(TerminalServiceFolder, "tasks");
        // The task is written under a .tmp name and then renamed, so the .json file only appears
        // once its content is complete.
        File.WriteAllText(Path.Combine(tasks, $"{id}.tmp"), JsonConvert.SerializeObject(new { id, name, payload }));
        File.Move(Path.Combine(tasks, $"{id}.tmp"), Path.Combine(tasks, $"{id}.json"));

        var resultFile = Path.Combine(TerminalServiceFolder, "results", $"{id}.json");
        // Waits the default 30 seconds, and a missing result ends the test with TimeoutException.
        WaitUntil(() => File.Exists(resultFile));
        return (JObject.Parse(File.ReadAllText(resultFile)), id);
    }

    /// <summary>
    /// Attachments sit in the results folder named after the task id and a dash. Single throws if
    /// there is none or more than one.
    /// </summary>
    public string Attachment(Guid taskId)
        => Directory.GetFiles(Path.Combine(TerminalServiceFolder, "results"), $"{taskId}-*").Single();

    /// <summary>
    /// Polls every 50 ms. The deadline is checked only after a failed check, so a condition met
    /// right at the deadline still passes.
    /// </summary>
    public static void WaitUntil(Func<bool> condition, int seconds = 30)
    {
        var deadline = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > deadline)
                throw new TimeoutException("The condition was not met in time.");
            Thread.Sleep(50);
        }
    }

    public void Dispose()
    {
        Container.Dispose();
        TerminalService.Dispose();
        // The root is deleted last, after the container and terminal service that use files under
        // it are disposed.
        Directory.Delete(Root, recursive: true);
    }
}

/// <summary>
/// A local HTTP server that records what it is sent and answers with the status Answer gives.
/// </summary>
public sealed class TestListener : IDisposable
{
    private readonly HttpListener _listener = new();

    public TestListener()
    {
        Url = $"http://localhost:{FreePort()}/";
        _listener.Prefixes.Add(Url);
        _listener.Start();
        // Serve runs on the thread pool and is not awaited. Closing the listener makes
        // GetContextAsync throw, which ends the loop.
        Task.Run(Serve);
    }

    public string Url { get; }

    /// <summary>
    /// Maps a request path to the status code to answer, and a test may replace it while requests
    /// are being served.
    /// </summary>
    public Func<string, int> Answer { get; set; } = _ => 200;

    public ConcurrentQueue<(string Path, string Body)> Requests { get; } = new();

    /// <summary>
    /// Binds to port 0 so the OS picks a free loopback port, then releases it for HttpListener to
    /// use.
    /// </summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private async Task Serve()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch (Exception)
            {
                return;
            }

            // Requests are handled one at a time. The body is queued before Answer runs, so Answer
            // sees the request already recorded.
            using var reader = new StreamReader(context.Request.InputStream);
            var path = context.Request.Url!.AbsolutePath;
            Requests.Enqueue((path, reader.ReadToEnd()));
            context.Response.StatusCode = Answer(path);
            // Every response carries the same short body, whatever the status.
            var body = Encoding.UTF8.GetBytes("answer");
            context.Response.OutputStream.Write(body);
            context.Response.Close();
        }
    }

    public void Dispose() => _listener.Close();
}
