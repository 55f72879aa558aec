// Stand-in for System.Diagnostics.PerformanceCounter (Windows only): reads this machine's /proc and /sys.
using System.Globalization;

namespace System.Diagnostics;

/// <summary>
/// Reads one of a fixed set of Windows-style counters from /proc and /sys.
/// Rate and percentage counters return 0 on the first NextValue and afterwards the value
/// over the interval since the previous call; instantaneous counters return the current value.
/// A counter that is unknown or cannot be read throws InvalidOperationException from the constructor.
/// </summary>
public sealed class PerformanceCounter : IDisposable
{
    private enum Kind
    {
        Instant,        // current value
        PerSecond,      // value delta / elapsed seconds
        PerMillisecond, // value delta / elapsed milliseconds (times Scale)
        OfBase,         // value delta / base delta (times Scale)
    }

    private readonly record struct Sample(double Value, double Base);

    private sealed record Definition(bool TotalInstance, Kind Kind, double Scale, Func<Sample> Read);

    private const string Total = "_Total";

    private static readonly Dictionary<string, Definition> Counters = new(StringComparer.OrdinalIgnoreCase)
    {
        [Key("Processor", "% Processor Time")] = Percent(() => { var c = Cpu(); return new Sample(c.Busy, c.Total); }),
        [Key("Processor", "% User Time")] = Percent(() => { var c = Cpu(); return new Sample(c.User, c.Total); }),
        [Key("Processor", "% Privileged Time")] = Percent(() => { var c = Cpu(); return new Sample(c.System, c.Total); }),
        [Key("Processor", "Interrupts/sec")] = Rate(true, () => StatValue("intr")),

        [Key("Memory", "Available MBytes")] = Instant(false, () => MemInfoKb("MemAvailable") / 1024),
        [Key("Memory", "Committed Bytes")] = Instant(false, () => MemInfoKb("Committed_AS") * 1024),
        [Key("Memory", "Page Faults/sec")] = Rate(false, () => VmStat("pgfault")),
        [Key("Memory", "Pages/sec")] = Rate(false, () => VmStat("pgmajfault")),

        [Key("PhysicalDisk", "Disk Reads/sec")] = Rate(true, () => DiskSum(3)),
        [Key("PhysicalDisk", "Disk Writes/sec")] = Rate(true, () => DiskSum(7)),
        [Key("PhysicalDisk", "Disk Bytes/sec")] = Rate(true, () => (DiskSum(5) + DiskSum(9)) * 512),
        [Key("PhysicalDisk", "% Disk Time")] = new(true, Kind.PerMillisecond, 100, () => new Sample(DiskSum(12), 0)),
        [Key("PhysicalDisk", "Avg. Disk Queue Length")] = new(true, Kind.PerMillisecond, 1, () => new Sample(DiskSum(13), 0)),

        [Key("Network Interface", "Bytes Received/sec")] = Rate(true, () => NetSum(0)),
        [Key("Network Interface", "Bytes Sent/sec")] = Rate(true, () => NetSum(8)),
        [Key("Network Interface", "Bytes Total/sec")] = Rate(true, () => NetSum(0) + NetSum(8)),

        [Key("System", "Context Switches/sec")] = Rate(false, () => StatValue("ctxt")),
        [Key("System", "Processes")] = Instant(false, ProcessCount),
        [Key("System", "Threads")] = Instant(false, ThreadCount),
    };

    private readonly Definition _definition;
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private Sample? _previous;
    private double _previousMs;
    private bool _disposed;

    public PerformanceCounter(string categoryName, string counterName)
        : this(categoryName, counterName, string.Empty)
    {
    }

    public PerformanceCounter(string categoryName, string counterName, string instanceName)
    {
        if (!Counters.TryGetValue(Key(categoryName, counterName), out var definition))
        {
            throw new InvalidOperationException(
                $"Counter '{counterName}' in category '{categoryName}' does not exist on this machine.");
        }

        var instanceOk = definition.TotalInstance
            ? string.Equals(instanceName, Total, StringComparison.OrdinalIgnoreCase)
            : string.IsNullOrEmpty(instanceName);
        if (!instanceOk)
        {
            throw new InvalidOperationException(
                $"Instance '{instanceName}' does not exist for counter '{categoryName}\\{counterName}'.");
        }

        _definition = definition;
        ReadSample(); // fails here if the source cannot be read
    }

