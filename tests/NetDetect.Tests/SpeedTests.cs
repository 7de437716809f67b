/*
 * Tests the SpeedClient upload test against a SpeedServer on a free loopback port, plus the pure
 * helpers SpeedServerActiveSession and ParseAndValidateTarget. The end-to-end tests subscribe to
 * both sides' events before starting, then check the client's TestStarted, ProgressTick and
 * TestCompleted against the server's ClientConnected, ProgressTick and TestFinished. Each test
 * gives a run at most 30 seconds to finish. The failure tests cut a 20-second run short from
 * inside a progress event, so they never wait for the full duration.
 */
using System.Net;
using System.Net.Sockets;
using NetDetect.Models;
using NetDetect.Services;
using Xunit;
using static NetDetect.Tests.TestEnvironment;

namespace NetDetect.Tests;

/// <summary>
/// SpeedClient against SpeedServer on loopback, as two NetDetect instances meet.
/// </summary>
public class SpeedTests
{
    /// <summary>
    /// Waits up to 30 seconds for the given run, failing the test on timeout, and returns the last
    /// result raised through TestCompleted. It subscribes after the run has begun, so it relies on
    /// the result being raised later than this call.
    /// </summary>
    private static SpeedTestResult Run(SpeedClient client, Task test)
    {
        SpeedTestResult? result = null;
        client.TestCompleted += r => result = r;
        Assert.True(test.Wait(TimeSpan.FromSeconds(30)));
        return result!;
    }

    [Fact]
    public void ClientTest_MeasuresUpload_AndServerReportsTheSameSession()
    {
        int port = FreePort();
        using var server = new SpeedServer();
        var connected = new List<string>();
        var serverTicks = new List<double>();
        // TrySetResult tolerates the server raising TestFinished more than once, and the task lets
        // the test block until the server's log arrives.
        var finished = new TaskCompletionSource<SpeedServerSessionLog>();
        server.ClientConnected += (ip, threads, duration) => connected.Add($"{ip} {threads} {duration}");
        server.ProgressTick += (mbps, second) => serverTicks.Add(mbps);
        server.TestFinished += log => finished.TrySetResult(log);
        server.Start(port);

        var client = new SpeedClient();
        var started = new List<string>();
        var clientTicks = new List<int>();
        SpeedTestResult? result = null;
        client.TestStarted += (target, duration, threads) => started.Add($"{target} {duration} {threads}");
        client.ProgressTick += (remaining, mbps, message) => clientTicks.Add(remaining);
        client.TestCompleted += r => result = r;

        var test = client.RunTestAsync("127.0.0.1", 2, 3, port);
        // IsRunning must already be true when RunTestAsync returns, before any awaiting.
        Assert.True(client.IsRunning);
        Assert.True(test.Wait(TimeSpan.FromSeconds(30)));

        Assert.False(client.IsRunning);
        Assert.True(result!.Success, result.StatusMessage);
        Assert.Equal(new[] { $"127.0.0.1:{port} 2 3" }, started);
        Assert.NotEmpty(clientTicks);
        Assert.True(result.BandwidthMbps > 0);
        Assert.True(result.MaxBandwidthMbps >= result.MinBandwidthMbps && result.MinBandwidthMbps > 0);
        Assert.Equal(SpeedTestResult.FormatBandwidth(result.BandwidthMbps), result.BandwidthFormatted);
        // The call's arguments run in the order (target, duration, threads, port), so 2 is seconds
        // and 3 is threads.
        Assert.Equal(("127.0.0.1", port, 2, 3), (result.ServerHost, result.ServerPort, result.DurationSeconds, result.ParallelThreads));

        Assert.True(finished.Task.Wait(TimeSpan.FromSeconds(10)));
        var log = finished.Task.Result;
        // The server's ClientConnected passes threads before duration, hence "3 2" against the
        // client's "2 3".
        Assert.Equal(new[] { "127.0.0.1 3 2" }, connected);
        Assert.NotEmpty(serverTicks);
        Assert.Equal(("127.0.0.1", 2, 3), (log.ClientEndpoint, log.DurationSeconds, log.ParallelThreads));
        Assert.True(log.AvgBandwidthMbps > 0 && log.MaxBandwidthMbps >= log.MinBandwidthMbps);
    }

    [Fact]
    public void ClientTest_NothingListening_IsOffline()
    {
        var client = new SpeedClient();
        // The port in the target string overrides the 5201 argument, so the connection goes to an
        // unused port and is refused.
        var result = Run(client, client.RunTestAsync($"127.0.0.1:{FreePort()}", 2, 1, 5201));
        Assert.True(result.IsOffline);
        Assert.False(result.Success);
        Assert.NotEmpty(result.StatusMessage);
    }

