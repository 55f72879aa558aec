// Stand-in for the TerminalService server and its client SDK. TerminalService commands terminals;
// here it is a folder that a person or a test works through:
//   tasks/*.json          {"id": "<guid>", "name": "<task name>", "payload": {...}}, taken and handed
//                         to the handler subscribed under that name;
//   results/<id>.json     what a task answers ({"id", "status", "result"}), and
//   results/<id>-<file>   the file attached to it;
//   configuration/*.json  a configuration pushed to the agent, taken and handed to its handlers;
//   agent-configuration.json  the configuration the agent last sent.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Exceptions;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace TerminalService.Sdk;

public sealed class FolderTerminalService : ITerminalService, ITerminalServiceClient, IDisposable
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromSeconds(1);

    private readonly string _folder;
    private readonly object _sync = new();
    private readonly Dictionary<string, Action<Guid, JToken>> _taskHandlers = new();
    private readonly List<Action<JToken>> _configurationHandlers = new();
    private readonly JsonSerializerSettings _settings = new()
    {
        Formatting = Formatting.Indented,
        ReferenceLoopHandling = ReferenceLoopHandling.Ignore,
        Converters = { new StringEnumConverter() }
    };
    private Timer _timer;
    private bool _disposed;

    public FolderTerminalService(string folder)
    {
        _folder = Path.GetFullPath(folder);
    }

    public ITerminalServiceClient Client => this;

    private string TasksFolder => Path.Combine(_folder, "tasks");

    private string ResultsFolder => Path.Combine(_folder, "results");

    private string ConfigurationFolder => Path.Combine(_folder, "configuration");

    public void Connect(Guid deviceGuid)
    {
        if (deviceGuid == Guid.Empty)
            throw new TerminalConnectException(TerminalConnectException.EmptyDeviceGuidMessage);

        Directory.CreateDirectory(TasksFolder);
        Directory.CreateDirectory(ResultsFolder);
        Directory.CreateDirectory(ConfigurationFolder);

        lock (_sync)
            _timer ??= new Timer(_ => Poll(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
    }

    public void SubscribeTaskCreated<T>(string name, Action<TerminalTask<T>> handler)
    {
        lock (_sync)
            _taskHandlers[name] = (id, payload) => handler(new TerminalTask<T> { Id = id, Payload = Convert<T>(payload) });
    }

    public void SubscribeUpdateConfiguration<T>(Action<T> handler)
    {
        lock (_sync)
            _configurationHandlers.Add(configuration => handler(Convert<T>(configuration)));
    }

    public Task UpdateConfigAsync<T>(T config)
    {
        WriteJson(Path.Combine(_folder, "agent-configuration.json"), config);
        return Task.CompletedTask;
    }

    public Task TaskCompleteAsync(Guid taskId, TerminalTaskStatus status, object result, string filePath = null)
    {
        lock (_sync)
        {
            if (!_disposed && !string.IsNullOrEmpty(filePath))
            {
                Directory.CreateDirectory(ResultsFolder);
                File.Copy(filePath, Path.Combine(ResultsFolder, $"{taskId}-{Path.GetFileName(filePath)}"), overwrite: true);
            }
        }

        WriteJson(Path.Combine(ResultsFolder, $"{taskId}.json"), new { id = taskId, status, result });
        return Task.CompletedTask;
    }

    public async Task<bool> TryUpdateTaskAsync(Guid taskId, TerminalTaskStatus status, object result)
    {
        await TaskCompleteAsync(taskId, status, result);
        return true;
    }

    private static T Convert<T>(JToken token)
        => token == null || token.Type == JTokenType.Null ? default : token.ToObject<T>();

    private void WriteJson(string path, object value)
    {
        // Writes go one at a time and nothing is written once the stand-in is stopped. A file is
        // written beside and then moved, so a reader never sees half of it.
        lock (_sync)
        {
            if (_disposed)
                return;

            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var temporaryPath = path + ".tmp";
            File.WriteAllText(temporaryPath, JsonConvert.SerializeObject(value, _settings));
            File.Move(temporaryPath, path, overwrite: true);
        }
    }

    private void Poll()
    {
        try
        {
            foreach (var file in Directory.GetFiles(TasksFolder, "*.json").OrderBy(item => item, StringComparer.Ordinal))
            {
                if (TryTake(file, out var task))
                    Dispatch(file, task);
            }

            foreach (var file in Directory.GetFiles(ConfigurationFolder, "*.json").OrderBy(item => item, StringComparer.Ordinal))
            {
                if (TryTake(file, out var configuration))
                    Configure(file, configuration);
            }
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[TerminalService] {ex.Message}");
        }

        lock (_sync)
        {
            if (!_disposed)
                _timer.Change(PollInterval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Reads and removes a file. A file that does not parse is left for the next poll while it is
    /// fresh (it may still be being written), and removed with a message once it is older.
    /// </summary>
    private static bool TryTake(string file, out JToken content)
    {
        content = null;
        try
        {
            content = JToken.Parse(File.ReadAllText(file));
        }
        catch (Exception ex)
        {
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(file) < TimeSpan.FromSeconds(3))
                return false;

            Console.Error.WriteLine($"[TerminalService] {Path.GetFileName(file)} is not JSON: {ex.Message}");
        }

        File.Delete(file);
        return content != null;
    }

    private void Dispatch(string file, JToken task)
    {
        var name = (string)task["name"];
        Action<Guid, JToken> handler;
        lock (_sync)
            _taskHandlers.TryGetValue(name ?? string.Empty, out handler);

        if (!Guid.TryParse((string)task["id"], out var id) || handler == null)
        {
            Console.Error.WriteLine($"[TerminalService] {Path.GetFileName(file)}: no valid id, or nobody takes tasks named '{name}'");
            return;
        }

        Task.Run(() =>
        {
            try
            {
                handler(id, task["payload"]);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[TerminalService] task {name} {id} failed: {ex}");
            }
        });
    }

    private void Configure(string file, JToken configuration)
    {
        Action<JToken>[] handlers;
        lock (_sync)
            handlers = _configurationHandlers.ToArray();

        foreach (var handler in handlers)
        {
            try
            {
                handler(configuration);
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"[TerminalService] configuration {Path.GetFileName(file)} failed: {ex}");
            }
        }
    }

    public void Dispose()
    {
        lock (_sync)
        {
            _disposed = true;
            _timer?.Dispose();
        }
    }
}
