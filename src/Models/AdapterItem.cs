using System.Net.NetworkInformation;

namespace NetDetect.Models;

/// <summary>
/// One adapter in the selection combo; ToString is the text the combo shows.
/// </summary>
public class AdapterItem
{
    public string Id { get; set; } = string.Empty;
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    public NetworkInterfaceType InterfaceType { get; set; }
    public OperationalStatus Status { get; set; }
    public bool IsPhysical { get; set; } = true;
    public bool IsHyperV { get; set; }

    public override string ToString()
    {
        string state = Status == OperationalStatus.Up ? "🟢" : "⚪";
        return $"{state} {Name} ({Description})";
    }
}
