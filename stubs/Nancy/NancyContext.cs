// Stand-in for the Nancy web framework: the per-request context, the request and the response.
namespace Nancy
{
    /// <summary>State of one HTTP request while it goes through the pipeline and a route.</summary>
    public class NancyContext
    {
        public NancyContext(Request request)
        {
            Request = request ?? throw new ArgumentNullException(nameof(request));
        }

        public Request Request { get; }

        /// <summary>The answer; null until a before-request item or a route produces one.</summary>
        public Response Response { get; set; }
    }

    public class Request
    {
        public Request(string method, string path, Stream body)
        {
            Method = method ?? throw new ArgumentNullException(nameof(method));
            Path = path ?? throw new ArgumentNullException(nameof(path));
            Body = body ?? Stream.Null;
        }

        /// <summary>HTTP method in upper case, e.g. "GET".</summary>
        public string Method { get; }

        /// <summary>Path relative to the host's base URI, always starting with '/'.</summary>
        public string Path { get; }

        public Stream Body { get; }
    }

    public class Response
    {
        public const string TextContentType = "text/plain; charset=utf-8";

        public int StatusCode { get; set; } = 200;

        public string ContentType { get; set; } = TextContentType;

        public string Contents { get; set; } = "";

        public static Response AsText(string text, int statusCode = 200)
        {
            return new Response { StatusCode = statusCode, Contents = text ?? "" };
        }
    }
}
