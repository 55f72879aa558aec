/*
 * Answers monitoring tasks from a terminal service. The constructor subscribes one private handler
 * per task type name. Each handler gathers data from the local machine, such as installed plugin
 * folders, config archives, log files, URL download timings or per-process resource figures, and
 * reports it back. Every handler does its work inside try/catch and ends the task through
 * CompleteSuccess or CompleteFailed, which block until the service call returns. Folder locations
 * come from the environment and updater path services. Zip archives and log copies made by the
 * export service are attached as the task's file and passed to DeleteIfExists in a finally block
 * once completion has returned.
 */
using App.Helpers;
using App.Interfaces;
using App.Models.Tasks;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;
using SystemDirectory = System.IO.Directory;
using SystemFile = System.IO.File;
using SystemPath = System.IO.Path;

namespace App.Handlers;

/// <summary>
/// Обработчик задач агента мониторинга.
/// </summary>
public sealed class MonitoringAgentTaskHandler
{
    private readonly ITerminalService _terminalService;
    private readonly IIikoEnvironmentService _iikoEnvironment;
    private readonly IFileExportService _exportService;
    private readonly IUpdaterPathService _updaterPathService;
    private readonly Serilog.ILogger _logger;

    /// <summary>
    /// Создает обработчик задач агента мониторинга.
    /// </summary>
    public MonitoringAgentTaskHandler(
        ITerminalService terminalService,
        IIikoEnvironmentService iikoEnvironment,
        IFileExportService exportService,
        IUpdaterPathService updaterPathService,
        Serilog.ILogger logger)
    {
        _terminalService = terminalService;
        _iikoEnvironment = iikoEnvironment;
        _exportService = exportService;
        _updaterPathService = updaterPathService;
        _logger = logger;

        // Subscriptions are made in the constructor, so the instance is registered for tasks as
        // soon as it exists; each type name is bound to its payload type, e.g. network_test tasks
        // arrive as NetworkTestPayload.
        _terminalService.SubscribeTaskCreated<object>("plugins_installed", OnPluginsInstalled);
        _terminalService.SubscribeTaskCreated<IikoConfigsTaskPayload>("iiko_plugin_files_get_configs", OnGetConfigs);
        _terminalService.SubscribeTaskCreated<object>("iiko_plugin_files_list_config_directories", OnListConfigDirectories);
        _terminalService.SubscribeTaskCreated<object>("iiko_plugin_files_iiko_log_file_names", OnIikoLogFileNames);
        _terminalService.SubscribeTaskCreated<object>("iiko_plugin_files_updater_log_file_names", OnUpdaterLogFileNames);
        _terminalService.SubscribeTaskCreated<LoadLogTaskPayload>("iiko_plugin_files_load_iiko_log", OnLoadIikoLog);
        _terminalService.SubscribeTaskCreated<LoadLogTaskPayload>("iiko_plugin_files_load_updater_log", OnLoadUpdaterLog);
        _terminalService.SubscribeTaskCreated<NetworkTestPayload>("network_test", OnNetworkTest);
        _terminalService.SubscribeTaskCreated<object>("check_system_resources", OnCheckSystemResources);
    }

    /// <summary>
    /// Возвращает список установленных плагинов.
    /// </summary>
    private void OnPluginsInstalled(TerminalTask<object> task)
    {
        try
        {
            var pluginsFolder = _iikoEnvironment.TryGetInstalledPluginsFolder();
            // An empty or whitespace path counts as missing and fails the task through the catch
            // below.
            if (string.IsNullOrWhiteSpace(pluginsFolder))
                throw new DirectoryNotFoundException("Папка установленных плагинов iikoFront не найдена.");

            var plugins = SystemDirectory
                .GetDirectories(pluginsFolder)
                .Select(item =>
                {
                    string manifest = "Manifest not found";

                    // A folder without a readable Manifest.xml is still listed with the
                    // placeholder text, and the read error is only logged at debug level.
                    try { manifest = SystemFile.ReadAllText(SystemPath.Combine(item, "Manifest.xml")); }
                    catch (Exception ex) { _logger.Debug(ex, "[MonitoringAgentTaskHandler] Manifest not found in {Folder}", item); }

                    // This query is not materialized here: files are enumerated and their version
                    // info read only when the result is enumerated later, and FileVersion is null
                    // for files without version resources.
                    var files = SystemDirectory
                        .EnumerateFiles(item)
                        .Select(file => new { Version = FileVersionInfo.GetVersionInfo(file).FileVersion, Path = file });

                    return new
                    {
                        Folder = item,
                        Manifest = manifest,
                        Files = files
                    };
                })
                .ToList();

            CompleteSuccess(task.Id, plugins);
        }
        catch (Exception ex)
        {
            CompleteFailed(task.Id, ex, "plugins_installed");
        }
    }

