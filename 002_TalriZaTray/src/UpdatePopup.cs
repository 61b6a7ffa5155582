namespace TalriZa.Tray;

/// <summary>Hinweisfenster am Infobereich (Update verfügbar, Abschalt-Frage); immer nur eines.</summary>
internal static class UpdatePopup
{
    private static readonly Popup P = new();
    private static string? _kind;
    private static string _text = "";
    private static Func<string>? _live;
    private static Action? _onTimeout;
    private static DateTime _closeAt;

    public static bool IsOpen => P.IsOpen;
    public static string? Kind => P.IsOpen ? _kind : null;

    public static void Show(string version, string notes, Action onInstall, Action onDetails) =>
        ShowGeneric("update", "DALNOZO-Backup: Update verfügbar",
            $"Die neue Version {version} ist da." + (notes.Length > 0 ? "\n" + notes : ""),
            "Jetzt aktualisieren", "Details", onInstall, () => { onDetails(); Close(); }, null, 0, null, null);

    // Ersetzt ein offenes Fenster. liveLine wird jede Sekunde neu gelesen; nach autoCloseMs schließt es sich.
    public static void ShowGeneric(string kind, string title, string text, string button1, string button2,
        Action? onButton1, Action? onButton2, Action? onClose, uint autoCloseMs, Func<string>? liveLine, Action? onTimeout)
    {
        _kind = kind; _text = text; _live = liveLine; _onTimeout = onTimeout;
        _closeAt = autoCloseMs > 0 ? DateTime.UtcNow.AddMilliseconds(autoCloseMs) : DateTime.MaxValue;
        P.Title = title;
        P.Theme = ProgressPopup.Theme;
        P.Buttons = new() { (button1, onButton1 ?? Close), (button2, onButton2 ?? Close) };
        P.Buttons.RemoveAll(b => b.Text.Length == 0);
        P.OnX = () => { Close(); onClose?.Invoke(); };
        P.OnTick = Tick;
        Render();
    }

    // Ersetzt den Text im offenen Fenster; die Knöpfe verschwinden.
    public static void ShowStatus(string message)
    {
        if (!P.IsOpen) return;
        _text = message; _live = null;
        P.Buttons.Clear();
        Render();
    }

    public static void Close() => P.Close();

    private static void Tick()
    {
        if (DateTime.UtcNow >= _closeAt) { Close(); _onTimeout?.Invoke(); }
        else if (_live != null) Render();
    }

    private static void Render()
    {
        P.Rows = new() { new(_text) };
        if (_live != null) P.Rows.Add(new(_live()));
        P.Show();
    }
}
