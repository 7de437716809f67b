/*
 * Runs a TCP throughput server: an accept loop hands each connection to its own task, which reads
 * the first line and either runs a session over a control connection or adds a data connection's
 * bytes to the session it names. Live sessions sit in a shared concurrent dictionary keyed by the
 * client's session ID, from the CTRL line until the control connection ends or Stop clears them. A
 * sampler task reports each session's rate about once a second. When the control connection ends,
 * a summary log is raised.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;
using NetDetect.Models;

namespace NetDetect.Services;

/// <summary>
/// Built-in throughput test server. Wire protocol, one text line per step:
/// control connection: client sends "CTRL &lt;sessionId&gt; &lt;duration&gt; &lt;threads&gt;", server answers "OK",
/// and the client sends "FIM" when its upload time is over;
/// data connections: client sends "DATA &lt;sessionId&gt;", then uploads raw bytes until it closes.
/// Events are raised on pool threads.
/// </summary>
public class SpeedServer : IDisposable
{
    public event Action<bool, int>? ServerStateChanged;
    public event Action<string, int, int>? ClientConnected;
    public event Action<double, int>? ProgressTick;
    public event Action<SpeedServerSessionLog>? TestFinished;
    public event Action<string>? LogMessage;

    /// <summary>
    /// Data connections find their session here, so a DATA line whose ID has no entry is refused.
    /// </summary>
    private readonly ConcurrentDictionary<string, SpeedServerActiveSession> _sessions = new();
    /// <summary>
    /// Non-null while running; Start and Stop use it as the running flag.
    /// </summary>
    private TcpListener? _listener;
    private int _port;

    /// <summary>
    /// Listens on every address; throws when the port cannot be bound (for example, in use).
    /// </summary>
    public void Start(int port)
    {
        // A second Start while running is ignored, even with a different port.
        if (_listener != null) return;
        var listener = new TcpListener(IPAddress.Any, port);
        // A failed bind throws here, before any field is set, so the server stays stopped.
        listener.Start();
        _listener = listener;
        _port = port;
        // The loop gets this listener directly; Stop's listener.Stop makes its pending accept
        // throw, which ends the loop.
        _ = Task.Run(() => AcceptLoop(listener));
        ServerStateChanged?.Invoke(true, port);
        LogMessage?.Invoke($"Servidor de vazão iniciado na porta TCP {port} (todas as interfaces).");
    }

    public void Stop()
    {
        var listener = _listener;
        if (listener == null) return;
        // Clearing the field before stopping lets a later Start bind a new listener.
        _listener = null;
        listener.Stop();
        foreach (var session in _sessions.Values)
        {
            session.Cancel();
            LogMessage?.Invoke($"Sessão de {session.ClientEndpoint} cancelada: servidor parado.");
        }
        // After clearing, DATA lines naming the cancelled sessions are refused.
        _sessions.Clear();
        ServerStateChanged?.Invoke(false, _port);
        LogMessage?.Invoke("Servidor parado.");
    }

    public void Dispose() => Stop();

    private async Task AcceptLoop(TcpListener listener)
    {
        while (true)
        {
            TcpClient client;
            try { client = await listener.AcceptTcpClientAsync(); }
            catch { return; } // the listener was stopped
            // Each connection runs on its own task, so a slow client does not hold up accepting
            // others.
            _ = Task.Run(() => HandleConnection(client));
        }
    }

    private async Task HandleConnection(TcpClient client)
    {
        // Only the address is kept, so ClientEndpoint holds no port.
        string clientIp = ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString();
        try
        {
            var stream = client.GetStream();
            // A stream that closes at once gives null, read as an empty line; that splits to one
            // part and falls to the refusal branch.
            string[] parts = (await ReadLineAsync(stream) ?? string.Empty).Split(' ');
            // Example: "CTRL abc 15 4" starts session abc for 15 seconds with 4 threads.
            if (parts.Length == 4 && parts[0] == "CTRL" && int.TryParse(parts[2], out int duration) && int.TryParse(parts[3], out int threads))
            {
                // Awaited, so the control socket stays open until the session ends and finally
                // closes it.
                await RunSession(new SpeedServerActiveSession(parts[1], duration, threads, clientIp), client, stream);
            }
            else if (parts.Length == 2 && parts[0] == "DATA" && _sessions.TryGetValue(parts[1], out var session))
            {
                session.RegisterDataStream(client.Client);
                // 128 KiB per read; the total is counted through AddBytes.
                var buffer = new byte[131072];
                int read;
                while ((read = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                    session.AddBytes(read);
            }
            else
            {
                LogMessage?.Invoke($"Conexão de {clientIp} recusada: não é um cliente NetDetect.");
            }
        }
        catch { } // a data connection closed by its client or by Stop
        finally { client.Close(); }
    }

    private async Task RunSession(SpeedServerActiveSession session, TcpClient control, NetworkStream stream)
    {
        // The indexer replaces any live session that has the same ID.
        _sessions[session.SessionId] = session;
        // Registered so that Stop's Cancel also closes the control connection that waits below.
        session.RegisterDataStream(control.Client);
        ClientConnected?.Invoke(session.ClientEndpoint, session.ParallelThreads, session.DurationSeconds);
        LogMessage?.Invoke($"Cliente {session.ClientEndpoint} conectado: {session.DurationSeconds}s, {session.ParallelThreads} threads.");
        // The sampler runs on its own and stops once the session is finished.
        _ = Task.Run(() => SampleEachSecond(session));

        string? line = null;
        try
        {
            await WriteLineAsync(stream, "OK");
            // Blocks until the client's next line, normally FIM after its upload; meanwhile bytes
            // arrive over the data connections.
            line = await ReadLineAsync(stream);
        }
        catch { }
        if (session.IsFinished) return; // cancelled by Stop

        // Removed first, so later DATA lines for this ID are refused.
        _sessions.TryRemove(session.SessionId, out _);
        // Any other line, or the end of the stream, counts as an aborted test, but the summary is
        // still reported.
        if (line == "FIM")
        {
            session.Finish();
            LogMessage?.Invoke($"Teste de {session.ClientEndpoint} concluído.");
        }
        else
        {
            session.Cancel();
            LogMessage?.Invoke($"Cliente {session.ClientEndpoint} encerrou a conexão antes do fim do teste.");
        }

        var log = new SpeedServerSessionLog
        {
            ClientEndpoint = session.ClientEndpoint,
            DurationSeconds = session.DurationSeconds,
            ParallelThreads = session.ParallelThreads,
            AvgBandwidthMbps = session.AvgMbps,
            MaxBandwidthMbps = session.MaxMbps,
            MinBandwidthMbps = session.MinMbps
        };
        LogMessage?.Invoke($"Recebido de {log.ClientEndpoint}: média {log.AvgFormatted}, máx {log.MaxFormatted}, mín {log.MinFormatted}.");
        TestFinished?.Invoke(log);
    }

    private async Task SampleEachSecond(SpeedServerActiveSession session)
    {
        var clock = Stopwatch.StartNew();
        long lastBytes = 0;
        double lastSeconds = 0;
        for (int second = 1; ; second++)
        {
            await Task.Delay(1000);
            if (session.IsFinished) return;
            long bytes = session.TotalBytesReceived;
            double seconds = clock.Elapsed.TotalSeconds;
            // Uses the measured elapsed time rather than assuming one second, since Delay can
            // overrun. Example: 12,500,000 new bytes over 1.0 s gives 12,500,000 × 8 / 1,000,000 =
            // 100 Mbps.
            double mbps = (bytes - lastBytes) * 8.0 / ((seconds - lastSeconds) * 1_000_000.0);
            lastBytes = bytes;
            lastSeconds = seconds;
            session.RecordInterval(mbps);
            ProgressTick?.Invoke(mbps, second);
        }
    }

    /// <summary>
    /// Reads one '\n'-terminated line byte by byte, so no bytes after it are consumed; null at
    /// the end of the stream.
    /// </summary>
    internal static async Task<string?> ReadLineAsync(NetworkStream stream)
    {
        var bytes = new List<byte>();
        var one = new byte[1];
        while (true)
        {
            // If the stream ends mid-line, the partial bytes are dropped and null is returned.
            if (await stream.ReadAsync(one, 0, 1) == 0) return null;
            if (one[0] == (byte)'\n') break;
            bytes.Add(one[0]);
        }
        // Trimming CR accepts CRLF clients too: "FIM\r\n" reads as "FIM".
        return Encoding.ASCII.GetString(bytes.ToArray()).TrimEnd('\r');
    }

    internal static Task WriteLineAsync(NetworkStream stream, string line)
    {
        // Lines end with a bare LF, which ReadLineAsync on the other side splits on.
        var bytes = Encoding.ASCII.GetBytes(line + "\n");
        return stream.WriteAsync(bytes, 0, bytes.Length);
    }
}
