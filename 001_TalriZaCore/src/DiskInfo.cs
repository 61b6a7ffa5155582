/*
 * Holds plain data about a physical disk and its partitions, in the form the platform's disk
 * listing returns. Text gives a one-line label for display.
 */
namespace TalriZa.Core;

/// <summary>Eine physische Platte mit ihrer Aufteilung.</summary>
public sealed class DiskInfo
{
    public int Number { get; set; }
    public string Model { get; set; } = "";
    public long Size { get; set; }
    /// <summary>
    /// Both sector sizes stay at 512 unless whoever fills the object sets other values.
    /// </summary>
    public int SectorSize { get; set; } = 512;
    public int PhysicalSectorSize { get; set; } = 512;
    /// <summary>"MBR", "GPT" oder "RAW".</summary>
    public string Style { get; set; } = "RAW";
    public string Bus { get; set; } = "";
    public bool IsSystem { get; set; }
    public bool IsBoot { get; set; }
    public List<PartitionInfo> Partitions { get; set; } = new();

    /// <summary>
    /// The size is formatted by Format.Bytes, giving "Datenträger &lt;Number&gt;: &lt;Model&gt;
    /// (&lt;formatted size&gt;)".
    /// </summary>
    public string Text => $"Datenträger {Number}: {Model} ({Format.Bytes(Size)})";
}

public sealed class PartitionInfo
{
    public int Number { get; set; }
    public long Offset { get; set; }
    public long Size { get; set; }
    /// <summary>"C" ohne Doppelpunkt; "" = kein Laufwerksbuchstabe.</summary>
    public string Letter { get; set; } = "";
    public string FileSystem { get; set; } = "";
    public string Label { get; set; } = "";
    public string Type { get; set; } = "";
}
