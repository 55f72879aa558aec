/*
 * Keeps one cached Windows performance counter per category, parameter and instance, and reads
 * values under a single lock. The first reading of each counter is thrown away, because rate
 * counters need a previous sample, so that call returns false with no error. When creating or
 * reading a counter fails, the counter is discarded, the exception is reported, and that key is
 * not retried for five minutes. After Dispose every call returns false.
 */
using System;
using System.Collections.Generic;
using Serilog;
using System.Diagnostics;

namespace App.Helpers
{
    public sealed class PerformanceCounterCollector : IDisposable
    {
		private sealed class CounterState
		{
			public PerformanceCounter Counter;
			public bool Primed;
			public DateTime RetryAfterUtc;
		}

		private readonly object _sync = new object();
		private readonly Dictionary<string, CounterState> _states = new Dictionary<string, CounterState>(StringComparer.Ordinal);
		private static readonly TimeSpan RetryInterval = TimeSpan.FromMinutes(5);
		private bool _disposed;

		public bool TryGetNextValue(string category, string parameter, string instance, out double value, out Exception error)
		{
			value = 0;
			error = null;

			lock (_sync)
			{
				if (_disposed)
				{
					return false;
				}

				// A null instance and an empty instance share one key and one counter.
				var key = $"{category}|{parameter}|{instance ?? string.Empty}";
				if (!_states.TryGetValue(key, out var state))
				{
					state = new CounterState();
					_states.Add(key, state);
				}

				if (state.Counter == null)
				{
					// During the retry wait this returns false with a null error, which lets
					// callers tell a wait apart from a new failure.
					if (DateTime.UtcNow < state.RetryAfterUtc)
					{
						return false;
					}

					try
					{
						state.Counter = string.IsNullOrEmpty(instance)
							? new PerformanceCounter(category, parameter)
							: new PerformanceCounter(category, parameter, instance);
						state.Primed = false;
					}
					catch (Exception ex)
					{
						state.RetryAfterUtc = DateTime.UtcNow.Add(RetryInterval);
						error = ex;
						return false;
					}
				}

				try
				{
					var sample = state.Counter.NextValue();

					// The counter is now primed, so the next call returns a real sample.
					if (!state.Primed)
					{
						state.Primed = true;
						return false;
					}

					value = sample;
					return true;
				}
				catch (Exception ex)
				{
					try
					{
						state.Counter.Dispose();
					}
					catch
					{
						// ignore
					}

					state.Counter = null;
					state.Primed = false;
					// Resetting Counter and Primed means the next attempt after the wait rebuilds
					// the counter and discards its first reading again.
					state.RetryAfterUtc = DateTime.UtcNow.Add(RetryInterval);
					error = ex;
					return false;
				}
			}
		}

		public void Dispose()
		{
			lock (_sync)
			{
				if (_disposed)
				{
					return;
				}

				_disposed = true;

				foreach (var state in _states.Values)
				{
					if (state.Counter != null)
					{
						try
						{
							state.Counter.Dispose();
						}
						catch
						{
							// ignore
						}

						state.Counter = null;
					}
				}

				_states.Clear();
			}
		}
    }
}
