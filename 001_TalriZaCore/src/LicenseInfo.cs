/*
 * Immutable snapshot of the license: state, key, seat count, series, trial window and days left,
 * from which it derives whether backup and restore may run, a short label for the settings page
 * and the explanation shown when they are blocked.
 */
using System;

namespace TalriZa.Core;

/// <summary>
/// As a record, two instances are equal only when all eight constructor values match, DaysLeft and
/// Message included.
/// </summary>
public sealed record LicenseInfo(
    LicenseState State,
    string? Key,          // DALNOZO-XXXX-XXXX-XXXX-XX, bei Testzeit null
    int Seats,            // gekaufte PCs; 0 = Testzeit/ungültig
    int Generation,       // welche Serie zuletzt einen Key bekam (1, 2, …)
    DateTime TrialStartUtc,
    DateTime TrialEndUtc,
    int DaysLeft,
    string Message)
{
    /// <summary>
    /// Only Trial and Active allow running; Expired, Blocked, Ended and any other state give false.
    /// </summary>
    public bool CanRun => State is LicenseState.Trial or LicenseState.Active;

    /// <summary>Anzeige in den Einstellungen.</summary>
    public string Short => State switch
    {
        LicenseState.Trial => DaysLeft == 1 ? "noch 1 Tag" : $"noch {DaysLeft} Tage",
        LicenseState.Active => $"{Key} · {Seats} PC{(Seats == 1 ? "" : "s")}",
        _ => Message
    };

    /// <summary>Text, wenn Backups/Wiederherstellen gesperrt sind.</summary>
    public string BlockedText => State switch
    {
        LicenseState.Expired => "Die 60-tägige Testzeit von DALNOZO-Backup ist abgelaufen. " +
                                "Backups und Wiederherstellen sind erst wieder möglich, " +
                                "wenn das Programm mit einem Key aktiviert ist (Einstellungen › Lizenz).",
        LicenseState.Blocked => "Der Lizenz-Key dieses PCs wurde gesperrt. " +
                                "Bitte bei TalriZa melden: service@vendor.example · 0123 / 4567890.",
        LicenseState.Ended => Message + " Backups und Wiederherstellen sind erst wieder möglich, " +
                              "wenn das Programm mit einem Key aktiviert ist (Einstellungen › Lizenz).",
        _ => ""
    };
}
