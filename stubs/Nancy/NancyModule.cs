// Stand-in for the Nancy web framework: modules, their routes and the module catalog.
namespace Nancy
{
    public interface INancyModule
    {
        /// <summary>Set by the host before one of the module's routes is invoked.</summary>
        NancyContext Context { get; set; }

        IReadOnlyList<Route> Routes { get; }
    }

    public interface INancyModuleCatalog
    {
        IEnumerable<INancyModule> GetAllModules(NancyContext context);

        INancyModule GetModule(Type moduleType, NancyContext context);
    }

    /// <summary>An HTTP method and path bound to an action.</summary>
    public sealed class Route
    {
        public Route(string method, string path, Func<dynamic, object> action)
        {
            Method = (method ?? throw new ArgumentNullException(nameof(method))).ToUpperInvariant();
            Path = NormalizePath(path);
            Action = action ?? throw new ArgumentNullException(nameof(action));
        }

        public string Method { get; }

        public string Path { get; }

        public Func<dynamic, object> Action { get; }

        /// <summary>Exact, case-insensitive match; a trailing '/' is ignored.</summary>
        public bool Matches(string method, string path)
        {
            return string.Equals(Method, method, StringComparison.OrdinalIgnoreCase)
                && string.Equals(Path, NormalizePath(path), StringComparison.OrdinalIgnoreCase);
        }

        internal static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return "/";
            }

            if (!path.StartsWith('/'))
            {
                path = "/" + path;
            }

            return path.Length > 1 ? path.TrimEnd('/') : path;
        }
    }

    /// <summary>Base class of modules: the constructor declares routes with Get and Post.</summary>
    public abstract class NancyModule : INancyModule
    {
        private readonly List<Route> _routes = new List<Route>();

        public NancyContext Context { get; set; }

        public IReadOnlyList<Route> Routes => _routes;

        protected void Get(string path, Func<dynamic, object> action)
        {
            AddRoute("GET", path, action);
        }

        protected void Post(string path, Func<dynamic, object> action)
        {
            AddRoute("POST", path, action);
        }

        protected void AddRoute(string method, string path, Func<dynamic, object> action)
        {
            _routes.Add(new Route(method, path, action));
        }
    }
}
