/*
 * Tracks one server-side speed test session while it runs. Callers add received byte counts and
 * record per-interval rates, and the properties report average, peak and lowest throughput. Byte
 * counting uses Interlocked so several threads can add without the lock, while the interval and
 * socket lists are guarded by _lock. The stopwatch starts at construction, so the average covers
 * time from creation until Finish or Cancel stops it. Cancel also closes every registered data
 * socket.
 */
using System.Net.Sockets;

namespace NetDetect.Services;

internal class SpeedServerActiveSession
{
    public string SessionId { get; }
    public int DurationSeconds { get; }
    public int ParallelThreads { get; }
    public string ClientEndpoint { get; }

    private long _totalBytesReceived = 0;
    public long TotalBytesReceived => Interlocked.Read(ref _totalBytesReceived);

    private readonly System.Diagnostics.Stopwatch _stopwatch = System.Diagnostics.Stopwatch.StartNew();
    /// <summary>
    /// Substitutes 1 second when no time has elapsed, so the average never divides by zero.
    /// </summary>
    public double ElapsedSeconds => _stopwatch.Elapsed.TotalSeconds > 0 ? _stopwatch.Elapsed.TotalSeconds : 1.0;

    private readonly List<double> _intervals = new();
    private readonly List<Socket> _dataSockets = new();
    private bool _isFinished = false;
    private readonly object _lock = new();

    public bool IsFinished => _isFinished;

    public double AvgMbps
    {
        get
        {
            double secs = ElapsedSeconds;
            if (secs <= 0) return 0.0;
            // Converts bytes to megabits per second, e.g. 125,000,000 bytes over 10 s is
            // 1,000,000,000 bits / 10,000,000 = 100 Mbps.
            return (TotalBytesReceived * 8.0) / (secs * 1_000_000.0);
        }
    }

    public double MaxMbps
    {
        get
        {
            lock (_lock)
            {
                // With no recorded intervals, the peak falls back to the overall average; MinMbps
                // does the same.
                return _intervals.Count > 0 ? _intervals.Max() : AvgMbps;
            }
        }
    }

    public double MinMbps
    {
        get
        {
            lock (_lock)
            {
                return _intervals.Count > 0 ? _intervals.Min() : AvgMbps;
            }
        }
    }

    public SpeedServerActiveSession(string sessionId, int duration, int threads, string clientEndpoint)
    {
        SessionId = sessionId;
        DurationSeconds = duration;
        ParallelThreads = threads;
        ClientEndpoint = clientEndpoint;
    }

    public void AddBytes(long bytes)
    {
        Interlocked.Add(ref _totalBytesReceived, bytes);
    }

    public void RegisterDataStream(Socket socket)
    {
        lock (_lock)
        {
            _dataSockets.Add(socket);
        }
    }

    public void RecordInterval(double mbps)
    {
        lock (_lock)
        {
            // Zero or negative rates are dropped, so idle intervals do not pull MinMbps down to
            // zero.
            if (mbps > 0)
            {
                _intervals.Add(mbps);
            }
        }
    }

    public void Finish()
    {
        _isFinished = true;
        _stopwatch.Stop();
    }

    public void Cancel()
    {
        _isFinished = true;
        _stopwatch.Stop();

        lock (_lock)
        {
            // Any socket that throws on close is ignored so the rest still close; the list is then
            // emptied so a second Cancel closes nothing again.
            foreach (var socket in _dataSockets)
            {
                try { socket.Close(); } catch { }
            }
            _dataSockets.Clear();
        }
    }
}
