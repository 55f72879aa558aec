using System.Linq;
using System.Reflection;

using Nancy;
using Nancy.TinyIoc;

namespace App.Nancy.ModuleCatalogs
{
    /// <summary>
    /// Supplies Nancy modules by scanning the assembly that defines AppContext for concrete
    /// NancyModule subclasses. It resolves each module from the TinyIoC container, so module
    /// constructors receive their dependencies from that container.
    /// </summary>
    public class CustomModuleCatalog : INancyModuleCatalog
    {
        private readonly TinyIoCContainer _container;
        private readonly Assembly[] _assemblies;

        public CustomModuleCatalog(TinyIoCContainer container)
        {
            _container = container;
            _assemblies = new[] { Assembly.GetAssembly(typeof(AppContext)) };
        }
        public System.Collections.Generic.IEnumerable<INancyModule> GetAllModules(NancyContext context)
        {
            // The assembly is scanned again on every call. The sequence is lazy, so each module is
            // resolved only when Nancy enumerates it.
            return _assemblies
                .SelectMany(a => a.GetTypes())
                .Where(t => typeof(NancyModule).IsAssignableFrom(t) && !t.IsAbstract)
                .Select(t => (NancyModule)_container.Resolve(t));
        }

        public INancyModule GetModule(System.Type moduleType, NancyContext context)
        {
            return (NancyModule)_container.Resolve(moduleType);
        }
    }
}
