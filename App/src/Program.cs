using System.Runtime.InteropServices;

using Autofac;
using LazyCache;
using LazyCache.Providers;
using Microsoft.Extensions.Caching.Memory;
using Nancy.Hosting.Self;
using Serilog;

using Clients.Keycloak.DelegatingHandlers;
using TerminalService.Sdk;
using TerminalService.Sdk.Exceptions;
using TerminalService.Sdk.Interfaces;

namespace App;

using App.DelegatingHandlers;
using App.Handlers;
using App.Helpers;
using App.Interfaces;
using App.Models;
using App.Nancy.Bootstrappers;
using App.Services;
using App.Services.Config;
using App.Workers;
using App.Workers.ProcessMetrics;

/// <summary>
/// Starts the agent. Its settings come from the environment (see README).
/// </summary>
public static class Program
{
	/// <summary>
	/// The twelve workers; each starts itself when it is made.
	/// </summary>
	public static readonly Type[] WorkerTypes =
	{
		typeof(CheckNetworkWorker),
		typeof(PerformanceMetricCollectWorker),
		typeof(SystemMetricsCollectWorker),
		typeof(ProcessResourceCollectWorker),
		typeof(SendingDiagnosticDataWorker),
		typeof(SendingNetworkDataWorker),
		typeof(SendingRequestDataWorker),
		typeof(SendingPerformanceMetricDataWorker),
		typeof(SendingSystemResourcesDataWorker),
		typeof(SendingProcessResourceDataWorker),
		typeof(DropSendingDataWorker),
		typeof(ProcessResourceDropDataWorker)
	};

	public static int Main()
	{
		var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();

		Guid.TryParse(Environment.GetEnvironmentVariable("MONITORING_AGENT_DEVICE_GUID"), out var deviceGuid);
		using var terminalService = new FolderTerminalService(Setting("MONITORING_AGENT_TERMINAL_SERVICE_FOLDER", "terminal-service"));
		try
		{
			terminalService.Connect(deviceGuid);
		}
		catch (TerminalConnectException ex)
		{
			logger.Fatal(ex.Message);
			return 1;
		}

		// Workers resolve their dependencies from it, so it is set before any of them starts.
		AppContext.Container = BuildContainer(
			logger,
			terminalService,
			deviceGuid,
			Environment.GetEnvironmentVariable("MONITORING_AGENT_MONITORING_SERVER"),
			Environment.GetEnvironmentVariable("MONITORING_AGENT_DATA_ROOT"));
		using var container = AppContext.Container;

		container.Resolve<IRemoteConfigurationService>();
		container.Resolve<MonitoringAgentTaskHandler>();
		foreach (var workerType in WorkerTypes)
			container.Resolve(workerType);

		var localApi = new Uri(Setting("MONITORING_AGENT_LOCAL_API", "http://localhost:8085/"));
		var host = new NancyHost(new CustomBootstrapper(), localApi);
		host.Start();

		logger.Information("Monitoring agent started: device {DeviceGuid}, AnyDesk ID {AnyDeskId}, local API {LocalApi}",
			deviceGuid, container.Resolve<IAnyDeskService>().TryGetAnyDeskId(), localApi);

		using (var stopped = new ManualResetEventSlim())
		using (PosixSignalRegistration.Create(PosixSignal.SIGINT, context => { context.Cancel = true; stopped.Set(); }))
		using (PosixSignalRegistration.Create(PosixSignal.SIGTERM, context => { context.Cancel = true; stopped.Set(); }))
			stopped.Wait();

		// The container, disposed next, stops the workers; the TerminalService stand-in goes last.
		host.Stop();
		logger.Information("Monitoring agent stopping");
		return 0;
	}

	/// <summary>
	/// Every class the jobs use: the start and the tests build the agent here.
	/// </summary>
	public static IContainer BuildContainer(ILogger logger, ITerminalService terminalService, Guid deviceGuid, string monitoringServer, string dataRoot)
	{
		var builder = new ContainerBuilder();

		builder.RegisterInstance(logger).As<ILogger>().ExternallyOwned();
		builder.RegisterInstance(terminalService).As<ITerminalService>().ExternallyOwned();
		builder.RegisterInstance(new TerminalInfo { DeviceGuid = deviceGuid });
		// A cache of its own: CachingService's default one is shared by the whole process.
		builder.RegisterInstance<IAppCache>(new CachingService(new MemoryCacheProvider(new MemoryCache(new MemoryCacheOptions()))));

		builder.Register(_ => new UpdaterPathService(logger, dataRoot)).As<IUpdaterPathService>().SingleInstance();
		builder.Register(_ => new TerminalMonitoringService(monitoringServer)).As<ITerminalMonitoringService>().SingleInstance();
		builder.RegisterType<MonitoringAgentConfigurationService>().As<IRemoteConfigurationService>().SingleInstance();
		builder.RegisterType<IikoEnvironmentService>().As<IIikoEnvironmentService>().SingleInstance();
		builder.RegisterType<FileExportService>().As<IFileExportService>().SingleInstance();
		builder.RegisterType<AnyDeskService>().As<IAnyDeskService>().SingleInstance();
		builder.RegisterType<MonitoringAgentTaskHandler>().SingleInstance();

		// Made anew for each resolve and disposed by whoever resolves them.
		builder.RegisterType<AppDbContext>().ExternallyOwned();
		builder.RegisterType<LoggerMessageHandler>().ExternallyOwned();
		builder.RegisterType<MonitoringMessageHandler>().ExternallyOwned();
		// MonitoringMessageHandler, with its HttpClientHandler, ends the upload chain, so each upload
		// is recorded as a Request item.
		builder.Register(context => new KeycloakAuthMessageHandler(context.Resolve<MonitoringMessageHandler>())).ExternallyOwned();

		builder.RegisterType<SystemMetricsCollector>().SingleInstance();
		builder.RegisterType<ProcessMetricsCollector>().SingleInstance();
		builder.RegisterType<PerformanceCounterCollector>().SingleInstance();

		foreach (var workerType in WorkerTypes)
			builder.RegisterType(workerType).SingleInstance();

		return builder.Build();
	}

	private static string Setting(string name, string defaultValue)
	{
		var value = Environment.GetEnvironmentVariable(name);
		return string.IsNullOrWhiteSpace(value) ? defaultValue : value;
	}
}
