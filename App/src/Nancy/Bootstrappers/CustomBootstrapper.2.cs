/*
 * Extends Nancy's default bootstrapper. Application setup registers a custom module catalog and
 * the app's services in the TinyIoC container, and each request's setup adds a hook that logs the
 * request's method and path.
 */
using App.Extensions.Builder;
using App.Nancy.ModuleCatalogs;
using Nancy;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;
using Serilog;

namespace App.Nancy.Bootstrappers
{
    public class CustomBootstrapper : DefaultNancyBootstrapper
    {
        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            base.RequestStartup(container, pipelines, context);

            // Added at the start of the before-request pipeline, so the log line comes ahead of
            // any other before-hooks.
            pipelines.BeforeRequest.AddItemToStartOfPipeline(cont =>
            {
                var logger = container.Resolve<ILogger>();
                logger.Information("[Web-Nancy] {Method} {Path}", cont.Request.Method, cont.Request.Path);

                // Returning the context's response, still null at this point, lets Nancy continue
                // to the route; a non-null response would end the request here.
                return cont.Response;
            });
        }

        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            base.ConfigureApplicationContainer(container);

            var moduleCatalog = new CustomModuleCatalog(container);
            container.Register<INancyModuleCatalog>(moduleCatalog);

            ServicesContext.AddServices(container);
        }
    }
}