    /// <summary>
    /// Возвращает папку с конфигами плагинов.
    /// </summary>
    private void OnGetConfigs(TerminalTask<IikoConfigsTaskPayload> task)
    {
        string zipPath = null;

        try
        {
            var configsFolder = RequirePluginConfigsFolder();
            var directories = IikoPathsHelper.NormalizeDirectoryNames(task.Payload?.Directories);
            // An empty or absent Directories list exports the whole configs folder; otherwise only
            // the requested subdirectory names, resolved against that folder, go into the zip.
            zipPath = directories.Count == 0
                ? _exportService.ExportDirectoryToZip("GetConfigs", configsFolder)
                : _exportService.ExportSubdirectoriesToZip("GetConfigs", configsFolder, IikoPathsHelper.ResolveConfigDirectoryNames(configsFolder, directories));

            // CompleteSuccess blocks until the task is completed with the zip attached, so the
            // finally block reaches the archive only afterwards.
            CompleteSuccess(task.Id, new { }, zipPath);
        }
        catch (Exception ex)
        {
            CompleteFailed(task.Id, ex, "iiko_plugin_files_get_configs");
        }
        finally
        {
            // zipPath is still null here when export failed before returning a path.
            _exportService.DeleteIfExists(zipPath);
        }
    }

    /// <summary>
    /// Возвращает список имен папок с конфигами плагинов.
    /// </summary>
    private void OnListConfigDirectories(TerminalTask<object> task)
    {
        try
        {
            var configsFolder = RequirePluginConfigsFolder();
            CompleteSuccess(task.Id, new
            {
                Path = configsFolder,
                Directories = IikoPathsHelper.GetConfigDirectoryNames(configsFolder)
            });
        }
        catch (Exception ex)
        {
            CompleteFailed(task.Id, ex, "iiko_plugin_files_list_config_directories");
        }
    }

    /// <summary>
    /// Возвращает имена файлов логов iikoFront.
    /// </summary>
    private void OnIikoLogFileNames(TerminalTask<object> task)
    {
        try
        {
            // The iikoFront logs folder must be resolvable or the task fails, unlike the updater
            // list, which falls back to an empty result.
            var logsFolder = RequireIikoLogsFolder();
            CompleteSuccess(task.Id, ListLogFiles(logsFolder));
        }
        catch (Exception ex)
        {
            CompleteFailed(task.Id, ex, "iiko_plugin_files_iiko_log_file_names");
        }
    }

    /// <summary>
    /// Возвращает список логов iikoFrontUpdater.
    /// </summary>
    private void OnUpdaterLogFileNames(TerminalTask<object> task)
    {
        try
        {
            // The updater folder path is used as given: if it does not exist, ListLogFiles returns
            // an empty list instead of failing, and files are sorted by last write time, while the
            // iiko list uses creation time.
            CompleteSuccess(task.Id, ListLogFiles(_updaterPathService.ServiceLogsFolderPath, sortByLastWriteTime: true));
        }
        catch (Exception ex)
        {
            CompleteFailed(task.Id, ex, "iiko_plugin_files_updater_log_file_names");
        }
    }

    /// <summary>
    /// Вкладывает выбранный лог iikoFront.
    /// </summary>
    private void OnLoadIikoLog(TerminalTask<LoadLogTaskPayload> task)
    {
        LoadLogAttachment(task, RequireIikoLogsFolder, "iiko_plugin_files_load_iiko_log");
    }

    /// <summary>
    /// Вкладывает выбранный лог iikoFrontUpdater.
    /// </summary>
    private void OnLoadUpdaterLog(TerminalTask<LoadLogTaskPayload> task)
    {
        LoadLogAttachment(task, () => _updaterPathService.ServiceLogsFolderPath, "iiko_plugin_files_load_updater_log");
    }

    /// <summary>
    /// Вкладывает лог из заранее определенной папки; папка ищется внутри try, поэтому ее отсутствие завершает задачу ошибкой.
    /// </summary>
    private void LoadLogAttachment(TerminalTask<LoadLogTaskPayload> task, Func<string> logsFolder, string operationName)
    {
        string fileCopyPath = null;

        try
        {
            // The name is checked before any path is built from it; if validation throws, the task
            // fails and no copy is made.
            var fileName = IikoPathsHelper.ValidateLogFileName(task.Payload?.FileName);
            fileCopyPath = _exportService.CreateLogFileCopy(logsFolder(), fileName);

            CompleteSuccess(task.Id, new { }, fileCopyPath);
        }
        catch (Exception ex)
        {
            CompleteFailed(task.Id, ex, operationName);
        }
        finally
        {
            // The copy is passed to DeleteIfExists after completion, or null is passed if copying
            // never produced a path.
            _exportService.DeleteIfExists(fileCopyPath);
        }
    }

