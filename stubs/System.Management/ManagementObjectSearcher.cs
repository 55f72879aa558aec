// Stand-in for System.Management (Windows only): answers the one WMI query the project makes from this machine's /proc.
using System.Collections;
using System.Globalization;
using System.Text.RegularExpressions;

namespace System.Management;

/// <summary>
/// Runs a WMI query. Only "SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem" is supported;
/// it is matched case-insensitively, with any run of whitespace treated as one space.
/// </summary>
public sealed class ManagementObjectSearcher : IDisposable
{
    private const string TotalMemoryQuery = "SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem";

    private readonly string _query;

    public ManagementObjectSearcher(string queryString)
    {
        _query = queryString ?? string.Empty;
    }

    public ManagementObjectCollection Get()
    {
        var normalized = Regex.Replace(_query.Trim(), @"\s+", " ");
        if (!string.Equals(normalized, TotalMemoryQuery, StringComparison.OrdinalIgnoreCase))
        {
            throw new NotSupportedException(
                $"WMI query '{_query}' is not supported; only '{TotalMemoryQuery}' is.");
        }

        var properties = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase)
        {
            ["TotalVisibleMemorySize"] = ReadMemTotalKb(),
        };
        return new ManagementObjectCollection(new[] { new ManagementBaseObject(properties) });
    }

    public void Dispose()
    {
    }

    // MemTotal in /proc/meminfo is given in kB, the same unit WMI uses for TotalVisibleMemorySize.
    private static ulong ReadMemTotalKb()
    {
        foreach (var line in File.ReadLines("/proc/meminfo"))
        {
            if (line.StartsWith("MemTotal:", StringComparison.Ordinal))
            {
                var fields = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                return ulong.Parse(fields[1], CultureInfo.InvariantCulture);
            }
        }

        throw new InvalidOperationException("/proc/meminfo has no MemTotal line.");
    }
}

/// <summary>The objects a query returned.</summary>
public sealed class ManagementObjectCollection : IEnumerable<ManagementBaseObject>, IDisposable
{
    private readonly IReadOnlyList<ManagementBaseObject> _items;

    internal ManagementObjectCollection(IReadOnlyList<ManagementBaseObject> items)
    {
        _items = items;
    }

    public int Count => _items.Count;

    public IEnumerator<ManagementBaseObject> GetEnumerator() => _items.GetEnumerator();

    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

    public void Dispose()
    {
    }
}

/// <summary>One WMI object: a set of named property values.</summary>
public class ManagementBaseObject : IDisposable
{
    private readonly IReadOnlyDictionary<string, object> _properties;

    internal ManagementBaseObject(IReadOnlyDictionary<string, object> properties)
    {
        _properties = properties;
    }

    public object this[string propertyName]
    {
        get
        {
            if (propertyName != null && _properties.TryGetValue(propertyName, out var value))
            {
                return value;
            }

            throw new ArgumentException($"Property '{propertyName}' not found on this object.", nameof(propertyName));
        }
    }

    public void Dispose()
    {
    }
}
