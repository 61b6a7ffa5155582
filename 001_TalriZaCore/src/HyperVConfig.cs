namespace TalriZa.Core;

/// <summary>
/// Einstellungen fuer die Sicherung von Hyper-V-Maschinen (VM-IDs, Namen, Konsistenz).
/// </summary>
public sealed class HyperVConfig
{
    /// <summary>
    /// VmIds and VmNames are independent lists; nothing here keeps them aligned.
    /// </summary>
    public bool Enabled { get; set; }
    public List<string> VmIds { get; set; } = new();
    public List<string> VmNames { get; set; } = new();
    /// <summary>true = konsistent (gespeicherter Zustand); false = crashkonsistent (live).</summary>
    public bool Consistent { get; set; } = true;
}
