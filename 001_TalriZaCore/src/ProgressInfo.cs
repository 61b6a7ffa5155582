namespace TalriZa.Core;

/// <summary>Live-Fortschritt eines laufenden Backups.</summary>
public sealed class ProgressInfo
{
    public string JobId { get; set; } = "";
    public string JobName { get; set; } = "";
    public string Phase { get; set; } = "";
    /// <summary>Teilschritt, z. B. "Hochladen".</summary>
    public string Stage { get; set; } = "";
    public string CurrentFile { get; set; } = "";
    /// <summary>true: kein messbarer Fortschritt.</summary>
    public bool Busy { get; set; }
    public long BytesDone { get; set; }
    public long BytesTotal { get; set; }
    public int FilesDone { get; set; }
    public int FilesTotal { get; set; }
    public double MBps { get; set; }

    /// <summary>While Busy, no real measure exists, so 0 percent is shown.</summary>
    public double Percent => Busy ? 0 : (BytesTotal <= 0 ? 0 : Math.Min(100.0, BytesDone * 100.0 / BytesTotal));

    /// <summary>Geschätzte Restzeit in Sekunden; null solange Geschwindigkeit (noch) unbekannt ist.</summary>
    public double? RemainingSeconds => !Busy && MBps > 0.01 && BytesTotal > BytesDone && BytesDone > 0
        ? (BytesTotal - BytesDone) / (MBps * 1048576.0) : null;
}
