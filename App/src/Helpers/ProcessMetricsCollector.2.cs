/*
 * Samples every running process and returns one usage record per process, sorted busiest first.
 * GetAllProcessesMetrics spreads the processes over Parallel.ForEach. For each one it reads the
 * executable path, a CPU share from a short performance-counter sample, and a memory share from
 * the working set against WMI's total visible memory, then adds the record under a lock. A process
 * whose sampling throws is left out of the result.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Management;
using System.Threading;
using System.Threading.Tasks;
using App.Models.ProcessMetrics;

namespace App.Helpers
{
    /// <summary>
    /// Класс для сбора метрик процессов операционной системы
    /// </summary>
    public class ProcessMetricsCollector
    {
        /// <summary>
        /// Собрать метрики по всем процессам
        /// </summary>
        /// <returns></returns>
        public List<ProcessResourceUsageItem> GetAllProcessesMetrics()
        {
            Process[] processes = Process.GetProcesses();
            var processMetrics = new List<ProcessResourceUsageItem>();
            
            // Each CPU sample sleeps 100 ms, so processes are measured in parallel rather than one
            // after another.
            Parallel.ForEach(processes, process =>
            {
                if (process.Id == 0 || process.Id == 4)
                {
                    return;
                }
            
                try
                {
                    var metric = new ProcessResourceUsageItem
                    {
                        Timestamp = DateTime.UtcNow,
                        ProcessName = process.ProcessName,
                        ExecutablePath = GetProcessExecutablePath(process),
                        CpuUsage = GetProcessCpuUsage(process) / 100f,
                        MemoryUsage = GetProcessMemoryUsage(process)
                    };
            
                    
                    // List<T> is not thread-safe; the lock serializes adds from the parallel
                    // workers.
                    lock (processMetrics)
                    {
                        processMetrics.Add(metric);
                    }
                }
                catch (Exception)
                {
                }
            });
            // Disposed only after the parallel loop has finished with every Process object.
            foreach (var process in processes)
                process.Dispose();
            // Sorted by CPU share, with memory share breaking ties.
            var result = processMetrics.OrderByDescending(p=>p.CpuUsage).ThenByDescending(p=>p.MemoryUsage).ToList();
            return result;
        }


        /// <summary>
        /// Получить путь к исполняемому файлу для процесса
        /// </summary>
        private string GetProcessExecutablePath(Process process)
        {
            // Reading MainModule can throw for processes the current account may not inspect; this
            // yields fixed text instead of dropping the whole record.
            try
            {
                return process.MainModule?.FileName ?? "N/A";
            }
            catch
            {
                return "Access denied";
            }
        }

        /// <summary>
        /// Получить использование процессора для процесса
        /// </summary>
        private float GetProcessCpuUsage(Process process)
        {
            // Processes sharing a name (e.g. "svchost") get instances "svchost", "svchost#1", ...,
            // so the instance is the one whose "ID Process" is this process's id.
            var instanceName = new PerformanceCounterCategory("Process").GetInstanceNames()
                .Where(name => name == process.ProcessName || name.StartsWith(process.ProcessName + "#"))
                .First(name =>
                {
                    // The ID counter is opened read-only. First throws when no instance carries
                    // this id, for example after the process has exited, and that drops the
                    // process.
                    using (var idCounter = new PerformanceCounter("Process", "ID Process", name, true))
                        return idCounter.RawValue == process.Id;
                });
            using (var cpuCounter = new PerformanceCounter("Process", "% Processor Time", instanceName))
            {
                // A new counter's first NextValue only sets a baseline; the second, taken 100 ms
                // later, gives the rate over that gap. The counter counts each core up to 100, so
                // dividing by the core count here and by 100 in the caller gives a 0–1 share of
                // the whole machine: two full cores on 8 cores give 200 / 8 = 25, then 0.25.
                cpuCounter.NextValue();
                Thread.Sleep(100);
                return cpuCounter.NextValue() / Environment.ProcessorCount;
            }
        }

        /// <summary>
        /// Получить использование памяти для процесса
        /// </summary>
        private float GetProcessMemoryUsage(Process process)
        {
            float totalMemoryMB = GetTotalPhysicalMemoryInMB();
            // Working set in MB divided by total MB gives a 0–1 share: 512 MB on an 8192 MB
            // machine gives 0.0625. The WMI query runs again for every process.
            return (process.WorkingSet64 / 1024f / 1024f) / totalMemoryMB;
        }

        /// <summary>
        /// Получить общий объем физической памяти на компьютере
        /// </summary>
        private float GetTotalPhysicalMemoryInMB()
        {
            using (var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
            using (var results = searcher.Get())
            {
                foreach (ManagementObject obj in results)
                {
                    using (obj)
                    {
                        // TotalVisibleMemorySize is reported in kilobytes; integer division by
                        // 1024 gives whole megabytes.
                        return Convert.ToInt64(obj["TotalVisibleMemorySize"]) / 1024; // Возвращает в MB
                    }
                }
            }
            // Reached only when the query returns no rows.
            return 0;
        }
    }
}
