using System;
using System.IO;
using System.Reactive.Linq;
using System.Reactive.Subjects;
using System.Text;
using System.Threading.Tasks;
using App.Extensions;
using App.Helpers;
using App.Interfaces;
using App.Models.Config;
using LazyCache;
using Microsoft.Extensions.Caching.Memory;
using Newtonsoft.Json;
using Serilog;
using TerminalService.Sdk.Enums;
using TerminalService.Sdk.Interfaces;
using TerminalService.Sdk.Models.Terminals;

namespace App.Services.Config
{
    /// <summary>
    /// Handles local caching, remote push synchronization and reactive change notifications
    /// for the agent-wide monitoring configuration.
    /// </summary>
    public class MonitoringAgentConfigurationService : IRemoteConfigurationService, IDisposable
    {
        private readonly ITerminalService _terminalService;
        private readonly IUpdaterPathService _updaterPathService;
        private readonly IAppCache _appCache;
        private readonly ILogger _logger;
        private readonly Subject<MonitoringAgentConfig> _changed;
        private readonly MemoryCacheEntryOptions _options;
        /// <summary>
        /// Hash of the last snapshot announced through Changed; Get compares against it to avoid
        /// repeat notifications.
        /// </summary>
        private int _lastConfigHashCode;

        /// <summary>
        /// Initializes the configuration service and subscribes to remote config updates.
        /// </summary>
        /// <param name="terminalService">Terminal service SDK client.</param>
        /// <param name="appCache">Application cache abstraction.</param>
        /// <param name="logger">Serilog logger instance.</param>
        /// <param name="updaterPathService">Folders shared with the updater; the config file is in its data folder.</param>
        public MonitoringAgentConfigurationService(
            ITerminalService terminalService,
            IAppCache appCache,
            ILogger logger,
            IUpdaterPathService updaterPathService)
        {
            _terminalService = terminalService;
            _updaterPathService = updaterPathService;
            _appCache = appCache;
            _logger = logger;
            _changed = new Subject<MonitoringAgentConfig>();

            // The cached config expires after ten minutes, so edits to the file on disk are picked
            // up on the next load after that.
            _options = new MemoryCacheEntryOptions
            {
                AbsoluteExpirationRelativeToNow = TimeSpan.FromMinutes(10)
            };

            // Remote updates go straight to LocalSave and are not pushed back, which avoids an
            // update loop with TerminalService.
            _terminalService.SubscribeUpdateConfiguration<MonitoringAgentConfig>(LocalSave);
            _terminalService.SubscribeTaskCreated<object>("get_local_config", async (task) =>
            {
                await OnGetLocalConfigAsync(task);
            });
        }

        /// <summary>
        /// Base config file name is also used as the cache entry key.
        /// </summary>
        public string ConfigFileName => "monitoring_agent_config.json";

        /// <summary>
        /// Reactive stream of actual configuration changes.
        /// </summary>
        public IObservable<MonitoringAgentConfig> Changed => _changed.AsObservable();

        /// <summary>
        /// Returns the current configuration from memory cache (fallback to disk load on miss).
        /// Publishes a change notification only when the snapshot hash differs from the previous one.
        /// </summary>
        /// <returns>Current configuration snapshot.</returns>
        public MonitoringAgentConfig Get()
        {
            var value = _appCache.GetOrAdd(ConfigFileName, Load, _options);
            // Relies on the config type's GetHashCode; a new instance with a reference-based hash
            // after each reload triggers a notification.
            var valueCode = value.GetHashCode();
            if (valueCode != _lastConfigHashCode)
            {
                _changed.OnNext(value);
                _lastConfigHashCode = valueCode;
            }

            return value;
        }

        /// <summary>
        /// Loads configuration from the local data directory, ensuring fallback defaults are persisted if file is missing.
        /// </summary>
        /// <returns>Configuration snapshot from disk or generated defaults.</returns>
        public MonitoringAgentConfig Load()
        {
            MonitoringAgentConfig result = null;
            try
            {
                // GetConfigFilePath also creates the config folder when needed.
                string configFile = GetConfigFilePath();
                if (File.Exists(configFile))
                {
                    return result = GetConfigAsObject(File.ReadAllText(configFile));
                }
                else
                {
                    // A missing file is filled with defaults and saved, which also pushes those
                    // defaults to TerminalService.
                    result = GetDefaultConfig();
                    Save(result);
                    return result;
                }
            }
            catch (Exception ex)
            {
                _logger?.Error(ex, ex.Message);
                // A file that cannot be read or parsed yields defaults without overwriting it.
                return result = GetDefaultConfig();
            }
            finally
            {
                // Runs on every exit path, so the result is logged whether it came from disk or
                // defaults.
                _logger?.Information("Загружена локальная конфигурация {Name}: {@Config}", ConfigFileName, result);
            }
        }

