using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriZa.Core;

/// <summary>Inhaltsverzeichnis einer Datei-Sicherung: am Ziel unter _biubackup/manifest.json, Kopie im Cache.</summary>
public sealed class Manifest
{
    public const string TargetPath = "_biubackup/manifest.json";

    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
    public string Machine { get; set; } = "";
    public BackupMode Mode { get; set; }
    public bool ArchiveMode { get; set; }
    public DateTime UpdatedUtc { get; set; }
    /// <summary>Stempel der Läufe (yyyy-MM-dd_HHmmss).</summary>
    public List<string> Runs { get; set; } = new();
    // Populate keeps the case-insensitive dictionary when reading JSON.
    [JsonObjectCreationHandling(JsonObjectCreationHandling.Populate)]
    public Dictionary<string, FileEntry> Files { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public List<ArchiveInfo> Archives { get; set; } = new();

    /// <summary>Null, wenn auf dem Ziel kein Manifest liegt; eine unlesbare Datei wirft.</summary>
    public static Manifest? LoadFrom(IStorage storage)
    {
        if (!storage.FileExists(TargetPath)) return null;
        using var s = storage.OpenRead(TargetPath);
        return JsonSerializer.Deserialize<Manifest>(s, Json.Options);
    }

    public void SaveTo(IStorage storage)
    {
        using var ms = new MemoryStream(JsonSerializer.SerializeToUtf8Bytes(this, Json.Options));
        storage.Upload(ms, TargetPath, null!, CancellationToken.None);
    }

    private static string CacheFile(string jobId) => Path.Combine(AppPaths.CacheDir, "manifest-" + jobId + ".json");

    public static Manifest? LoadCache(string jobId) => Json.Read<Manifest>(CacheFile(jobId));

    public void SaveCache() => Json.WriteAtomic(CacheFile(JobId), this);
}

/// <summary>Eine Datei im Manifest.</summary>
public sealed class FileEntry
{
    public long Size { get; set; }
    public DateTime MtimeUtc { get; set; }
    /// <summary>SHA-256 (Hex).</summary>
    public string? Hash { get; set; }
    /// <summary>−1 = nicht lesbar.</summary>
    public double Entropy { get; set; } = -1;
    /// <summary>Lauf, der den aktuellen Inhalt gesichert hat.</summary>
    public string Stamp { get; set; } = "";
    public bool Deleted { get; set; }
    public string? DeletedStamp { get; set; }
    /// <summary>Archiv mit dem aktuellen Inhalt; null im Live-Betrieb.</summary>
    public string? Archive { get; set; }
    /// <summary>Ältere Fassungen, älteste zuerst.</summary>
    public List<VersionRef> Versions { get; set; } = new();
}

/// <summary>Ältere Fassung einer Datei: liegt unter Versionen/&lt;Stamp&gt;/… oder im Archiv.</summary>
public sealed class VersionRef
{
    /// <summary>Lauf, der diese Fassung ersetzt oder gelöscht hat.</summary>
    public string Stamp { get; set; } = "";
    /// <summary>Lauf, der diese Fassung gesichert hat.</summary>
    public string? FromStamp { get; set; }
    public long Size { get; set; }
    public DateTime MtimeUtc { get; set; }
    public string? Archive { get; set; }
    /// <summary>Letzter Stand vor dem Löschen.</summary>
    public bool BeforeDelete { get; set; }
}

/// <summary>Ein ZIP-Archiv der Kette.</summary>
public sealed class ArchiveInfo
{
    public string Name { get; set; } = "";
    public string Stamp { get; set; } = "";
    public bool Full { get; set; }
    /// <summary>Stempel des Komplett-Archivs der Kette.</summary>
    public string ChainId { get; set; } = "";
    public int Parts { get; set; }
    public long Bytes { get; set; }
    public int Files { get; set; }
    public bool Encrypted { get; set; }
    public string Folder { get; set; } = "";
}