    [Fact]
    public void CancelTest_EndsARunningTestAsAFailure()
    {
        int port = FreePort();
        using var server = new SpeedServer();
        server.Start(port);
        var client = new SpeedClient();
        // Cancelling from the first progress tick ends the test long before its 20 seconds are up.
        client.ProgressTick += (remaining, mbps, message) => client.CancelTest();

        var result = Run(client, client.RunTestAsync("127.0.0.1", 20, 2, port));
        Assert.False(result.Success);
        Assert.False(result.IsOffline);
        Assert.Contains("cancelado", result.StatusMessage);
        Assert.False(client.IsRunning);
    }

    [Fact]
    public void ServerStop_DuringASession_CancelsIt_AndTheClientFails()
    {
        int port = FreePort();
        var server = new SpeedServer();
        var states = new List<bool>();
        bool finished = false;
        server.ServerStateChanged += (running, p) => states.Add(running);
        server.TestFinished += log => finished = true;
        // The server stops itself from its own progress event, so the session is already running.
        // It must then raise no TestFinished and exactly one state change back to false.
        server.ProgressTick += (mbps, second) => server.Stop();
        server.Start(port);

        var client = new SpeedClient();
        var result = Run(client, client.RunTestAsync("127.0.0.1", 20, 2, port));
        Assert.False(result.Success);
        Assert.False(result.IsOffline);
        Assert.Equal(new[] { true, false }, states);
        Assert.False(finished);
    }

    [Fact]
    public void ServerStart_OnAPortInUse_Throws_AndStaysStopped()
    {
        var taken = new TcpListener(IPAddress.Any, 0);
        taken.Start();
        try
        {
            var server = new SpeedServer();
            bool stateChanged = false;
            server.ServerStateChanged += (running, p) => stateChanged = true;
            // The port is held by another listener, so Start must throw before it raises
            // ServerStateChanged.
            Assert.ThrowsAny<SocketException>(() => server.Start(((IPEndPoint)taken.LocalEndpoint).Port));
            Assert.False(stateChanged);
        }
        finally { taken.Stop(); }
    }

    [Fact]
    public void Session_AverageMaxAndMin()
    {
        var session = new SpeedServerActiveSession("id", 10, 4, "127.0.0.1");
        session.AddBytes(125_000_000);
        session.Finish();
        // 125,000,000 bytes is 1,000 megabits, so the average equals 1000 divided by the elapsed
        // seconds, compared to 6 decimal places.
        Assert.Equal(125_000_000 * 8.0 / (session.ElapsedSeconds * 1_000_000.0), session.AvgMbps, 6);
        // With no samples, peak and lowest report the average.
        Assert.Equal(session.AvgMbps, session.MaxMbps);
        Assert.Equal(session.AvgMbps, session.MinMbps);

        session.RecordInterval(300);
        // A zero interval is not counted as the lowest value, so after 300, 0 and 100 the minimum
        // is 100.
        session.RecordInterval(0);
        session.RecordInterval(100);
        Assert.Equal(300, session.MaxMbps);
        Assert.Equal(100, session.MinMbps);
    }

    [Fact]
    public void ParseAndValidateTarget_Branches()
    {
        // Surrounding spaces are trimmed, and the default port applies when none is given.
        Assert.Equal(("10.0.0.5", 5201, true, ""), SpeedClient.ParseAndValidateTarget(" 10.0.0.5 ", 5201));
        Assert.Equal(("servidor-core", 9000, true, ""), SpeedClient.ParseAndValidateTarget("servidor-core:9000", 5201));
        // A bare IPv6 address is not split at its colons, so it keeps the default port.
        Assert.Equal(("::1", 5201, true, ""), SpeedClient.ParseAndValidateTarget("::1", 5201));
        Assert.False(SpeedClient.ParseAndValidateTarget("   ", 5201).isValid);
        // 70000 is above the largest TCP port, 65535, so the target is rejected.
        Assert.False(SpeedClient.ParseAndValidateTarget("host:70000", 5201).isValid);
        Assert.False(SpeedClient.ParseAndValidateTarget("host:abc", 5201).isValid);
        Assert.False(SpeedClient.ParseAndValidateTarget("bad host!", 5201).isValid);
        Assert.NotEmpty(SpeedClient.ParseAndValidateTarget("", 5201).error);
    }
}