        /// <summary>
        /// Persist config locally and push it to TerminalService asynchronously.
        /// </summary>
        /// <param name="config">Configuration snapshot; falls back to defaults when null.</param>
        public void Save(MonitoringAgentConfig config)
        {
            try
            {
                if (config == null)
                {
                    config = GetDefaultConfig();
                }

                LocalSave(config);
                // The remote push is not awaited; its failures are not caught by this method.
                Task.Run(async () =>
                {
                    await _terminalService.UpdateConfigAsync(config);
                });
            }
            catch (Exception ex)
            {
                _logger.Error(ex, ex.Message);
            }
        }

        private void LocalSave(MonitoringAgentConfig config)
        {
            _logger.Information("[Debug] Была получена удаленная конфигурация начато сохранение.");
            try
            {
                var filePath = GetConfigFilePath();
                var content = GetConfigAsString(config);

                File.WriteAllText(filePath, content, Encoding.UTF8);
                // The cache is refreshed only after a successful write, so cache and file stay in
                // step.
                _appCache.Add(ConfigFileName, config, _options);
                _logger?.Information("Локальная конфигурация {Name} сохранена: {@Config}", ConfigFileName, config);

                // The hash is set before OnNext so a Get from a subscriber does not raise the same
                // change again.
                _lastConfigHashCode = config.GetHashCode();
                _changed.OnNext(config);
            }
            catch (Exception ex)
            {
                _logger.Error(ex, "An error occurred while saving the config: {ErrorMessage}", ex.Message);
            }
        }

        public MonitoringAgentConfig GetDefaultConfig()
        {
            // The top-level StorageTime is 10, while process resources are kept for 1 hour by
            // ProcessResourceDropDataWorker.
            return new MonitoringAgentConfig
            {
                SystemMetricsCollectConfig = new SystemMetricsCollectConfig
                {
                    CollectWorkerInterval = 20,
                    SendWorkerInterval = 20,
                    LimitsEnabled = false,
                    CollectingEnabled = true,
                    CollectLimits = new SystemMetricsCollectLimits(),
                },
                ProcessResourceCollectConifg = new ProcessResourceCollectConifg
                {
                    StorageTime = 1,
                    CollectWorkerInterval = 20,
                    SendWorkerInterval = 20,
                    LimitsEnabled = true,
                    CollectingEnabled = true,
                    CollectLimits = new ProcessResourceCollectLimits
                    {
                        MinCpuUsagePercent = 50f,
                        MinMemoryUsagePercent = 30f
                    }
                },
                StorageTime = 10
            };
        }

        /// <summary>
        /// Config directory (the updater's data folder) is ensured through <see cref="DirectoryHelper"/>.
        /// </summary>
        /// <returns>Absolute path to the config JSON file.</returns>
        public string GetConfigFilePath()
        {
            var configFolder = _updaterPathService.DataFolderPath;

            DirectoryHelper.TryCreateDirectoryWithFullAccess(configFolder, _logger);

            return Path.Combine(
                configFolder,
                ConfigFileName
            );
        }

        public string GetConfigAsString(MonitoringAgentConfig config)
        {
            return config.ToJson(Formatting.None);
        }

        public MonitoringAgentConfig GetConfigAsObject(string config)
        {
            return config.FromJson<MonitoringAgentConfig>();
        }

        /// <summary>
        /// Pushes the current configuration to TerminalService on remote request and marks the task as done.
        /// </summary>
        /// <param name="task">Incoming terminal task.</param>
        /// <returns>Completion task.</returns>
        private async Task OnGetLocalConfigAsync(TerminalTask<object> task)
        {
            // Get may raise Changed before the config is pushed and the task is marked done with
            // the config as its result.
            var config = Get();
            await _terminalService.UpdateConfigAsync(config);
            await _terminalService.Client.TryUpdateTaskAsync(
                task.Id,
                TerminalTaskStatus.Done,
                config);
        }

        public void Dispose()
        {
            _changed?.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