    /// <summary>
    /// Выполняет сетевой тест.
    /// </summary>
    private void OnNetworkTest(TerminalTask<NetworkTestPayload> task)
    {
        try
        {
            // A missing payload or URL list gives an empty result that still completes
            // successfully, and a null or non-positive Count becomes 1.
            var urls = task.Payload?.Urls ?? Array.Empty<string>();
            var count = task.Payload?.Count > 0 ? task.Payload.Count : 1;
            var results = new List<Dictionary<string, object>>();

            // Attempts run one after another, grouped by URL: two URLs with Count 3 give six
            // entries, try_index 1 to 3 for the first URL, then 1 to 3 for the second.
            foreach (var testUrl in urls)
            {
                for (var i = 1; i <= count; i++)
                    results.Add(MeasureUrl(testUrl, i));
            }

            CompleteSuccess(task.Id, results);
        }
        catch (Exception ex)
        {
            CompleteFailed(task.Id, ex, "network_test");
        }
    }

    /// <summary>
    /// Возвращает результат измерения ресурсов конкретного процесса.
    /// </summary>
    private void OnCheckSystemResources(TerminalTask<object> task)
    {
        try
        {
            var results = new List<Dictionary<string, object>>();
            var processes = Process.GetProcesses();

            foreach (var proc in processes)
            {
                var result = new Dictionary<string, object>();
                // Some properties throw for processes that have exited or cannot be queried; keys
                // added before the failure stay in the dictionary next to the exception fields,
                // and the loop goes on to the next process.
                try
                {
                    result.Add("process_id", proc.Id);
                    result.Add("process_name", proc.ProcessName);
                    result.Add("process_working_set_64", proc.WorkingSet64);
                    result.Add("process_machine_name", proc.MachineName);
                    result.Add("process_base_priority", proc.BasePriority);
                    result.Add("process_handle_count", proc.HandleCount);
                    result.Add("process_main_window_title", proc.MainWindowTitle);
                    result.Add("process_nonpaged_system_memory_size_64", proc.NonpagedSystemMemorySize64);
                    result.Add("process_paged_memory_size_64", proc.PagedMemorySize64);
                    result.Add("process_paged_system_memory_size_64", proc.PagedSystemMemorySize64);
                    result.Add("process_peak_paged_memory_size_64", proc.PeakPagedMemorySize64);
                    result.Add("process_peak_working_set_64", proc.PeakWorkingSet64);
                    result.Add("process_peak_virtual_memory_size_64", proc.PeakVirtualMemorySize64);
                    result.Add("process_private_memory_size_64", proc.PrivateMemorySize64);
                    result.Add("process_privileged_processor_time", proc.PrivilegedProcessorTime);
                    result.Add("process_responding", proc.Responding);
                    result.Add("process_session_id", proc.SessionId);
                    result.Add("process_start_time", proc.StartTime);
                    result.Add("process_total_processor_time", proc.TotalProcessorTime);
                    result.Add("process_user_processor_time", proc.UserProcessorTime);
                    result.Add("process_virtual_memory_size_64", proc.VirtualMemorySize64);
                    result.Add("process_enable_raising_events", proc.EnableRaisingEvents);
                }
                catch (Exception ex)
                {
                    result.Add("exception_message", ex.Message);
                    result.Add("exception_type_name", ex.GetType().Name);
                    result.Add("exception_stack_trace", ex.StackTrace);
                }

                results.Add(result);
                // Each Process object is disposed after reading, whether or not its properties
                // could be read.
                proc.Dispose();
            }

            CompleteSuccess(task.Id, results);
        }
        catch (Exception ex)
        {
            CompleteFailed(task.Id, ex, "check_system_resources");
        }
    }

    /// <summary>
    /// Измеряет скорость загрузки одного URL.
    /// </summary>
    private static Dictionary<string, object> MeasureUrl(string testUrl, int tryIndex)
    {
        try
        {
            using var client = new HttpClient();
            using var request = new HttpRequestMessage(HttpMethod.Get, testUrl);

            var sw = Stopwatch.StartNew();
            // SendAsync without a completion option buffers the whole body before returning, so
            // the timed span covers connecting and downloading the content; .Result blocks the
            // handler thread meanwhile.
            using var response = client.SendAsync(request).Result;

            // A non-success status throws before the stopwatch stops, and the catch below turns it
            // into an error entry.
            if (!response.IsSuccessStatusCode)
                throw new Exception("Не удалось получить ответ от сервера.");

            sw.Stop();

            var totalSeconds = sw.Elapsed.TotalSeconds;
            // Without a Content-Length header this is 0, which makes the speed 0 even though the
            // body was downloaded.
            var contentLength = response.Content.Headers.ContentLength.GetValueOrDefault();
            // Kilobits per second with 1024 as the kilo: 1,048,576 bytes in 2 s gives 8,388,608 /
            // 2048 = 4096.
            var downloadSpeed = totalSeconds > 0
                ? (contentLength * 8) / (totalSeconds * 1024.0)
                : 0;

            return new Dictionary<string, object>
            {
                { "url", testUrl },
                { "try_index", tryIndex },
                { "total_seconds", totalSeconds },
                { "content_length", contentLength },
                { "speed_kbps", downloadSpeed }
            };
        }
        catch (Exception ex)
        {
            // Any failure, such as a malformed URL or a network error, is returned as a result
            // entry, so one bad URL never aborts the whole test.
            return new Dictionary<string, object>
            {
                { "url", testUrl },
                { "try_index", tryIndex },
                { "exception_message", ex.Message },
                { "exception_type_name", ex.GetType().Name },
                { "exception_stack_trace", ex.StackTrace }
            };
        }
    }

