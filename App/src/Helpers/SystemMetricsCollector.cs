/*
 * Builds a system-wide snapshot from three Windows performance counters (total CPU, total disk
 * time and available memory) plus byte totals summed across network interfaces. Each counter is
 * created lazily; after a creation or read failure it is left unset for a five-minute retry
 * window, with warnings throttled per metric. The CPU and disk counters discard their first
 * reading after each creation. As a result, GetSystemWideMetrics returns null on the first call
 * and whenever any of the three values is missing. Network traffic is reported as the change since
 * the previous call, and all work runs under one lock shared with Dispose.
 */
using System;
using System.Diagnostics;
using System.Net.NetworkInformation;
using App.Models.SystemMetrics;
using Serilog;

namespace App.Helpers
{
    public sealed class SystemMetricsCollector : IDisposable
    {
        private readonly ILogger _logger;
        private PerformanceCounter _cpuCounter;
        private PerformanceCounter _diskCounter;
        private PerformanceCounter _availableMemoryCounter;
        /// <summary>
        /// Until these times the matching counter is not recreated; the default value means no
        /// window is active.
        /// </summary>
        private DateTime _cpuRetryAfterUtc;
        private DateTime _diskRetryAfterUtc;
        private DateTime _memoryRetryAfterUtc;
        /// <summary>
        /// False until one reading has been taken from the current counter instance and thrown
        /// away.
        /// </summary>
        private bool _cpuPrimed;
        private bool _diskPrimed;
        /// <summary>
        /// Only compared to default, to tell whether a previous network total exists.
        /// </summary>
        private DateTime _lastNetworkSampleUtc;
        private double _lastNetworkSentMb;
        private double _lastNetworkReceivedMb;
        private bool _disposed;
        private readonly object _sync = new object();

        private static readonly TimeSpan CounterRetryInterval = TimeSpan.FromMinutes(5);
        private static readonly TimeSpan ErrorLogInterval = TimeSpan.FromMinutes(30);

        public SystemMetricsCollector(ILogger logger)
        {
            _logger = logger;
        }

        public SystemResourceUsageItem GetSystemWideMetrics()
        {
            lock (_sync)
            {
                if (_disposed)
                    return null;

                // Network is sampled first and unconditionally, so its baseline advances on every
                // call, including calls that then return null because a counter value is missing.
                var network = GetTotalNetworkUsage();
                var cpu = GetTotalCpuUsage();
                var memory = GetTotalMemoryUsage();
                var disk = GetTotalDiskUsage();

                // All three counter values are required; network data never blocks the result.
                if (!cpu.HasValue || !memory.HasValue || !disk.HasValue)
                    return null;

                // The CPU and disk counter values are divided by 100, so 37.5 becomes 0.375.
                // Memory is already a fraction.
                return new SystemResourceUsageItem
                {
                    Timestamp = DateTime.UtcNow,
                    CpuUsagePercent = cpu.Value / 100f,
                    MemoryUsagePercent = memory.Value,
                    DiskTimePercent = disk.Value / 100f,
                    NetworkSentMB = network.SentMB,
                    NetworkReceivedMB = network.ReceivedMB
                };
            }
        }

        private float? GetTotalCpuUsage()
        {
            var counter = GetOrCreateCounter(ref _cpuCounter, ref _cpuRetryAfterUtc, "Processor", "% Processor Time", "_Total", "cpu");
            if (counter == null)
                return null;

            try
            {
                // The first NextValue on a new counter is discarded and null is returned; later
                // calls return the value measured since the previous call.
                var value = counter.NextValue();
                if (!_cpuPrimed)
                {
                    _cpuPrimed = true;
                    return null;
                }

                return value;
            }
            catch (Exception ex)
            {
                // Priming is cleared so the counter created after the retry window also has its
                // first reading discarded.
                ResetCounter(ref _cpuCounter, ref _cpuRetryAfterUtc, ex, "cpu", "Processor", "% Processor Time", "_Total");
                _cpuPrimed = false;
                return null;
            }
        }

        private float? GetTotalMemoryUsage()
        {
            // A null instance selects the two-argument counter constructor, since Memory/Available
            // MBytes is read without an instance.
            var counter = GetOrCreateCounter(ref _availableMemoryCounter, ref _memoryRetryAfterUtc, "Memory", "Available MBytes", null, "memory");
            if (counter == null)
                return null;

            // The error is null while SystemMemoryInfo is inside its retry window, so only the
            // attempt that actually queried is logged.
            if (!SystemMemoryInfo.TryGetTotalPhysicalMemoryMb(out var totalMemoryMb, out var totalMemoryError))
            {
                if (totalMemoryError != null)
                {
                    ThrottledLog.Warning(_logger, "system-metrics:total-memory", ErrorLogInterval, totalMemoryError,
                        "Не удалось определить объём физической памяти");
                }

                return null;
            }

            try
            {
                var availableMemoryMb = counter.NextValue();
                // Used fraction: total 16384 MB with 4096 MB available gives (16384 - 4096) /
                // 16384 = 0.75. This counter is not primed, so its first reading is used.
                return (totalMemoryMb - availableMemoryMb) / totalMemoryMb;
            }
            catch (Exception ex)
            {
                ResetCounter(ref _availableMemoryCounter, ref _memoryRetryAfterUtc, ex, "memory", "Memory", "Available MBytes", null);
                return null;
            }
        }

