using System.Diagnostics;
using System.Net.Sockets;
using NetDetect.Models;

namespace NetDetect.Services;

/// <summary>
/// TCP throughput test against a NetDetect SpeedServer (its line protocol): one control
/// connection and parallel data connections that upload for the chosen duration. Events are
/// raised on pool threads; every test ends with TestCompleted.
/// </summary>
public class SpeedClient
{
    private const int ConnectTimeoutMs = 5000;

    public event Action<string, int, int>? TestStarted;
    public event Action<int, double, string>? ProgressTick;
    public event Action<SpeedTestResult>? TestCompleted;

    private CancellationTokenSource? _cts;

    public bool IsRunning { get; private set; }

    public void CancelTest() => _cts?.Cancel();

    /// <summary>
    /// Accepts "host" (then the default port is used) or "host:port". An address with more than
    /// one ':' is taken as a bare IPv6 host.
    /// </summary>
    public static (string host, int port, bool isValid, string error) ParseAndValidateTarget(string input, int defaultPort)
    {
        string text = (input ?? string.Empty).Trim();
        if (text.Length == 0)
            return (string.Empty, defaultPort, false, "Informe o IP ou nome do servidor de teste (ex.: 192.168.0.10 ou 192.168.0.10:5201).");

        string host = text;
        int port = defaultPort;
        int colon = text.LastIndexOf(':');
        if (colon >= 0 && text.IndexOf(':') == colon)
        {
            host = text.Substring(0, colon).Trim();
            if (!int.TryParse(text.Substring(colon + 1).Trim(), out port) || port < 1 || port > 65535)
                return (host, defaultPort, false, $"Porta inválida em \"{text}\". Use um número entre 1 e 65535.");
        }

        if (Uri.CheckHostName(host) == UriHostNameType.Unknown)
            return (host, port, false, $"Endereço do servidor inválido: \"{host}\".");

        return (host, port, true, string.Empty);
    }

    public async Task RunTestAsync(string input, int duration, int threads, int port)
    {
        var (host, targetPort, isValid, error) = ParseAndValidateTarget(input, port);
        var config = new SpeedTestConfig { TargetHost = host, TargetPort = targetPort, DurationSeconds = duration, ParallelThreads = threads };
        var result = new SpeedTestResult { ServerHost = host, ServerPort = targetPort, DurationSeconds = duration, ParallelThreads = threads };

        IsRunning = true;
        _cts = new CancellationTokenSource();
        try
        {
            TestStarted?.Invoke($"{host}:{targetPort}", duration, threads);
            if (isValid)
                await RunCoreAsync(config, result, _cts.Token);
            else
                result.StatusMessage = error;
        }
        finally
        {
            IsRunning = false;
            TestCompleted?.Invoke(result);
        }
    }

