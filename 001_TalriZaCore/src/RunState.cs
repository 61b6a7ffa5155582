/*
 * Holds runtime records kept beside the configuration. RunRecord captures one run with its
 * counters, log lines and outcome. JobState gathers a job's latest status and its histories for
 * throughput, storage, capacity, USB rotation and consistency checks. StorageStats is computed
 * from a Manifest in one of two ways, depending on archive mode, and Total picks the matching sum.
 */
namespace TalriZa.Core;

/// <summary>
/// MBps divides only when Seconds exceeds 0.05, so a zero or tiny duration reports 0 instead of an
/// infinite or inflated rate; 104,857,600 bytes over 10 seconds gives 104,857,600 / 10 / 1,048,576
/// = 10.
/// </summary>
public sealed record RunPoint(DateTime Utc, long Bytes, double Seconds, int Files, string Status)
{
    /// <summary>MB/s aus Bytes und Seconds.</summary>
    public double MBps => Seconds > 0.05 ? Bytes / Seconds / (1024.0 * 1024) : 0;
}

// Ein einzelner Lauf eines Jobs.
public sealed class RunRecord
{
    /// <summary>
    /// Takes the first 12 of the 32 hex digits of a new dash-free GUID; deserialization replaces it
    /// with the stored value.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
    public DateTime StartUtc { get; set; } = DateTime.UtcNow;
    public DateTime? EndUtc { get; set; }
    public RunStatus Status { get; set; }
    public bool CatchUp { get; set; }
    public bool Manual { get; set; }

    public int FilesScanned { get; set; }
    public int FilesCopied { get; set; }
    public int FilesNew { get; set; }
    public int FilesChanged { get; set; }
    public int FilesDeleted { get; set; }
    public int FilesSkipped { get; set; }
    public long BytesCopied { get; set; }
    public int ArchiveParts { get; set; }

    public string Summary { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Fix { get; set; } = "";
    public string ErrorCode { get; set; } = "";
    public string MailInfo { get; set; } = "";
    public List<string> Lines { get; set; } = new();
    public int PreLines { get; set; }

    /// <summary>
    /// Measures up to the current time while EndUtc is null, so an unfinished run reports a
    /// duration that keeps growing.
    /// </summary>
    public TimeSpan Duration => (EndUtc ?? DateTime.UtcNow) - StartUtc;
}

// Aktueller Stand und Verläufe eines Jobs.
public sealed class JobState
{
    public string JobId { get; set; } = "";
    public string DesktopLink { get; set; } = "";
    public string DesktopSig { get; set; } = "";
    public DateTime? LastRunUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
    public RunStatus? LastStatus { get; set; }
    public string LastSummary { get; set; } = "";
    public string LastErrorCode { get; set; } = "";
    public bool Acknowledged { get; set; }

    public DateTime? LastScheduledSlotUtc { get; set; }
    /// <summary>Erkennung beim nächsten Lauf einmal überspringen.</summary>
    public bool SkipDetectionOnce { get; set; }

    /// <summary>Letzter Windows-Systemstart.</summary>
    public DateTime? LastBootUtc { get; set; }

    public DateTime? MarkerUtc { get; set; }

    // Speicherstatistik und Verläufe.
    public StorageStats? Storage { get; set; }
    public List<StoragePoint> StorageHistory { get; set; } = new();
    public List<RunPoint> RunHistory { get; set; } = new();

    // USB-Rotation.
    public Dictionary<string, DateTime> UsbDiskLastUtc { get; set; } = new();
    public Dictionary<string, DateTime> UsbDiskFirstUtc { get; set; } = new();
    public DateTime? RotateNoticeUtc { get; set; }

    // Kapazitätsprognose.
    public List<CapacityPoint> CapacityHistory { get; set; } = new();
    public string CapacityNoticeLevel { get; set; } = "";
    public DateTime? CapacityNoticeUtc { get; set; }

    // Konsistenz-Check.
    public DateTime? CheckLastUtc { get; set; }
    /// <summary>Beginn des aktuellen Prüfdurchlaufs.</summary>
    public DateTime? CheckPassStartUtc { get; set; }
    public string CheckStatus { get; set; } = "";
    public string CheckSummary { get; set; } = "";
    public List<string> CheckProblems { get; set; } = new();
    public string CheckCursor { get; set; } = "";
    /// <summary>Im aktuellen Durchlauf geprüfte Bytes.</summary>
    public long CheckPassBytes { get; set; }
    public List<string> CheckPassProblems { get; set; } = new();
}

// Belegung eines Ziels, aus dem Manifest gemessen.
public sealed class StorageStats
{
    public long Current { get; set; }
    public long Versions { get; set; }
    public long Deleted { get; set; }
    public long Archives { get; set; }
    public long FullArchives { get; set; }
    public long Images { get; set; }
    public int Files { get; set; }
    public int VersionCount { get; set; }
    public int DeletedCount { get; set; }
    public int ArchiveCount { get; set; }
    public int ImageCount { get; set; }
    public int Runs { get; set; }
    public DateTime MeasuredUtc { get; set; }

    /// <summary>
    /// When neither Archives nor Images is positive, adds Current, Versions and Deleted; otherwise
    /// adds only Archives and Images. With Archives 0 and Images 5 GB, Total is 5 GB whatever
    /// Current holds.
    /// </summary>
    public long Total => Archives <= 0 && Images <= 0 ? Current + Versions + Deleted : Archives + Images;

    /// <summary>
    /// Reads the manifest without changing it and stamps MeasuredUtc with the time of the call;
    /// Images and ImageCount are not set here and stay 0.
    /// </summary>
    public static StorageStats FromManifest(Manifest m)
    {
        var stats = new StorageStats { MeasuredUtc = DateTime.UtcNow, Runs = m.Runs.Count };
        // Archive mode fills the archive sums and counts, the live file count and size, and a
        // VersionCount that includes every version. Versions, Deleted and DeletedCount stay 0.
        if (m.ArchiveMode)
        {
            stats.Archives = m.Archives.Sum(a => a.Bytes);
            stats.FullArchives = m.Archives.Where(a => a.Full).Sum(a => a.Bytes);
            stats.ArchiveCount = m.Archives.Count;
            stats.Files = m.Files.Values.Count(f => !f.Deleted);
            stats.VersionCount = m.Files.Values.Sum(f => f.Versions.Count);
            stats.Current = m.Files.Values.Where(f => !f.Deleted).Sum(f => f.Size);
            return stats;
        }

        foreach (var entry in m.Files.Values)
        {
            if (entry.Deleted)
            {
                stats.DeletedCount++;
                stats.Deleted += entry.Size;
            }
            else
            {
                stats.Files++;
                stats.Current += entry.Size;
            }
            // Counts only versions held outside an archive and not flagged BeforeDelete: an entry
            // with three versions, one of them BeforeDelete, adds 2 to VersionCount and only those
            // two sizes to Versions.
            foreach (var version in entry.Versions.Where(x => x.Archive == null && !x.BeforeDelete))
            {
                stats.VersionCount++;
                stats.Versions += version.Size;
            }
        }
        return stats;
    }
}
