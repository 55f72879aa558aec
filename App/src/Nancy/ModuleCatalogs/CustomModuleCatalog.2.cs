/*
 * Supplies Nancy's modules by resolving them from the TinyIoC container passed in, so every
 * module's constructor dependencies must be registered there. Discovery covers only the assembly
 * that holds AppContext.
 */
using Nancy;
using Nancy.TinyIoc;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace App.Nancy.ModuleCatalogs
{
    public class CustomModuleCatalog : INancyModuleCatalog
    {
        private readonly TinyIoCContainer _container;
        private readonly Assembly[] _assemblies;

        public CustomModuleCatalog(TinyIoCContainer container)
        {
            _container = container;

            _assemblies = new Assembly[]
            {
                Assembly.GetAssembly(typeof(AppContext))
            };
        }

        public IEnumerable<INancyModule> GetAllModules(NancyContext context)
        {
            // The types are scanned again on each call, and the query is lazy, so each module is
            // resolved only when the caller enumerates it.
            return _assemblies
                    .SelectMany(a => a.GetTypes())
                    .Where(t =>
                        typeof(NancyModule).IsAssignableFrom(t) &&
                        !t.IsAbstract)
                    .Select(t => (NancyModule)_container.Resolve(t));
        }

        public INancyModule GetModule(Type moduleType, NancyContext context)
        {
            return (NancyModule)_container.Resolve(moduleType);
        }
    }
}
