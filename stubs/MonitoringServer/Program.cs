// Stand-in for the monitoring server that receives the agent's uploads.
// Usage: dotnet run --project stubs/MonitoringServer -- <listen address> <folder>
//   e.g. dotnet run --project stubs/MonitoringServer -- http://localhost:5080/ ./monitoring-data
// POST /api/v1/terminals/{deviceId}/monitoring/{resource} with a JSON array body appends each
// element as one compact JSON line to {folder}/{deviceId}/{resource}.jsonl and answers 200.
// A body that is not a JSON array answers 400; any other method or path answers 404.
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

if (args.Length != 2)
{
    Console.Error.WriteLine("Usage: MonitoringServer <listen address> <folder>  (e.g. http://localhost:5080/ ./monitoring-data)");
    return 2;
}

var prefix = args[0].EndsWith('/') ? args[0] : args[0] + "/";
var folder = Path.GetFullPath(args[1]);

using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
try
{
    listener.Start();
}
catch (HttpListenerException ex)
{
    Console.Error.WriteLine($"Cannot listen on {prefix}: {ex.Message}");
    return 1;
}

using var cts = new CancellationTokenSource();
void Stop(PosixSignalContext signal)
{
    signal.Cancel = true;
    cts.Cancel();
    listener.Stop();
}
using var sigint = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);

Console.WriteLine($"Listening on {prefix}, writing to {folder}");

// Requests are served one at a time, so appended lines never interleave.
while (!cts.IsCancellationRequested)
{
    HttpListenerContext context;
    try
    {
        context = await listener.GetContextAsync();
    }
    catch (Exception) when (cts.IsCancellationRequested)
    {
        break;
    }

    try
    {
        context.Response.StatusCode = Handle(context.Request);
        context.Response.Close();
    }
    catch (Exception ex)
    {
        // Includes requests the listener already answered itself (e.g. 411) and vanished clients.
        Console.Error.WriteLine($"Error: {ex.Message}");
        try { context.Response.StatusCode = 500; context.Response.Close(); } catch (Exception) { }
    }
}

Console.WriteLine("Stopped.");
return 0;

int Handle(HttpListenerRequest request)
{
    // Expected: /api/v1/terminals/{deviceId}/monitoring/{resource}
    var parts = (request.RawUrl ?? "").Split('?', 2)[0].Split('/');
    if (request.HttpMethod != "POST" || parts.Length != 7 || parts[0] != "" || parts[1] != "api"
        || parts[2] != "v1" || parts[3] != "terminals" || parts[5] != "monitoring")
        return 404;

    var deviceId = Uri.UnescapeDataString(parts[4]);
    var resource = Uri.UnescapeDataString(parts[6]);
    if (!IsPlainSegment(deviceId) || !IsPlainSegment(resource))
        return 404;

    var lines = new StringBuilder();
    int count = 0;
    try
    {
        using var doc = JsonDocument.Parse(request.InputStream);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            return 400;
        foreach (var element in doc.RootElement.EnumerateArray())
        {
            lines.Append(JsonSerializer.Serialize(element)).Append('\n');
            count++;
        }
    }
    catch (JsonException)
    {
        return 400;
    }

    var dir = Path.Combine(folder, deviceId);
    Directory.CreateDirectory(dir);
    File.AppendAllText(Path.Combine(dir, resource + ".jsonl"), lines.ToString());
    Console.WriteLine($"device {deviceId}, resource {resource}, {count} item(s)");
    return 200;
}

static bool IsPlainSegment(string s) =>
    s.Length > 0 && s != "." && s != ".." && s.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
    && !s.Contains('/') && !s.Contains('\\');
