namespace TalriZa.Core;

/// <summary>Ein Eintrag beim Navigieren: Datei oder Ordner.</summary>
public sealed class BrowseItem
{
    public string Name { get; set; } = "";
    /// <summary>URL-sichere relative Kennung (Dateien: Blob-Schlüssel, Ordner: Präfix mit "/").</summary>
    public string Key { get; set; } = "";
    public bool IsFolder { get; set; }
    public long Size { get; set; }
    public DateTime? MtimeUtc { get; set; }
    /// <summary>
    /// Marks an entry that no longer exists in the source but is still kept in the backup.
    /// </summary>
    public bool Deleted { get; set; }
    public int Versions { get; set; }
}
