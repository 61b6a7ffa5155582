namespace TalriZa.Core;

/// <summary>
/// Automatische Konsistenzprüfung als Jobeinstellung. Sie schreibt nie etwas am Ziel.
/// </summary>
public sealed class ConsistencyConfig
{
    public bool Enabled { get; set; }

    /// <summary>Wie oft eine neue Prüfung beginnt: "weekly" | "daily" | "monthly".</summary>
    public string Interval { get; set; } = "weekly";

    /// <summary>
    /// Vollständige Prüfung (alle Dateien gelesen, alle Archive ganz durchgezogen): belastet ein
    /// entferntes Ziel. Aus = schnelle Prüfung (Vorhandensein + Stichprobe).
    /// </summary>
    public bool Full { get; set; } = true;

    /// <summary>
    /// Every is computed from Interval and is not written to the stored settings.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public TimeSpan Every => Interval switch
    {
        "daily" => TimeSpan.FromDays(1),
        "monthly" => TimeSpan.FromDays(30),
        _ => TimeSpan.FromDays(7),
    };

    public string Describe() => (Interval switch { "daily" => "täglich", "monthly" => "monatlich", _ => "wöchentlich" })
        + (Full ? ", vollständig" : ", schnell");
}

/// <summary>Ergebnis eines Prüfdurchgangs; ein unterbrochener Durchgang wird am Cursor fortgesetzt.</summary>
public sealed class ConsistencyResult
{
    public int Checked { get; set; }
    public int Total { get; set; }
    public long Bytes { get; set; }
    public bool Completed { get; set; }
    /// <summary>Je Mangel eine Zeile, verständlich formuliert.</summary>
    public List<string> Problems { get; set; } = [];
    /// <summary>Wo weitergemacht wird (Dateischlüssel bzw. Archivname bzw. Imagename).</summary>
    public string Cursor { get; set; } = "";
    /// <summary>
    /// Tells which branch produced the result, so the cursor is read as a file key, an archive name
    /// or an image name.
    /// </summary>
    public string Kind { get; set; } = ""; // files | archives | images
}
