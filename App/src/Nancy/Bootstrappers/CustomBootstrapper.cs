/*
 * Sets up Nancy with the application's own module discovery and services, and logs each incoming
 * request. ConfigureApplicationContainer runs once at startup: it registers CustomModuleCatalog
 * and then adds the app services to the TinyIoC container. RequestStartup runs for every request
 * and adds a hook that writes the method and path to the logger before routing.
 */
using App.Nancy.ModuleCatalogs;
using App.Extensions.Builder;

using Nancy;
using Nancy.Bootstrapper;
using Nancy.TinyIoc;

using Serilog;

namespace App.Nancy.Bootstrappers
{
    public class CustomBootstrapper : DefaultNancyBootstrapper
    {
        public CustomBootstrapper()
        {
        }

        protected override void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
            base.RequestStartup(container, pipelines, context);

            // Added at the start of the pipeline, so this hook runs before any other
            // before-request hook. Nancy goes on to the route when such a hook returns null. The
            // logger is resolved from the container on every request.
            pipelines.BeforeRequest.AddItemToStartOfPipeline(cont =>
            {
                container.Resolve<ILogger>().Information("[Web-Nancy] {Method} {Path}",
                    cont.Request.Method, cont.Request.Path);
                return cont.Response;
            });
        }
        protected override void ConfigureApplicationContainer(TinyIoCContainer container)
        {
            base.ConfigureApplicationContainer(container);

            // The catalog gets the application container, so the modules it returns are built from
            // the same registrations that ServicesContext adds.
            var customModuleCatalog = new CustomModuleCatalog(container);
            container.Register<INancyModuleCatalog>(customModuleCatalog);

            ServicesContext.AddServices(container);
        }

    }
}
