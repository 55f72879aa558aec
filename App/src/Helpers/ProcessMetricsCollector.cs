/*
 * Produces a per-process snapshot of CPU and memory usage. Each process's cumulative processor
 * time becomes a share of all cores since the previous call, and its working set becomes a
 * fraction of physical memory. GetAllProcessesMetrics holds a lock for the whole call, fetches the
 * memory total once and passes one shared timestamp to CollectProcessMetric for each process. It
 * then prunes state for PIDs that were not seen and logs one throttled warning covering all read
 * failures. State between calls lives in two PID-keyed dictionaries, so the first call after
 * construction reports zero CPU for every process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using App.Models.ProcessMetrics;
using Serilog;

namespace App.Helpers
{
    public sealed class ProcessMetricsCollector : IDisposable
    {
        private readonly ILogger _logger;
        private bool _disposed;
        private readonly object _sync = new object();
        /// <summary>
        /// Last reading per PID. CPU usage is the difference between two consecutive readings, and
        /// the stored start time tells a reused PID apart from the process it replaced.
        /// </summary>
        private readonly Dictionary<int, ProcessSample> _samples = new Dictionary<int, ProcessSample>();
        /// <summary>
        /// PIDs whose reads failed with access denied, mapped to the time before which they are
        /// skipped without touching the process again. An entry is cleared on a successful read or
        /// when the PID disappears.
        /// </summary>
        private readonly Dictionary<int, DateTime> _accessDeniedUntilUtc = new Dictionary<int, DateTime>();

        /// <summary>
        /// Minimum gap between repeated warnings that share a ThrottledLog key.
        /// </summary>
        private static readonly TimeSpan ErrorLogInterval = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan AccessDeniedRetryInterval = TimeSpan.FromMinutes(5);

        private sealed class ProcessSample
        {
            public bool HasStartTime;
            public DateTime StartTimeUtc;
            public TimeSpan TotalProcessorTime;
            public DateTime SampledAtUtc;
            public string ExecutablePath;
        }

        public ProcessMetricsCollector(ILogger logger)
        {
            _logger = logger;
        }

        public List<ProcessResourceUsageItem> GetAllProcessesMetrics()
        {
            // The lock serialises callers because both dictionaries are read and written without
            // other protection, and Dispose clears them under the same lock.
            lock (_sync)
            {
                if (_disposed)
                    return new List<ProcessResourceUsageItem>();

                Process[] processes;
                try
                {
                    processes = Process.GetProcesses();
                }
                catch (Exception ex)
                {
                    ThrottledLog.Warning(_logger, "process-metrics:enumerate", ErrorLogInterval, ex,
                        "Не удалось получить список процессов");
                    return new List<ProcessResourceUsageItem>();
                }

                // Without a positive total the memory fraction cannot be computed, so the call
                // returns empty, but the process handles already obtained are disposed first.
                if (!SystemMemoryInfo.TryGetTotalPhysicalMemoryMb(out var totalMemoryMb, out var totalMemoryError))
                {
                    if (totalMemoryError != null)
                    {
                        ThrottledLog.Warning(_logger, "process-metrics:total-memory", ErrorLogInterval, totalMemoryError,
                            "Не удалось определить объём физической памяти");
                    }

                    DisposeProcesses(processes);
                    return new List<ProcessResourceUsageItem>();
                }

                var snapshot = new List<ProcessResourceUsageItem>(processes.Length);
                var seenProcessIds = new HashSet<int>();
                // One timestamp for the whole pass, so every item carries it and each CPU delta is
                // measured against the previous pass's timestamp.
                var sampledAtUtc = DateTime.UtcNow;
                var skippedCount = 0;
                string firstFailedProcess = null;
                Exception firstError = null;

                try
                {
                    foreach (var process in processes)
                    {
                        var item = CollectProcessMetric(process, sampledAtUtc, totalMemoryMb, seenProcessIds, out var error);
                        if (item != null)
                        {
                            snapshot.Add(item);
                            continue;
                        }

                        // A null item with a null error is a deliberate skip (PID 0 or 4, or a PID
                        // inside its access-denied window) and is not counted as a failure.
                        if (error != null)
                        {
                            skippedCount++;
                            if (firstError == null)
                            {
                                firstError = error;
                                firstFailedProcess = GetProcessName(process);
                            }
                        }
                    }
                }
                finally
                {
                    // Disposal runs even if the loop throws, so no Process handle outlives the
                    // call.
                    DisposeProcesses(processes);
                }

                // Runs after the loop so it sees every PID reported this pass. PIDs whose reads
                // failed after their ID was read, or that are waiting out an access-denied window,
                // are still in the set and keep their state.
                RemoveExitedProcesses(seenProcessIds);

                if (skippedCount > 0)
                {
                    ThrottledLog.Warning(_logger, "process-metrics:access", ErrorLogInterval, firstError,
                        "Не удалось прочитать метрики {SkippedCount} процессов (например, {ProcessName}: {ErrorMessage})",
                        skippedCount, firstFailedProcess, firstError?.Message);
                }

                // Highest CPU first. Ties, including the all-zero CPU of a first pass, fall back
                // to the memory fraction.
                return snapshot
                    .OrderByDescending(p => p.CpuUsage)
                    .ThenByDescending(p => p.MemoryUsage)
                    .ToList();
            }
        }

        /// <summary>
        /// Reads one process's counters and updates its stored sample. It returns null either with
        /// error set (a read failed) or with error null (an intentional skip). Any failure returns
        /// before the sample dictionary is touched.
        /// </summary>
        private ProcessResourceUsageItem CollectProcessMetric(
            Process process,
            DateTime sampledAtUtc,
            long totalMemoryMb,
            HashSet<int> seenProcessIds,
            out Exception error)
        {
            error = null;

            try
            {
                var processId = process.Id;

                // У PID 0 и PID 4 (Idle/System) недоступны исполняемый файл и длительный опрос.
                if (processId == 0 || processId == 4)
                    return null;

                // Added before the access-denied check so a PID being skipped still counts as
                // alive and its entries survive RemoveExitedProcesses.
                seenProcessIds.Add(processId);

                if (_accessDeniedUntilUtc.TryGetValue(processId, out var retryAfterUtc) && DateTime.UtcNow < retryAfterUtc)
                    return null;

                string processName;
                try
                {
                    processName = process.ProcessName;
                }
                catch (Exception ex)
                {
                    MarkAccessDenied(processId, ex);
                    error = ex;
                    return null;
                }

                // A missing start time is not fatal. The sample records HasStartTime false, and
                // IsSameProcess compares that flag instead.
                var hasStartTime = false;
                var startTimeUtc = default(DateTime);
                try
                {
                    startTimeUtc = process.StartTime.ToUniversalTime();
                    hasStartTime = true;
                }
                catch
                {
                    // Для процесса мог завершиться в окне TOCTOU — продолжаем без идентификатора запуска.
                }

                TimeSpan totalProcessorTime;
                try
                {
                    totalProcessorTime = process.TotalProcessorTime;
                }
                catch (Exception ex)
                {
                    MarkAccessDenied(processId, ex);
                    error = ex;
                    return null;
                }

                long workingSet64;
                try
                {
                    workingSet64 = process.WorkingSet64;
                }
                catch (Exception ex)
                {
                    MarkAccessDenied(processId, ex);
                    error = ex;
                    return null;
                }

                // All three required reads succeeded, so any earlier access-denied window for this
                // PID is lifted.
                _accessDeniedUntilUtc.Remove(processId);

                // A stored sample whose start-time data differs belongs to an earlier process with
                // the same PID. It is ignored, so CPU for this pass stays 0 and the new sample
                // replaces it.
                var hasPreviousSample = _samples.TryGetValue(processId, out var previousSample)
                    && IsSameProcess(previousSample, hasStartTime, startTimeUtc);

                var cpuUsage = 0f;

                if (hasPreviousSample)
                {
                    // Example: 2 s of extra processor time over 1 s elapsed on 4 logical
                    // processors gives 2 / 1 / 4 = 0.5. The result is a fraction of all cores and
                    // is capped at 1; a zero or negative delta leaves 0.
                    var elapsedSeconds = (sampledAtUtc - previousSample.SampledAtUtc).TotalSeconds;
                    if (elapsedSeconds > 0)
                    {
                        var processorTimeSeconds = (totalProcessorTime - previousSample.TotalProcessorTime).TotalSeconds;
                        if (processorTimeSeconds > 0)
                        {
                            cpuUsage = (float)(processorTimeSeconds / elapsedSeconds / Environment.ProcessorCount);
                            if (cpuUsage > 1)
                                cpuUsage = 1;
                        }
                    }
                }

                // The path is normally resolved through MainModule only on the first sample of a
                // process and reused afterwards. The fallback texts "N/A" and "Access denied" are
                // non-empty, so they are reused too.
                var executablePath = hasPreviousSample && !string.IsNullOrEmpty(previousSample.ExecutablePath)
                    ? previousSample.ExecutablePath
                    : GetProcessExecutablePath(process);

                _samples[processId] = new ProcessSample
                {
                    HasStartTime = hasStartTime,
                    StartTimeUtc = startTimeUtc,
                    TotalProcessorTime = totalProcessorTime,
                    SampledAtUtc = sampledAtUtc,
                    ExecutablePath = executablePath
                };

                // MemoryUsage is the working set in MB divided by total MB; for example, 512 MB on
                // a 16384 MB machine gives 0.03125. totalMemoryMb is positive here because the
                // caller checked it.
                return new ProcessResourceUsageItem
                {
                    Timestamp = sampledAtUtc,
                    ProcessName = processName,
                    ExecutablePath = executablePath,
                    CpuUsage = cpuUsage,
                    MemoryUsage = workingSet64 / 1024f / 1024f / totalMemoryMb
                };
            }
            catch (Exception ex)
            {
                // Catches failures outside the guarded reads, such as process.Id. These count as
                // errors but do not start an access-denied window.
                error = ex;
                return null;
            }
        }

        /// <summary>
        /// Two samples match when both lack a start time, or when both have one and the times are
        /// equal. If only one side has a start time, they never match.
        /// </summary>
        private static bool IsSameProcess(ProcessSample sample, bool hasStartTime, DateTime startTimeUtc)
        {
            if (sample.HasStartTime != hasStartTime)
                return false;

            return !hasStartTime || sample.StartTimeUtc == startTimeUtc;
        }

        /// <summary>
        /// Drops entries for PIDs absent from this pass, so both dictionaries stay bounded by the
        /// live process set. ToList copies the keys first because a dictionary cannot be modified
        /// while it is being enumerated.
        /// </summary>
        private void RemoveExitedProcesses(HashSet<int> seenProcessIds)
        {
            if (_samples.Count > 0)
            {
                foreach (var processId in _samples.Keys.Where(id => !seenProcessIds.Contains(id)).ToList())
                    _samples.Remove(processId);
            }

            if (_accessDeniedUntilUtc.Count > 0)
            {
                foreach (var processId in _accessDeniedUntilUtc.Keys.Where(id => !seenProcessIds.Contains(id)).ToList())
                    _accessDeniedUntilUtc.Remove(processId);
            }
        }

        /// <summary>
        /// Only UnauthorizedAccessException, or a Win32Exception with native error code 5, starts a
        /// retry window. Other failures are retried on the next pass.
        /// </summary>
        private void MarkAccessDenied(int processId, Exception exception)
        {
            if (exception is UnauthorizedAccessException ||
                exception is System.ComponentModel.Win32Exception win32 && win32.NativeErrorCode == 5)
            {
                _accessDeniedUntilUtc[processId] = DateTime.UtcNow.Add(AccessDeniedRetryInterval);
            }
        }

        /// <summary>
        /// Any exception from MainModule becomes literal text shown in the item rather than a
        /// failure for the whole process.
        /// </summary>
        private static string GetProcessExecutablePath(Process process)
        {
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
        /// Used only to name the first failed process in the warning, so it must not throw.
        /// </summary>
        private static string GetProcessName(Process process)
        {
            try
            {
                return process.ProcessName;
            }
            catch
            {
                return "unknown";
            }
        }

        /// <summary>
        /// Each Dispose is wrapped separately so one failure does not stop the rest from being
        /// released.
        /// </summary>
        private static void DisposeProcesses(Process[] processes)
        {
            foreach (var process in processes)
            {
                try
                {
                    process.Dispose();
                }
                catch
                {
                    /* ignore */
                }
            }
        }

        /// <summary>
        /// After disposal, GetAllProcessesMetrics returns empty lists. The flag and the clears run
        /// under the same lock as collection, so no pass is interrupted halfway.
        /// </summary>
        public void Dispose()
        {
            lock (_sync)
            {
                if (_disposed)
                    return;

                _disposed = true;
                _samples.Clear();
                _accessDeniedUntilUtc.Clear();
            }
        }
    }
}