    public float NextValue()
    {
        ObjectDisposedException.ThrowIf(_disposed, this);

        var current = ReadSample();
        var nowMs = _clock.Elapsed.TotalMilliseconds;
        var previous = _previous;
        var elapsedMs = nowMs - _previousMs;
        _previous = current;
        _previousMs = nowMs;

        if (_definition.Kind == Kind.Instant)
        {
            return (float)current.Value;
        }

        if (previous is not { } last || elapsedMs <= 0)
        {
            return 0f;
        }

        var delta = Math.Max(0, current.Value - last.Value);
        var result = _definition.Kind switch
        {
            Kind.PerSecond => delta / (elapsedMs / 1000),
            Kind.PerMillisecond => delta / elapsedMs,
            _ => current.Base > last.Base ? delta / (current.Base - last.Base) : 0,
        };
        return (float)(result * _definition.Scale);
    }

    public void Dispose()
    {
        _disposed = true;
    }

    private Sample ReadSample()
    {
        try
        {
            return _definition.Read();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException
                                      or IndexOutOfRangeException or OverflowException)
        {
            throw new InvalidOperationException($"Cannot read counter source: {e.Message}", e);
        }
    }

    private static string Key(string category, string counter) => $"{category}\\{counter}";

    private static Definition Instant(bool total, Func<double> read) =>
        new(total, Kind.Instant, 1, () => new Sample(read(), 0));

    private static Definition Rate(bool total, Func<double> read) =>
        new(total, Kind.PerSecond, 1, () => new Sample(read(), 0));

    private static Definition Percent(Func<Sample> read) => new(true, Kind.OfBase, 100, read);

    // --- readers -------------------------------------------------------------------------

    private static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);

    // /proc/stat "cpu" line: user nice system idle iowait irq softirq steal (guest time is
    // already counted in user and nice). Interrupt time counts as privileged, as on Windows.
    private static (double Busy, double User, double System, double Total) Cpu()
    {
        var f = StatLine("cpu").Skip(1).Take(8).Select(Number).ToArray();
        var total = f.Sum();
        return (total - f[3] - f[4], f[0] + f[1], f[2] + f[5] + f[6], total);
    }

    private static double StatValue(string key) => Number(StatLine(key)[1]);

    private static string[] StatLine(string key) => FindFields("/proc/stat", key);

    private static double MemInfoKb(string key) => Number(FindFields("/proc/meminfo", key + ":")[1]);

    private static double VmStat(string key) => Number(FindFields("/proc/vmstat", key)[1]);

    private static string[] FindFields(string path, string key)
    {
        foreach (var line in File.ReadLines(path))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length > 1 && fields[0] == key)
            {
                return fields;
            }
        }

        throw new IOException($"{path} has no '{key}' entry.");
    }

    // Sums one /proc/diskstats column over whole disks: those in /sys/block backed by a device,
    // which leaves out partitions, loop and ram devices.
    // Columns: 3 reads, 5 sectors read, 7 writes, 9 sectors written, 12 io ms, 13 weighted io ms.
    private static double DiskSum(int column)
    {
        double sum = 0;
        foreach (var line in File.ReadLines("/proc/diskstats"))
        {
            var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (fields.Length > 13 && Path.Exists(Path.Combine("/sys/block", fields[2], "device")))
            {
                sum += Number(fields[column]);
            }
        }

        return sum;
    }

    // Sums one /proc/net/dev column (0 bytes received, 8 bytes sent) over all interfaces but lo.
    private static double NetSum(int column)
    {
        double sum = 0;
        foreach (var line in File.ReadLines("/proc/net/dev").Skip(2))
        {
            var parts = line.Split(':', 2);
            if (parts.Length == 2 && parts[0].Trim() != "lo")
            {
                sum += Number(parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries)[column]);
            }
        }

        return sum;
    }

    private static double ProcessCount() =>
        Directory.EnumerateDirectories("/proc").Count(d => Path.GetFileName(d).All(char.IsAsciiDigit));

    // /proc/loadavg: "0.00 0.01 0.05 running/total lastpid"; the total counts every thread.
    private static double ThreadCount()
    {
        var fields = File.ReadAllText("/proc/loadavg").Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return Number(fields[3].Split('/')[1]);
    }
}