    /// <summary>
    /// Возвращает список файлов логов.
    /// </summary>
    private static IEnumerable<object> ListLogFiles(string logsFolder, bool sortByLastWriteTime = false)
    {
        // A null, empty or missing folder gives an empty list rather than an exception.
        if (!SystemDirectory.Exists(logsFolder))
            return Array.Empty<object>();

        // Only files directly in the folder are listed, newest first.
        var files = SystemDirectory
            .EnumerateFiles(logsFolder)
            .Select(LogFileListItem.FromPath);

        var orderedFiles = sortByLastWriteTime
            ? files.OrderByDescending(item => item.LastWriteTime)
            : files.OrderByDescending(item => item.CreationTime);

        // ToList forces the file reads here, so a file removed between enumeration and reading
        // FileInfo.Length throws into the calling handler's catch.
        return orderedFiles
            .Select(item => item.ToResult())
            .Cast<object>()
            .ToList();
    }

    /// <summary>
    /// Описывает файл лога в ответе задачи.
    /// </summary>
    private sealed class LogFileListItem
    {
        /// <summary>
        /// Setters are private, so instances are only filled in by FromPath.
        /// </summary>
        public string FileName { get; private set; }

        public long FileSize { get; private set; }

        public DateTime CreationTime { get; private set; }

        public DateTime LastAccessTime { get; private set; }

        public DateTime LastWriteTime { get; private set; }

        /// <summary>
        /// Создает данные файла лога из пути.
        /// </summary>
        public static LogFileListItem FromPath(string path)
        {
            var info = new FileInfo(path);

            return new LogFileListItem
            {
                FileName = SystemPath.GetFileName(path),
                FileSize = info.Length,
                CreationTime = info.CreationTime,
                LastAccessTime = info.LastAccessTime,
                LastWriteTime = info.LastWriteTime
            };
        }

        /// <summary>
        /// Возвращает тело ответа с данными файла.
        /// </summary>
        public object ToResult() => new
        {
            FileName,
            FileSize,
            CreationTime,
            LastAccessTime,
            LastWriteTime
        };
    }

    /// <summary>
    /// Whitespace-only paths count as missing, and the exception is caught by the calling handler,
    /// which ends the task as failed.
    /// </summary>
    private string RequirePluginConfigsFolder()
    {
        var configsFolder = _iikoEnvironment.TryGetPluginConfigsFolder();
        if (string.IsNullOrWhiteSpace(configsFolder))
            throw new DirectoryNotFoundException("Директория конфигов плагинов iikoFront не найдена.");

        return configsFolder;
    }

    /// <summary>
    /// Applies the same rule as RequirePluginConfigsFolder to the iikoFront logs folder.
    /// </summary>
    private string RequireIikoLogsFolder()
    {
        var logsFolder = _iikoEnvironment.TryGetIikoLogsFolder();
        if (string.IsNullOrWhiteSpace(logsFolder))
            throw new DirectoryNotFoundException("Директория логов iikoFront не найдена.");

        return logsFolder;
    }

    /// <summary>
    /// Завершает задачу успешным результатом.
    /// </summary>
    private void CompleteSuccess(Guid taskId, object result, string filePath = null)
        => _terminalService.TaskCompleteAsync(taskId, TerminalTaskStatus.Success, result, filePath).GetAwaiter().GetResult();

    /// <summary>
    /// Завершает задачу ошибкой.
    /// </summary>
    private void CompleteFailed(Guid taskId, Exception ex, string operationName)
    {
        // Logs first, then reports the exception itself as the task result; if this completion
        // call throws, the exception leaves the handler, since no catch surrounds it.
        _logger.Error(ex, "[MonitoringAgentTaskHandler] {OperationName} failed", operationName);
        _terminalService.TaskCompleteAsync(taskId, TerminalTaskStatus.Failed, ex).GetAwaiter().GetResult();
    }
}