    private async Task RunCoreAsync(SpeedTestConfig config, SpeedTestResult result, CancellationToken token)
    {
        string target = $"{config.TargetHost}:{config.TargetPort}";
        var clients = new List<TcpClient>();
        // Cancelling closes every socket, which also ends a connect or a write that is waiting.
        using var closeOnCancel = token.Register(() => { lock (clients) clients.ForEach(c => c.Close()); });

        NetworkStream control;
        try
        {
            control = (await ConnectAsync(config, clients)).GetStream();
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            result.IsOffline = true;
            result.StatusMessage = ex is TimeoutException
                ? $"Servidor {target} não respondeu em {ConnectTimeoutMs / 1000}s."
                : $"Servidor {target} inalcançável: {ex.Message}";
            return;
        }
        catch
        {
            result.StatusMessage = "Teste cancelado pelo usuário.";
            return;
        }

        try
        {
            string sessionId = Guid.NewGuid().ToString("N");
            await SpeedServer.WriteLineAsync(control, $"CTRL {sessionId} {config.DurationSeconds} {config.ParallelThreads}");
            if (await SpeedServer.ReadLineAsync(control) != "OK")
            {
                result.StatusMessage = $"{target} não respondeu como servidor de teste NetDetect.";
                return;
            }

            var streams = new List<NetworkStream>();
            for (int i = 0; i < config.ParallelThreads; i++)
            {
                var data = (await ConnectAsync(config, clients)).GetStream();
                await SpeedServer.WriteLineAsync(data, $"DATA {sessionId}");
                streams.Add(data);
            }

            long totalBytes = 0;
            var clock = Stopwatch.StartNew();
            var deadline = TimeSpan.FromSeconds(config.DurationSeconds);
            var upload = Task.WhenAll(streams.Select(stream => Task.Run(async () =>
            {
                var buffer = new byte[config.BufferSizeBytes];
                while (clock.Elapsed < deadline && !token.IsCancellationRequested)
                {
                    await stream.WriteAsync(buffer, 0, buffer.Length);
                    Interlocked.Add(ref totalBytes, buffer.Length);
                }
            })));

            var samples = new List<double>();
            long lastBytes = 0;
            double lastSeconds = 0;
            while (await Task.WhenAny(upload, Task.Delay(1000)) != upload)
            {
                long bytes = Interlocked.Read(ref totalBytes);
                double seconds = clock.Elapsed.TotalSeconds;
                double mbps = (bytes - lastBytes) * 8.0 / ((seconds - lastSeconds) * 1_000_000.0);
                lastBytes = bytes;
                lastSeconds = seconds;
                if (mbps > 0) samples.Add(mbps);
                int remaining = Math.Max(0, config.DurationSeconds - (int)Math.Round(seconds));
                ProgressTick?.Invoke(remaining, mbps, $"Enviando dados para {target}: {remaining}s restantes ({config.ParallelThreads} threads)");
            }
            await upload;
            token.ThrowIfCancellationRequested();
            clock.Stop();
            await SpeedServer.WriteLineAsync(control, "FIM");

            result.TotalBytesTransferred = totalBytes;
            result.TotalElapsedSeconds = clock.Elapsed.TotalSeconds;
            result.BandwidthMbps = totalBytes * 8.0 / (result.TotalElapsedSeconds * 1_000_000.0);
            result.MaxBandwidthMbps = samples.Count > 0 ? samples.Max() : result.BandwidthMbps;
            result.MinBandwidthMbps = samples.Count > 0 ? samples.Min() : result.BandwidthMbps;
            result.BandwidthFormatted = SpeedTestResult.FormatBandwidth(result.BandwidthMbps);
            result.MaxBandwidthFormatted = SpeedTestResult.FormatBandwidth(result.MaxBandwidthMbps);
            result.MinBandwidthFormatted = SpeedTestResult.FormatBandwidth(result.MinBandwidthMbps);
            result.StatusMessage = $"Teste concluído: {result.BandwidthFormatted} em {result.TotalElapsedSeconds:0.0}s com {config.ParallelThreads} threads.";
            result.Success = true;
        }
        catch (Exception ex)
        {
            result.StatusMessage = token.IsCancellationRequested
                ? "Teste cancelado pelo usuário."
                : $"Conexão com {target} perdida durante o teste: {ex.Message}";
        }
        finally
        {
            lock (clients) clients.ForEach(c => c.Close());
        }
    }

    /// <summary>
    /// Opens one connection, tracked in clients so it is closed at the end or on cancel; throws
    /// TimeoutException when the server does not answer in time.
    /// </summary>
    private static async Task<TcpClient> ConnectAsync(SpeedTestConfig config, List<TcpClient> clients)
    {
        var client = new TcpClient { SendBufferSize = config.BufferSizeBytes };
        lock (clients) clients.Add(client);
        var connect = client.ConnectAsync(config.TargetHost, config.TargetPort);
        if (await Task.WhenAny(connect, Task.Delay(ConnectTimeoutMs)) != connect)
        {
            client.Close();
            throw new TimeoutException();
        }
        await connect;
        return client;
    }
}
