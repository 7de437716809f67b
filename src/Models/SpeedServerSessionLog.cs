/*
 * Records one finished speed-server session: the client, the requested duration and thread count,
 * and the average, maximum and minimum bandwidth, whose display strings are computed on each read
 * through SpeedTestResult.FormatBandwidth.
 */
namespace NetDetect.Models;

public class SpeedServerSessionLog
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string ClientEndpoint { get; set; } = string.Empty;
    public int DurationSeconds { get; set; } = 15;
    public int ParallelThreads { get; set; } = 4;

    public double AvgBandwidthMbps { get; set; }
    public string AvgFormatted => SpeedTestResult.FormatBandwidth(AvgBandwidthMbps);

    public double MaxBandwidthMbps { get; set; }
    public string MaxFormatted => SpeedTestResult.FormatBandwidth(MaxBandwidthMbps);

    public double MinBandwidthMbps { get; set; }
    public string MinFormatted => SpeedTestResult.FormatBandwidth(MinBandwidthMbps);
}
