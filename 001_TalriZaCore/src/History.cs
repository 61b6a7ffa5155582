namespace TalriZa.Core;

/// <summary>Eintrag aus einer Momentaufnahme, innerhalb der Ansicht.</summary>
public sealed class AtItem
{
    public string Rel { get; set; } = "";
    public long Size { get; set; }
    public DateTime MtimeUtc { get; set; }
    /// <summary>Fehlt er im neueren Bestand? – dann wurde er hier gelöscht.</summary>
    public bool DeletedSince { get; set; }
    /// <summary>
    /// Set when this entry comes from an older snapshot than the one viewed.
    /// </summary>
    public bool Older { get; set; }
}

/// <summary>Ein Bestand in der Versionen-Zeitleiste.</summary>
public sealed class VersionItem
{
    /// <summary>
    /// Identifies the snapshot. It has no default, so it may be null until set.
    /// </summary>
    public string Stamp { get; set; }
    public string Label { get; set; } = "";
    public string Note { get; set; } = "";
    public long Size { get; set; }
    public DateTime MtimeUtc { get; set; }
}
