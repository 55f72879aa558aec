// Stand-in for the Nancy web framework: a small dependency container.
using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Nancy.TinyIoc
{
    public class TinyIoCResolutionException : Exception
    {
        public TinyIoCResolutionException(Type type, string reason, Exception inner = null)
            : base($"Unable to resolve type {type.FullName}: {reason}", inner)
        {
            ResolvedType = type;
        }

        public Type ResolvedType { get; }
    }

    /// <summary>
    /// Registered types resolve to their instance or factory (the factory runs on every resolve);
    /// other concrete classes are built through the public constructor with the most parameters.
    /// </summary>
    public class TinyIoCContainer
    {
        private readonly ConcurrentDictionary<Type, Func<TinyIoCContainer, object>> _registrations =
            new ConcurrentDictionary<Type, Func<TinyIoCContainer, object>>();

        public TinyIoCContainer()
        {
            Register(this);
        }

        public void Register<T>(T instance)
            where T : class
        {
            if (instance == null)
            {
                throw new ArgumentNullException(nameof(instance));
            }

            _registrations[typeof(T)] = _ => instance;
        }

        public void Register<T>(Func<TinyIoCContainer, T> factory)
            where T : class
        {
            if (factory == null)
            {
                throw new ArgumentNullException(nameof(factory));
            }

            _registrations[typeof(T)] = c => factory(c);
        }

        public T Resolve<T>()
            where T : class
        {
            return (T)Resolve(typeof(T));
        }

        public object Resolve(Type type)
        {
            if (type == null)
            {
                throw new ArgumentNullException(nameof(type));
            }

            return Resolve(type, new HashSet<Type>());
        }

        private object Resolve(Type type, HashSet<Type> building)
        {
            if (_registrations.TryGetValue(type, out var registration))
            {
                return registration(this)
                    ?? throw new TinyIoCResolutionException(type, "its factory returned null.");
            }

            if (!type.IsClass || type.IsAbstract || type.ContainsGenericParameters || type == typeof(string))
            {
                throw new TinyIoCResolutionException(type, "it is not registered and is not a concrete class.");
            }

            // This always takes the constructor with the most parameters and fails if any
            // parameter cannot be resolved; TinyIoC instead falls back to the greediest
            // constructor it can satisfy.
            var constructor = type.GetConstructors()
                .OrderByDescending(c => c.GetParameters().Length)
                .FirstOrDefault()
                ?? throw new TinyIoCResolutionException(type, "it is not registered and has no public constructor.");

            if (!building.Add(type))
            {
                throw new TinyIoCResolutionException(type, "its constructor depends on itself.");
            }

            var arguments = constructor.GetParameters().Select(p => ResolveParameter(type, p, building)).ToArray();
            building.Remove(type);

            try
            {
                return constructor.Invoke(arguments);
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
                throw;
            }
        }

        private object ResolveParameter(Type owner, ParameterInfo parameter, HashSet<Type> building)
        {
            if (!_registrations.ContainsKey(parameter.ParameterType) && parameter.HasDefaultValue)
            {
                return parameter.DefaultValue;
            }

            try
            {
                return Resolve(parameter.ParameterType, building);
            }
            catch (TinyIoCResolutionException ex)
            {
                throw new TinyIoCResolutionException(
                    owner, $"constructor parameter '{parameter.Name}' failed. {ex.Message}", ex);
            }
        }
    }
}
