/*
 * Samples machine-wide CPU, memory, disk and network load and packs the readings into one
 * SystemResourceUsageItem. CPU, disk and network are each measured as two readings two seconds
 * apart, taken one after another, so GetSystemWideMetrics blocks the calling thread for roughly
 * six seconds.
 */
using App.Models.SystemMetrics;
using System;
using System.Diagnostics;
using System.Management;
using System.Net.NetworkInformation;
using System.Threading;

namespace App.Helpers;

public class SystemMetricsCollector
{
    /// <summary>
    /// Получает системные показатели с использованием системных счетчиков.
    /// </summary>
    public SystemResourceUsageItem GetSystemWideMetrics()
    {
        // Network is sampled first, then CPU, memory and disk as the initializer runs. The CPU and
        // disk counters report 0 to 100, so dividing by 100 gives a fraction, while memory is
        // already returned as a fraction.
        var networkUsage = GetTotalNetworkUsage();

        return new SystemResourceUsageItem
        {
            Timestamp = DateTime.UtcNow,
            CpuUsagePercent = GetTotalCpuUsage() / 100,
            MemoryUsagePercent = GetTotalMemoryUsage(),
            DiskTimePercent = GetTotalDiskUsage() / 100,
            NetworkSentMB = networkUsage.SentMB,
            NetworkReceivedMB = networkUsage.ReceivedMB
        };
    }

    /// <summary>
    /// Получает общий процент загрузки ЦП.
    /// </summary>
    private float GetTotalCpuUsage()
    {
        using var counter = new PerformanceCounter("Processor", "% Processor Time", "_Total");

        // The first NextValue of a rate counter only sets the baseline; the second call after the
        // pause gives the average over those two seconds.
        counter.NextValue();
        Thread.Sleep(2000);
        return counter.NextValue();
    }

    /// <summary>
    /// Получает общий процент использования памяти.
    /// </summary>
    private float GetTotalMemoryUsage()
    {
        using var memCounter = new PerformanceCounter("Memory", "Available MBytes");

        // Получаем общий объем памяти через WMI. Важно: запрос должен быть SELECT.
        using var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem");

        using var results = searcher.Get();
        foreach (var obj in results)
        {
            using var row = obj;
            // TotalVisibleMemorySize is in kilobytes and is integer-divided into megabytes:
            // 16,777,216 KB gives 16,384 MB, and with 4,096 MB available the result is 12,288 /
            // 16,384 = 0.75.
            var totalMemoryMB = Convert.ToInt64(obj["TotalVisibleMemorySize"]) / 1024;
            var availableMegabytes = memCounter.NextValue();
            var usedMegabytes = totalMemoryMB - availableMegabytes;
            return usedMegabytes / totalMemoryMB;
        }

        // Reached only if the WMI query returns no rows.
        return 0;
    }

    /// <summary>
    /// Получает общий процент использования диска.
    /// </summary>
    private float GetTotalDiskUsage()
    {
        using var diskCounter = new PerformanceCounter("PhysicalDisk", "% Disk Time", "_Total");

        diskCounter.NextValue();
        Thread.Sleep(2000);
        return diskCounter.NextValue();
    }

    /// <summary>
    /// Получает текущее сетевое использование.
    /// </summary>
    private NetworkUsage GetTotalNetworkUsage()
    {
        var networkInterfaces = NetworkInterface.GetAllNetworkInterfaces();

        // Byte counters are cumulative, so only the difference between the two passes measures
        // traffic during the pause; interfaces that are down and loopback interfaces are skipped
        // in both passes.
        float sentBefore = 0, receivedBefore = 0;

        foreach (var networkInterface in networkInterfaces)
        {
            if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            var stats = networkInterface.GetIPv4Statistics();

            sentBefore += stats.BytesSent / 1024f / 1024f;
            receivedBefore += stats.BytesReceived / 1024f / 1024f;
        }

        Thread.Sleep(2000);

        float sentAfter = 0, receivedAfter = 0;

        foreach (var networkInterface in networkInterfaces)
        {
            if (networkInterface.OperationalStatus != OperationalStatus.Up ||
                networkInterface.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;

            var stats = networkInterface.GetIPv4Statistics();

            sentAfter += stats.BytesSent / 1024f / 1024f;
            receivedAfter += stats.BytesReceived / 1024f / 1024f;
        }

        return new NetworkUsage
        {
            TotalSentMB = sentAfter,
            TotalReceivedMB = receivedAfter,
            SentMB = sentAfter - sentBefore,
            ReceivedMB = receivedAfter - receivedBefore
        };
    }
}
