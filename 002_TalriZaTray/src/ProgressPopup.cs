namespace TalriZa.Tray;

/// <summary>Fortschrittsfenster für gestartete Backups, Wiederherstellungen und Exporte.</summary>
internal static class ProgressPopup
{
    public sealed record Entry(string Key, string Name, string State, double Percent, string Line);

    public static string Theme { get; set; } = "system";
    private static readonly Popup P = new();

    // Leere Liste: Fenster weg. Sonst wird das offene Fenster an Ort und Stelle neu gezeichnet.
    public static void Set(IReadOnlyList<Entry> entries, Action onClose, Action onOpen)
    {
        if (entries.Count == 0) { P.Close(); return; }
        bool running = entries.Any(e => e.State is "run" or "wait");
        P.Title = running ? "DALNOZO-Backup: läuft …" : "DALNOZO-Backup: fertig";
        P.Theme = Theme;
        P.Rows = new();
        foreach (var e in entries)
        {
            P.Rows.Add(new(e.Name, Bold: true));
            P.Rows.Add(new(e.Line, e.State is "run" or "wait" ? e.Percent : double.NaN));
        }
        Action close = () => { P.Close(); onClose(); };
        P.Buttons = running ? new() : new() { ("Meldungen löschen", close) };
        P.OnX = close;
        P.OnClick = onOpen;
        P.Show();
    }
}
