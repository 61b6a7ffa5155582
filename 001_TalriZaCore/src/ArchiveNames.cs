using System.IO.Compression;

namespace TalriZa.Core;

/// <summary>
/// Dateinamen, Ordner und Kompressionsgrad für Backup-Archive.
///
/// Format: Art_Stempel.zip (zusätzlich .biuenc bei Verschlüsselung).
///   • Art: "Komplett" oder "Aenderung".
///   • Stempel: vom Aufrufer geliefert.
///
/// NONE = nur Speichern (für bereits komprimierte Daten wie JPG/MP4).
/// </summary>
public static class ArchiveNames
{
    /// <summary>
    /// Art des Archivs im Namen:
    ///   Komplett, die komplette Sicherung; Aenderung, alles Geänderte seit der letzten.
    /// </summary>
    public static string For(string stamp, bool encrypted, bool full)
        => (full ? "Komplett" : "Aenderung") + "_" + stamp + ".zip" + (encrypted ? ".biuenc" : "");

    /// <summary>Archivart ⇒ Upload-Ordner.</summary>
    public static string Folder(bool full) => full ? "Archive/Komplett" : "Archive/Aenderungen";

    /// <summary>
    /// Unknown kinds, including the default, map to Optimal.
    /// </summary>
    public static CompressionLevel Level(CompressionKind k) => k switch
    {
        CompressionKind.None    => CompressionLevel.NoCompression,
        CompressionKind.Fast    => CompressionLevel.Fastest,
        CompressionKind.Maximum => CompressionLevel.SmallestSize,
        _                       => CompressionLevel.Optimal,
    };
}
