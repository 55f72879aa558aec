// Stand-in for the Nancy web framework: a self-host on System.Net.HttpListener.
using System.Dynamic;
using System.Net;
using System.Text;

namespace Nancy.Hosting.Self
{
    /// <summary>Serves the bootstrapper's modules on the base URIs; requests run concurrently.</summary>
    public class NancyHost : IDisposable
    {
        private readonly DefaultNancyBootstrapper _bootstrapper;
        private readonly Uri[] _baseUris;
        private readonly object _stateLock = new object();
        private HttpListener _listener;
        private Task _acceptLoop;

        public NancyHost(DefaultNancyBootstrapper bootstrapper, params Uri[] baseUris)
        {
            _bootstrapper = bootstrapper ?? throw new ArgumentNullException(nameof(bootstrapper));
            if (baseUris == null || baseUris.Length == 0)
            {
                throw new ArgumentException("At least one base URI is needed.", nameof(baseUris));
            }

            _baseUris = baseUris;
        }

        public void Start()
        {
            lock (_stateLock)
            {
                if (_listener != null)
                {
                    return;
                }

                _bootstrapper.Initialise();

                var listener = new HttpListener();
                foreach (var uri in _baseUris)
                {
                    var prefix = uri.GetLeftPart(UriPartial.Path);
                    listener.Prefixes.Add(prefix.EndsWith('/') ? prefix : prefix + "/");
                }

                listener.Start();
                _listener = listener;
                _acceptLoop = Task.Run(() => AcceptLoop(listener));
            }
        }

        public void Stop()
        {
            lock (_stateLock)
            {
                if (_listener == null)
                {
                    return;
                }

                _listener.Close();
                _listener = null;
                _acceptLoop.Wait(TimeSpan.FromSeconds(5));
                _acceptLoop = null;
            }
        }

        public void Dispose()
        {
            Stop();
        }

        private async Task AcceptLoop(HttpListener listener)
        {
            while (listener.IsListening)
            {
                HttpListenerContext listenerContext;
                try
                {
                    listenerContext = await listener.GetContextAsync().ConfigureAwait(false);
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException
                    || ex is InvalidOperationException)
                {
                    return;
                }

                _ = Task.Run(() => Serve(listenerContext));
            }
        }

        private void Serve(HttpListenerContext listenerContext)
        {
            Response response;
            try
            {
                response = Process(listenerContext.Request);
            }
            catch (Exception ex)
            {
                // Any exception becomes a plain-text 500 carrying its message; Nancy itself would
                // run its OnError pipeline and serve its own error page.
                response = Response.AsText(ex.Message, 500);
            }

            var output = listenerContext.Response;
            try
            {
                var bytes = Encoding.UTF8.GetBytes(response.Contents ?? "");
                output.StatusCode = response.StatusCode;
                output.ContentType = response.ContentType;
                output.ContentLength64 = bytes.Length;
                output.OutputStream.Write(bytes, 0, bytes.Length);
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is IOException
                || ex is ObjectDisposedException)
            {
                // The client went away; nothing is left to answer.
            }
            finally
            {
                output.Close();
            }
        }

        private Response Process(HttpListenerRequest httpRequest)
        {
            var body = new MemoryStream();
            httpRequest.InputStream.CopyTo(body);
            body.Position = 0;

            var request = new Request(httpRequest.HttpMethod.ToUpperInvariant(), RelativePath(httpRequest.Url), body);
            var context = new NancyContext(request);

            var pipelines = _bootstrapper.StartRequest(context);
            var early = pipelines.BeforeRequest.Invoke(context);
            if (early != null)
            {
                context.Response = early;
                return early;
            }

            var catalog = _bootstrapper.ApplicationContainer.Resolve<INancyModuleCatalog>();
            foreach (var module in catalog.GetAllModules(context))
            {
                // Takes the first matching route in the first module that has one; Nancy itself
                // scores candidate routes across all modules and picks the best match.
                var route = module.Routes.FirstOrDefault(r => r.Matches(request.Method, request.Path));
                if (route == null)
                {
                    continue;
                }

                module.Context = context;
                // The action always gets an empty ExpandoObject, so no route parameters are
                // captured, whereas Nancy passes the values matched from the path.
                var result = route.Action(new ExpandoObject());
                context.Response = result as Response ?? Response.AsText(result?.ToString() ?? "");
                // No AfterRequest pipeline runs before the response is returned, unlike Nancy.
                return context.Response;
            }

            context.Response = Response.AsText("Not Found", 404);
            return context.Response;
        }

        /// <summary>The request path with the longest matching base URI path taken off.</summary>
        private string RelativePath(Uri url)
        {
            var path = Uri.UnescapeDataString(url.AbsolutePath);
            var basePath = _baseUris
                .Select(u => u.AbsolutePath.TrimEnd('/'))
                .Where(p => path.StartsWith(p + "/", StringComparison.OrdinalIgnoreCase)
                    || path.Equals(p, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(p => p.Length)
                .FirstOrDefault() ?? "";

            var relative = path.Substring(basePath.Length);
            return relative.StartsWith('/') ? relative : "/" + relative;
        }
    }
}
