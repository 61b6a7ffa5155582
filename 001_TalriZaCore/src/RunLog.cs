/*
 * Writes each backup run as one JSON line into a file for its UTC month, chosen from the run's own
 * StartUtc rather than the current time. Recent reads every month file whose path sorts at or
 * after the file of the range start, skips lines that fail to parse, then filters by start time
 * and job. Cleanup deletes whole month files that lie before the retention month. Append and the
 * read in Recent share one lock, so within this instance a read does not overlap a write.
 */
using System.Globalization;
using System.Text.Json;

namespace TalriZa.Core;

/// <summary>Protokoll aller Läufe: je Monat eine Datei protokoll-yyyy-MM.jsonl, ein Lauf je Zeile.</summary>
public sealed class RunLog(string? dir = null)
{
    private readonly string _dir = dir ?? AppPaths.LogDir;
    private readonly object _lock = new();

    /// <summary>
    /// The zero-padded yyyy-MM stamp makes ordinal path order equal month order, which Recent and
    /// Cleanup rely on when they compare paths as strings. For example, month 09 sorts before month
    /// 10.
    /// </summary>
    private string FileFor(DateTime utc) => Path.Combine(_dir, "protokoll-" + utc.ToString("yyyy-MM", CultureInfo.InvariantCulture) + ".jsonl");

    public void Append(RunRecord rec)
    {
        string line = JsonSerializer.Serialize(rec, Json.Compact) + "\n";
        lock (_lock)
        {
            Directory.CreateDirectory(_dir);
            File.AppendAllText(FileFor(rec.StartUtc), line);
        }
    }

    /// <summary>Läufe der letzten <paramref name="days"/> Tage, neueste zuerst.</summary>
    public IEnumerable<RunRecord> Recent(int days, string? jobId = null)
    {
        var from = DateTime.UtcNow.AddDays(-days);
        var list = new List<RunRecord>();
        foreach (var f in MonthFiles().Where(f => string.CompareOrdinal(f, FileFor(from)) >= 0))
        {
            string text;
            // Sharing ReadWrite lets the file be read while a run is appended.
            lock (_lock)
                using (var r = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete)))
                    text = r.ReadToEnd();
            foreach (var line in text.Split('\n', StringSplitOptions.RemoveEmptyEntries))
            {
                RunRecord? rec;
                try { rec = JsonSerializer.Deserialize<RunRecord>(line, Json.Compact); } catch { continue; }   // kaputte Zeile überspringen
                if (rec != null && rec.StartUtc >= from && (jobId == null || rec.JobId == jobId)) list.Add(rec);
            }
        }
        return list.OrderByDescending(r => r.StartUtc).ToList();
    }

    /// <summary>Löscht Monatsdateien, die ganz vor der Aufbewahrungszeit liegen.</summary>
    public void Cleanup(int retentionDays)
    {
        // A file is kept when its month is the retention month or later. The file for the month
        // that lies retentionDays back stays even if most of its runs are older, and Recent
        // filters those runs out by time.
        string keep = FileFor(DateTime.UtcNow.AddDays(-retentionDays));
        foreach (var f in MonthFiles().Where(f => string.CompareOrdinal(f, keep) < 0))
            File.Delete(f);
    }

    private IEnumerable<string> MonthFiles() =>
        Directory.Exists(_dir) ? Directory.GetFiles(_dir, "protokoll-*.jsonl") : [];
}
