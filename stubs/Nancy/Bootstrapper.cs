// Stand-in for the Nancy web framework: the bootstrapper and the per-request pipelines.
using Nancy.Bootstrapper;
using Nancy.TinyIoc;

namespace Nancy.Bootstrapper
{
    public interface IPipelines
    {
        BeforePipeline BeforeRequest { get; }
    }

    /// <summary>Items run in order before routing; the first non-null Response ends the request.</summary>
    public class BeforePipeline
    {
        private readonly List<Func<NancyContext, Response>> _items = new List<Func<NancyContext, Response>>();

        public IReadOnlyList<Func<NancyContext, Response>> Items => _items;

        public void AddItemToStartOfPipeline(Func<NancyContext, Response> item)
        {
            _items.Insert(0, item ?? throw new ArgumentNullException(nameof(item)));
        }

        /// <summary>Runs the items in order and returns the first non-null Response, or null.</summary>
        public Response Invoke(NancyContext context)
        {
            foreach (var item in _items)
            {
                var response = item(context);
                if (response != null)
                {
                    return response;
                }
            }

            return null;
        }
    }

    public class Pipelines : IPipelines
    {
        public BeforePipeline BeforeRequest { get; } = new BeforePipeline();
    }
}

namespace Nancy
{
    /// <summary>
    /// Owns the application container. ConfigureApplicationContainer runs once, on Initialise;
    /// RequestStartup runs for every request with a new Pipelines object.
    /// </summary>
    public class DefaultNancyBootstrapper
    {
        private readonly object _initLock = new object();
        private bool _initialised;

        public TinyIoCContainer ApplicationContainer { get; } = new TinyIoCContainer();

        public void Initialise()
        {
            lock (_initLock)
            {
                if (_initialised)
                {
                    return;
                }

                ConfigureApplicationContainer(ApplicationContainer);
                _initialised = true;
            }
        }

        /// <summary>Makes the pipelines of one request.</summary>
        public IPipelines StartRequest(NancyContext context)
        {
            var pipelines = new Pipelines();
            RequestStartup(ApplicationContainer, pipelines, context);
            return pipelines;
        }

        protected virtual void ConfigureApplicationContainer(TinyIoCContainer container)
        {
        }

        protected virtual void RequestStartup(TinyIoCContainer container, IPipelines pipelines, NancyContext context)
        {
        }
    }
}
