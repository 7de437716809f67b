/*
 * Pings one host repeatedly on a background task and reports each outcome through PingCompleted.
 * Start cancels any running loop and launches WorkerLoop with a fresh token. The loop sends a ping
 * with a 1000 ms timeout, raises one event for success, failure or exception, then waits 1500 ms,
 * and it ends once the token is cancelled. Stop and Dispose cancel and release the token source
 * without waiting for the loop.
 */
using System;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;

namespace NetDetect.Services
{
    public class PingResultEventArgs : EventArgs
    {
        public bool Success { get; set; }
        /// <summary>
        /// Set to -1 whenever Success is false.
        /// </summary>
        public long RoundtripTime { get; set; }
        public string Target { get; set; } = string.Empty;
        public string StatusMessage { get; set; } = string.Empty;
    }

    public class PingService : IDisposable
    {
        /// <summary>
        /// Null while stopped; each Start creates its own.
        /// </summary>
        private CancellationTokenSource? _cts;
        private Task? _workerTask;
        private string _targetHost = "8.8.8.8";
        private int _intervalMs = 1500;
        private int _timeoutMs = 1000;

        public event EventHandler<PingResultEventArgs>? PingCompleted;

        /// <summary>
        /// Read at every send, so a change takes effect on the next ping without a restart.
        /// </summary>
        public string TargetHost
        {
            get => _targetHost;
            set => _targetHost = value;
        }

        public void Start()
        {
            Stop();
            _cts = new CancellationTokenSource();
            // Taken now: the lambda runs later, when Stop or another Start may have replaced _cts.
            var token = _cts.Token;
            _workerTask = Task.Run(() => WorkerLoop(token));
        }

        public void Stop()
        {
            if (_cts != null)
            {
                // Cancel wakes a loop waiting in Task.Delay at once, but a ping already in flight
                // still completes and raises its event.
                _cts.Cancel();
                _cts.Dispose();
                _cts = null;
            }
        }

        private async Task WorkerLoop(CancellationToken token)
        {
            // One Ping per loop: a loop still finishing after a restart never sends on the new one's.
            using var ping = new Ping();
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // The token isn't passed here, so cancellation is noticed only after the reply
                    // or the timeout.
                    var reply = await ping.SendPingAsync(_targetHost, _timeoutMs);
                    if (reply.Status == IPStatus.Success)
                    {
                        // Raised on a thread-pool thread; a UI subscriber has to marshal to its
                        // own thread.
                        PingCompleted?.Invoke(this, new PingResultEventArgs
                        {
                            Success = true,
                            RoundtripTime = reply.RoundtripTime,
                            Target = _targetHost,
                            StatusMessage = $"ONLINE ({reply.RoundtripTime} ms)"
                        });
                    }
                    else
                    {
                        PingCompleted?.Invoke(this, new PingResultEventArgs
                        {
                            Success = false,
                            RoundtripTime = -1,
                            Target = _targetHost,
                            StatusMessage = $"FALHA ({reply.Status})"
                        });
                    }
                }
                catch (Exception ex)
                {
                    PingCompleted?.Invoke(this, new PingResultEventArgs
                    {
                        Success = false,
                        RoundtripTime = -1,
                        Target = _targetHost,
                        StatusMessage = "ERRO (" + ex.Message + ")"
                    });
                }

                try
                {
                    await Task.Delay(_intervalMs, token);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation during the wait ends the loop instead of sending another ping.
                    break;
                }
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
