// Stand-in for the Awesome.Worker.Base library: a named worker whose Elapsed runs on a
// background timer, at once on Start and then every Interval.
using Serilog;

namespace Awesome.Worker.Base;

public class BaseWorker : IDisposable
{
    private readonly string _name;
    private readonly object _sync = new();
    private readonly object _runLock = new();
    private Timer? _timer;
    private volatile bool _disposed;

    public BaseWorker(string name, TimeSpan interval, ILogger logger)
    {
        _name = name;
        Interval = interval;
        Logger = logger;
    }

    protected ILogger Logger { get; }

    protected TimeSpan Interval { get; private set; }

    /// <summary>
    /// Runs Elapsed at once and then every Interval; a second call keeps the one schedule.
    /// </summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_timer != null || _disposed)
                return;

            _timer = new Timer(_ => Run(), null, TimeSpan.Zero, Timeout.InfiniteTimeSpan);
        }
    }

    public virtual void Elapsed()
    {
    }

    /// <summary>
    /// The next run comes one new interval from now.
    /// </summary>
    protected void ChangeInterval(TimeSpan interval)
    {
        lock (_sync)
        {
            Interval = interval;
            if (!_disposed)
                _timer?.Change(interval, Timeout.InfiniteTimeSpan);
        }
    }

    private void Run()
    {
        // The timer is one-shot and re-armed after each run, so runs never overlap.
        if (!Monitor.TryEnter(_runLock))
            return;

        try
        {
            if (!_disposed)
                Elapsed();
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "[{WorkerName}] {Message}", _name, ex.Message);
        }
        finally
        {
            Monitor.Exit(_runLock);
        }

        lock (_sync)
        {
            if (!_disposed)
                _timer?.Change(Interval, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>
    /// Stops the schedule and waits for a run in progress.
    /// </summary>
    public void Dispose()
    {
        lock (_sync)
        {
            if (_disposed)
                return;

            _disposed = true;
            _timer?.Dispose();
        }

        lock (_runLock)
        {
        }

        GC.SuppressFinalize(this);
    }
}
