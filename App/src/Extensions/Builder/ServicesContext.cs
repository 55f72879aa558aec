using Autofac;
using Nancy.TinyIoc;

namespace App.Extensions.Builder;

using App.Models;

/// <summary>
/// Hands the agent's services from AppContext.Container to Nancy's container.
/// </summary>
public static class ServicesContext
{
	public static void AddServices(TinyIoCContainer container)
	{
		container.Register(AppContext.Container.Resolve<Serilog.ILogger>());
		container.Register(AppContext.Container.Resolve<TerminalInfo>());

		// A DbContext is not shared between threads, so each request's module gets its own.
		container.Register(_ => AppContext.Container.Resolve<AppDbContext>());
	}
}
