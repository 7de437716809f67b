/*
 * SpeedTestConfig carries the parameters for a bandwidth test: target host and port, duration,
 * parallel stream count and buffer size. SpeedTestResult carries the outcome as raw and
 * preformatted figures. Its two static formatters turn a megabit-per-second value into display
 * text and are shared with other models.
 */
namespace NetDetect.Models;

public class SpeedTestConfig
{
    public string TargetHost { get; set; } = "127.0.0.1";
    public int TargetPort { get; set; } = 5201;
    public int DurationSeconds { get; set; } = 15;
    public int ParallelThreads { get; set; } = 4;
    public int BufferSizeBytes { get; set; } = 131072;
}

public class SpeedTestResult
{
    public bool Success { get; set; }
    public bool IsOffline { get; set; }

    public string ServerHost { get; set; } = string.Empty;
    public int ServerPort { get; set; } = 5201;
    public int DurationSeconds { get; set; } = 15;
    public int ParallelThreads { get; set; } = 4;

    public long TotalBytesTransferred { get; set; }
    public double TotalElapsedSeconds { get; set; }

    public double BandwidthMbps { get; set; }
    public string BandwidthFormatted { get; set; } = "---";

    public double MaxBandwidthMbps { get; set; }
    public string MaxBandwidthFormatted { get; set; } = "---";

    public double MinBandwidthMbps { get; set; }
    public string MinBandwidthFormatted { get; set; } = "---";

    public string StatusMessage { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>
    /// Zero and negative values render as "0 Mbps". From 1000 up, the Gbps figure gets up to two
    /// decimals with the Mbps value in parentheses, e.g. 1234.56 gives "1.23 Gbps (1234.6 Mbps)".
    /// Below 1000, 94.37 gives "94.4 Mbps". Digits follow the current culture's decimal separator.
    /// </summary>
    public static string FormatBandwidth(double mbps)
    {
        if (mbps <= 0) return "0 Mbps";
        if (mbps >= 1000.0)
        {
            double gbps = mbps / 1000.0;
            return $"{gbps:0.##} Gbps ({mbps:0.#} Mbps)";
        }
        return $"{mbps:0.#} Mbps";
    }

    /// <summary>
    /// Uses the same thresholds as FormatBandwidth but omits the Mbps detail, so 1234.56 gives
    /// "1.23 Gbps".
    /// </summary>
    public static string FormatBandwidthShort(double mbps)
    {
        if (mbps <= 0) return "0 Mbps";
        if (mbps >= 1000.0)
        {
            double gbps = mbps / 1000.0;
            return $"{gbps:0.##} Gbps";
        }
        return $"{mbps:0.#} Mbps";
    }
}