        private float? GetTotalDiskUsage()
        {
            var counter = GetOrCreateCounter(ref _diskCounter, ref _diskRetryAfterUtc, "PhysicalDisk", "% Disk Time", "_Total", "disk");
            if (counter == null)
                return null;

            try
            {
                var value = counter.NextValue();
                if (!_diskPrimed)
                {
                    _diskPrimed = true;
                    return null;
                }

                return value;
            }
            catch (Exception ex)
            {
                ResetCounter(ref _diskCounter, ref _diskRetryAfterUtc, ex, "disk", "PhysicalDisk", "% Disk Time", "_Total");
                _diskPrimed = false;
                return null;
            }
        }

        /// <summary>
        /// Sums cumulative IPv4 byte counts over interfaces that are up and not loopback. It
        /// returns both the totals and the change since the previous call, in MB.
        /// </summary>
        private NetworkUsage GetTotalNetworkUsage()
        {
            double totalSentMB = 0;
            double totalReceivedMB = 0;

            NetworkInterface[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch (Exception ex)
            {
                ThrottledLog.Warning(_logger, "system-metrics:network", ErrorLogInterval, ex,
                    "Не удалось получить список сетевых интерфейсов");
                // A failure to list interfaces yields zero totals for this call instead of an
                // exception.
                interfaces = Array.Empty<NetworkInterface>();
            }

            foreach (var networkInterface in interfaces)
            {
                try
                {
                    if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                        networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                        continue;

                    var stats = networkInterface.GetIPv4Statistics();
                    totalSentMB += stats.BytesSent / 1024.0 / 1024.0;
                    totalReceivedMB += stats.BytesReceived / 1024.0 / 1024.0;
                }
                catch (Exception ex)
                {
                    // The key includes the interface Id so each failing interface is throttled
                    // separately. That interface is left out of this call's totals.
                    ThrottledLog.Warning(_logger, "system-metrics:network:" + networkInterface.Id, ErrorLogInterval, ex,
                        "Не удалось прочитать статистику сетевого интерфейса {InterfaceName}", networkInterface.Name);
                }
            }

            var now = DateTime.UtcNow;
            double sentDeltaMb = 0;
            double receivedDeltaMb = 0;
            // The first call has no baseline and reports zero deltas. Deltas are clamped at zero
            // because the total can fall, for example when an interface goes down and its bytes
            // drop out of the sum. Going from 100.0 MB to 100.5 MB gives 0.5 MB.
            if (_lastNetworkSampleUtc != default(DateTime))
            {
                sentDeltaMb = Math.Max(0, totalSentMB - _lastNetworkSentMb);
                receivedDeltaMb = Math.Max(0, totalReceivedMB - _lastNetworkReceivedMb);
            }

            _lastNetworkSampleUtc = now;
            _lastNetworkSentMb = totalSentMB;
            _lastNetworkReceivedMb = totalReceivedMB;

            return new NetworkUsage
            {
                TotalSentMB = (float)totalSentMB,
                TotalReceivedMB = (float)totalReceivedMB,
                SentMB = (float)sentDeltaMb,
                ReceivedMB = (float)receivedDeltaMb
            };
        }

        /// <summary>
        /// Returns the cached counter, returns null during the retry window, or creates a new
        /// counter. The counter and retryAfterUtc are the caller's fields passed by ref, so one
        /// routine serves all three metrics.
        /// </summary>
        private PerformanceCounter GetOrCreateCounter(
            ref PerformanceCounter counter,
            ref DateTime retryAfterUtc,
            string category,
            string counterName,
            string instance,
            string metricKey)
        {
            if (counter != null)
                return counter;

            if (DateTime.UtcNow < retryAfterUtc)
                return null;

            try
            {
                counter = string.IsNullOrEmpty(instance)
                    ? new PerformanceCounter(category, counterName)
                    : new PerformanceCounter(category, counterName, instance);

                retryAfterUtc = default(DateTime);
                return counter;
            }
            catch (Exception ex)
            {
                // Creation failures start the same five-minute window as read failures and log
                // under the per-metric key.
                retryAfterUtc = DateTime.UtcNow.Add(CounterRetryInterval);
                LogCounterError(ex, metricKey, category, counterName, instance);
                return null;
            }
        }

        /// <summary>
        /// Disposes and clears the failed counter so GetOrCreateCounter builds a new one once the
        /// window ends.
        /// </summary>
        private void ResetCounter(
            ref PerformanceCounter counter,
            ref DateTime retryAfterUtc,
            Exception exception,
            string metricKey,
            string category,
            string counterName,
            string instance)
        {
            if (counter != null)
            {
                try
                {
                    counter.Dispose();
                }
                catch
                {
                    /* ignore */
                }

                counter = null;
            }

            retryAfterUtc = DateTime.UtcNow.Add(CounterRetryInterval);
            LogCounterError(exception, metricKey, category, counterName, instance);
        }

        private void LogCounterError(Exception exception, string metricKey, string category, string counterName, string instance)
        {
            // The log key matches the creation path, so creation and read failures of one metric
            // share a throttle. A null instance is logged as an empty string.
            ThrottledLog.Warning(_logger, "system-metrics:" + metricKey, ErrorLogInterval, exception,
                "Не удалось прочитать счётчик производительности {Category}/{Counter}/{Instance}",
                category, counterName, instance ?? string.Empty);
        }

        /// <summary>
        /// Releases all three counters; later GetSystemWideMetrics calls return null.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                _disposed = true;
                ReleaseCounter(ref _cpuCounter);
                ReleaseCounter(ref _diskCounter);
                ReleaseCounter(ref _availableMemoryCounter);
            }
        }

        /// <summary>
        /// Dispose failures are ignored, and the field is cleared either way.
        /// </summary>
        private static void ReleaseCounter(ref PerformanceCounter counter)
        {
            if (counter == null)
                return;

            try
            {
                counter.Dispose();
            }
            catch
            {
                /* ignore */
            }

            counter = null;
        }
    }
}
