/*
 * Holds one point-in-time picture of a network adapter: its identity, carrier state, link speed,
 * IP configuration and the results of a bandwidth test, each paired with a display string. The raw
 * values are settable, and several formatted properties are computed from them on read, falling
 * back to fixed placeholder text when the value is null or empty. Other display strings, such as
 * those for carrier, speed and bandwidth, are stored separately. Nothing here keeps them in step,
 * so they must be set alongside their raw values.
 */
using System.Net;

namespace NetDetect.Models;

public enum CarrierState
{
    NoCarrier,
    CarrierUp,
    Negotiating
}

public class NetworkInfoSnapshot
{
    public string AdapterId { get; set; } = string.Empty;
    public string AdapterName { get; set; } = string.Empty;
    public string AdapterDescription { get; set; } = string.Empty;
    public string MacAddress { get; set; } = string.Empty;
    public string InterfaceType { get; set; } = string.Empty;
    public bool IsPhysical { get; set; } = true;
    public bool IsHyperV { get; set; }

    public CarrierState Carrier { get; set; } = CarrierState.NoCarrier;
    public string CarrierDescription { get; set; } = "NO CARRIER (DESCONECTADO)";

    public long SpeedBps { get; set; } = 0;
    public string SpeedFormatted { get; set; } = "Sem Link";

    public IPAddress? IpAddress { get; set; }
    public string IpAddressString => IpAddress?.ToString() ?? "Sem IP";

    public IPAddress? SubnetMask { get; set; }
    public int CidrPrefix { get; set; }
    public string SubnetMaskFormatted => SubnetMask != null ? $"{SubnetMask}  (/{CidrPrefix})" : "N/A";

    public IPAddress? Gateway { get; set; }
    public string GatewayFormatted => Gateway?.ToString() ?? "Nenhum";

    public IPAddress? DhcpServer { get; set; }
    public string DhcpServerFormatted => DhcpServer?.ToString() ?? "Estático / Desconhecido";

    public List<IPAddress> DnsServers { get; set; } = new();
    /// <summary>
    /// DnsServers must not be null, since Count is read directly; an empty list yields the
    /// placeholder text.
    /// </summary>
    public string DnsServersFormatted => DnsServers.Count > 0 ? string.Join(", ", DnsServers.Select(d => d.ToString())) : "Nenhum";

    public bool HasValidIp => IpAddress != null && !IpAddress.ToString().StartsWith("169.254.") && !IpAddress.Equals(IPAddress.Any) && !IpAddress.Equals(IPAddress.None);
    public DateTime? LinkConnectedSince { get; set; }
    public TimeSpan LinkUptime { get; set; } = TimeSpan.Zero;

    public string IPerfServer { get; set; } = string.Empty;
    public int SpeedDuration { get; set; } = 15;
    public int SpeedThreads { get; set; } = 4;

    public double IPerfBandwidthMbps { get; set; }
    public string IPerfBandwidthFormatted { get; set; } = "Não executado";

    public double IPerfMaxMbps { get; set; }
    public string IPerfMaxFormatted { get; set; } = "---";

    public double IPerfMinMbps { get; set; }
    public string IPerfMinFormatted { get; set; } = "---";

    public string IPerfStatus { get; set; } = string.Empty;

    /// <summary>
    /// Filled from local time when the object is constructed, not when its fields are later
    /// populated.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;
}
