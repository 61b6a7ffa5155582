namespace TalriZa.Core;

/// <summary>
/// Ein gefundener Bereich für den Ersteinrichtungs-Vorschlag:
/// Kategorie, Name, Pfad, Beleg in Klartext, Empfehlung.
/// </summary>
public sealed record FoundItem(
    string Category,          // z.B. "Benutzerprofile", "Steam-Spiel", "Netzlaufwerk"
    string Name,              // z.B. "The Witcher 3"
    string Path,              // konkreter Vorschlagspfad
    string Note,              // "viele Savegame-Dateien", "45 GB belegt"
    bool Recommended,
    long? Size,               // belegter Speicherplatz in Byte
    bool SizeMore = false,    // true: mehr, als im Zeitlimit zählbar war (»mehr als …«)
    string Action = "");      // was aus der Sicherung wird
