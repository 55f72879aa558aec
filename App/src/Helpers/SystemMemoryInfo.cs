/*
 * Returns total physical memory in MB, queried once through WMI and cached in a static field for
 * the life of the process. A failed query starts a five-minute window in which further calls
 * return false with a null error, so callers log only the call that actually queried.
 */
using System;
using System.Management;
using System.Threading;

namespace App.Helpers
{
    public static class SystemMemoryInfo
    {
        private static long _totalPhysicalMemoryMb;
        private static DateTime _retryAfterUtc;
        private static readonly object Sync = new object();
        private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);

        public static bool TryGetTotalPhysicalMemoryMb(out long totalMemoryMb, out Exception error)
        {
            // Fast path without the lock. Interlocked.Read keeps the 64-bit read whole, and any
            // positive value is final.
            totalMemoryMb = Interlocked.Read(ref _totalPhysicalMemoryMb);
            error = null;

            if (totalMemoryMb > 0)
                return true;

            lock (Sync)
            {
                // Checked again under the lock because another thread may have stored the value
                // while this one waited.
                totalMemoryMb = _totalPhysicalMemoryMb;
                if (totalMemoryMb > 0)
                    return true;

                if (DateTime.UtcNow < _retryAfterUtc)
                    return false;

                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT TotalVisibleMemorySize FROM Win32_OperatingSystem"))
                    using (var results = searcher.Get())
                    {
                        foreach (ManagementBaseObject result in results)
                        {
                            using (result)
                            {
                                var value = result["TotalVisibleMemorySize"];
                                if (value == null)
                                    continue;

                                // The reported size is divided by 1024, so 16777216 becomes 16384
                                // MB. The first row with a positive result wins.
                                var memoryMb = Convert.ToInt64(value) / 1024L;
                                if (memoryMb <= 0)
                                    continue;

                                _totalPhysicalMemoryMb = memoryMb;
                                totalMemoryMb = memoryMb;
                                return true;
                            }
                        }
                    }

                    error = new InvalidOperationException("WMI не вернул объём физической памяти.");
                }
                catch (Exception ex)
                {
                    error = ex;
                }

                // Reached after an exception or when no row gave a positive value.
                _retryAfterUtc = DateTime.UtcNow.Add(RetryInterval);
                return false;
            }
        }
    }
}
