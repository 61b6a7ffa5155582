using System.Net.Http.Json;
using System.Text.Json;

namespace TalriZa.Tray;

/// <summary>„Bitte Backup-Festplatte anstecken“, falsche Platte, Platte erkannt.</summary>
internal static class DiskPrompt
{
    private static readonly Popup P = new();
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };
    private static string _url = "", _token = "", _job = "", _shown = "", _note = "";

    public static bool IsOpen => P.IsOpen;

    // Bei jeder Abfrage des Symbols: erster Hinweis des Dienstes oder null (dann schließen).
    public static void Update(string baseUrl, string token, JsonElement? prompt, string theme)
    {
        _url = baseUrl; _token = token;
        try { if (prompt is { } p) Render(p, theme); else Hide(); }
        catch { }
    }

    // Von Hand gestartet (Desktop-Symbol): der Dienst lässt diese Hinweise in der Abfrage weg, also selbst jede Sekunde holen.
    public static void ShowManual(string baseUrl, string token, string jobId)
    {
        _url = baseUrl; _token = token; _job = jobId;
        P.OnTick = Fetch;
        Fetch();
    }

    // Eigene Nachrichtenschleife, bis der Hinweis weg ist.
    public static void RunModal()
    {
        while (P.IsOpen && Popup.GetMessageW(out var m, IntPtr.Zero, 0, 0) > 0)
        {
            Popup.TranslateMessage(ref m);
            Popup.DispatchMessageW(ref m);
        }
    }

    private static void Fetch()
    {
        try
        {
            using var doc = Get("disk");
            var list = doc.RootElement.GetProperty("prompts");
            if (list.GetArrayLength() == 0) Hide();
            else Render(list[0], doc.RootElement.TryGetProperty("theme", out var t) ? t.GetString() ?? "system" : "system");
        }
        catch { }
    }

    private static void Render(JsonElement p, string theme)
    {
        string S(string n) => p.TryGetProperty(n, out var v) ? v.ToString() : "";
        string id = S("jobId"), mode = S("mode"), name = S("name"), expected = S("expected");
        bool manual = S("manual") == "True";
        _job = id;
        if (id + mode != _shown) { _shown = id + mode; _note = ""; Answer("shown"); }
        P.Theme = theme;
        P.Rows = new();
        P.Buttons = new();
        if (mode == "found")
        {
            P.Title = "Backup-Festplatte erkannt";
            P.Rows.Add(new($"„{S("disk")}“ ist da – das Backup „{name}“ startet.", p.GetProperty("percent").GetDouble()));
        }
        else if (mode == "wrong")
        {
            P.Title = "Falsche Backup-Festplatte";
            int left = p.GetProperty("wrongSeconds").GetInt32(), total = Math.Max(1, p.GetProperty("wrongTotal").GetInt32());
            P.Rows.Add(new($"Angesteckt ist „{S("wrong")}“, für „{name}“ ist „{expected}“ vorgesehen."));
            P.Rows.Add(new($"In {left} s wird auf „{S("wrong")}“ gesichert.", 100.0 * (total - left) / total));
            Button($"Sofort auf „{S("wrong")}“ sichern", "now");
        }
        else
        {
            P.Title = "Bitte Backup-Festplatte anstecken";
            P.Rows.Add(new($"Das Backup „{name}“ braucht die Platte „{expected}“" + (S("expectedTime").Length > 0 ? $" ({S("expectedTime")})." : ".")));
            P.Rows.Add(new(S("expectedDetails")));
            P.Rows.Add(new($"Fällig: {S("expectedWhen")} · {S("lastLabel")}: {S("lastWhen")} · Ordner: {S("location")}"));
            P.Buttons.Add(("OK – Platte ist angesteckt", Ok));
            if (!manual)
            {
                Button("Später – in 1 Stunde", "later1");
                Button("In 3 Stunden", "later3");
                Button("Morgen früh", "tomorrow");
            }
        }
        if (mode != "found") Button(manual ? "Abbrechen" : "Heute nicht mehr", manual ? "cancel" : "skip");
        if (_note.Length > 0) P.Rows.Add(new(_note, Bold: true));
        P.OnX = () => { Answer("close"); Hide(); };
        P.Show();
    }

    private static void Button(string text, string answer) => P.Buttons.Add((text, () => { Answer(answer); Hide(); }));

    // Erst nachsehen, ob die Platte da ist; nur dann bestätigen (der Dienst startet das Backup).
    private static void Ok()
    {
        string msg;
        try
        {
            using var st = Get("disk-state");
            string label = st.RootElement.GetProperty("label").GetString() ?? "";
            msg = st.RootElement.GetProperty("present").GetBoolean() ? Answer("ok")
                : $"Die Platte{(label.Length > 0 ? $" „{label}“" : "")} ist noch nicht zu sehen. Bitte einstecken und kurz warten – das Backup startet dann von selbst.";
        }
        catch { msg = "Der DALNOZO-Backup-Dienst ist nicht erreichbar."; }
        _note = msg;
        if (msg.Length > 0 && P.IsOpen) { P.Rows.Add(new(msg, Bold: true)); P.Show(); }
    }

    private static void Hide() { P.Close(); _shown = ""; }

    private static JsonDocument Get(string what)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, $"{_url}/api/tray/{what}?id={Uri.EscapeDataString(_job)}");
        req.Headers.Add("X-DALNOZO-Token", _token);
        using var resp = Http.Send(req);
        return JsonDocument.Parse(resp.Content.ReadAsStream());
    }

    // Antwort an den Dienst; liefert dessen Meldung (leer = nichts zu zeigen).
    private static string Answer(string answer)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _url + "/api/tray/disk-answer");
            req.Content = JsonContent.Create(new { id = _job, answer, user = Environment.UserName });
            req.Headers.Add("X-DALNOZO-Token", _token);
            using var resp = Http.Send(req);
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStream());
            return doc.RootElement.TryGetProperty("ok", out var ok) ? ok.GetString() ?? "" : "";
        }
        catch { return ""; }
    }
}
