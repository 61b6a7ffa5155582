namespace TalriZa.Core;
/// <summary>Ein Abschnitt der Platte: Position und Länge im Abbild, gelesen aus <c>Source</c> ab
/// <c>SourceOffset</c>; <c>IsUsed</c> sagt auf Wunsch, welche Bereiche belegt sind.</summary>
public sealed record DiskRegion(string Name, long Offset, long Length,
    IRandomReader Source, long SourceOffset, Func<long, long, bool>? IsUsed = null);

/// <summary>Eine Abbild-Sitzung: Plattengröße, Sektorgrößen, die Regionen der Platte, ihre
/// Partitionen und was am Ende zu schließen ist.</summary>
public sealed class DiskImagingSession : IDisposable
{
    public long DiskSize { get; init; }
    public int SectorSize { get; init; } = 512;      // logischer Sektor des Laufwerks
    public int PhysicalSectorSize { get; init; } = 4096;
    public string Description { get; init; } = "";
    public List<DiskRegion> Regions { get; } = new();
    public List<object> Partitions { get; } = new();
    public List<IDisposable> Cleanup { get; } = new();  // wird am Ende der Sitzung geschlossen
    public void Dispose()
    {
        // In umgekehrter Reihenfolge schließen; Fehler beim Schließen werden übergangen.
        foreach (var d in Enumerable.Reverse(Cleanup))
            try { d.Dispose(); } catch { }
    }
}

/// <summary>Zufalls-Leser auf einer geöffneten Datei (FileStream);
/// kurze Treffer füllt die Schleife aus, die Überlänge am Dateiende liest als Null.</summary>
public sealed class FileRandomReader : IRandomReader, IDisposable
{
    private readonly FileStream _fs;
    /// <summary>
    /// ReadWrite sharing allows reading a file that another process still has open for writing.
    /// </summary>
    public FileRandomReader(string path) => _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
    public void Read(long offset, Span<byte> buffer)
    {
        // Each read seeks from scratch, so calls from several threads on one instance would
        // interfere with each other.
        _fs.Position = offset;
        int done = 0;
        while (done < buffer.Length)
        {
            int n = _fs.Read(buffer[done..]);
            // Reading past end of file fills the rest of the buffer with zeros instead of failing,
            // so regions extending beyond the file read as empty.
            if (n == 0) { buffer[done..].Clear(); return; }
            done += n;
        }
    }
    public void Dispose() => _fs.Dispose();
}

/// <summary>Beschreibung eines Abbilds.</summary>
public sealed class DiskImageInfo
{
    public string File { get; set; } = "";
    public string JobName { get; set; } = "";
    public string Machine { get; set; } = "";
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    public long DiskSize { get; set; }
    public int SectorSize { get; set; }
    public string Disk { get; set; } = "";
    public string Sha256 { get; set; } = "";
    public long StoredBytes { get; set; }
    public List<object> Partitions { get; set; } = new();
    public bool Verified { get; set; }
    // differentielle Abbilder
    public string Parent { get; set; } = "";         // leer bei einem Vollbild
    public bool Encrypted { get; set; }
    public string DataWriteGuid { get; set; } = "";
    public long ChangedBlocks { get; set; }
    public long TotalBlocks { get; set; }
    public bool IsDifferential => Parent.Length > 0;
}
