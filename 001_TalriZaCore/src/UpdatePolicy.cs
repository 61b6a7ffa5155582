namespace TalriZa.Core;

/// Wann darf die App im Hintergrund installieren. Reine Regeln ohne Uhr und ohne Dateisystem,
/// damit sie ohne Windows-Dienst prüfbar bleiben.
public static class UpdatePolicy
{
    /// Nachtfenster, Beginn eingeschlossen, Ende ausgeschlossen: 01:00 bis unter 05:00 Uhr Ortszeit.
    public const int NightFrom = 1;
    public const int NightTo = 5;

    /// In diesem Abstand vor einem anstehenden Backup wird nicht neu gestartet.
    public const int QuietBeforeJobMinutes = 10;

    /// Tagsüber muss der PC so viele Minuten ohne Mausbewegen und Eingabe gewesen sein.
    public const int DayIdleMinutes = 20;

    /// Liegt die Ortszeit im Nachtfenster?
    public static bool IsNight(DateTime local) => local.Hour >= NightFrom && local.Hour < NightTo;

    /// "" heißt: jetzt darf installiert werden. Sonst der Grund, so wie er im Protokoll und
    /// auf der Zeile „Nächste Prüfung" stehen soll.
    /// Ein nicht leeres <paramref name="busy"/> wird selbst als Grund zurückgegeben.
    public static string WhyNot(bool auto, DateTime local, bool available,
        string busy, DateTime? nextJobLocal, double unusedMinutes)
    {
        if (!auto) return "Updates nur auf Nachfrage";
        if (!available) return "kein Update";
        if (busy.Length > 0) return busy;
        // Only a job still ahead within 10 minutes blocks. Example: 01:56 with a job at 02:05 is 9
        // minutes, so it blocks. A job due now or in the past does not.
        if (nextJobLocal is { } next && next > local && (next - local).TotalMinutes < QuietBeforeJobMinutes)
            return "gleich startet ein Backup";
        // Inside the night window the idle time is not checked.
        if (!IsNight(local) && unusedMinutes < DayIdleMinutes) return "PC wird gerade benutzt";
        return "";
    }
}
