using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalriZa.Core;

/// <summary>
/// Der eigene Speicherplatz der Abonnenten auf <b>dieser</b> Bridge. Anders als OneDrive, Drive usw. kennt die
/// pCloud-Bridge einen platzhalter-haften Sammelpunkt auf dem Server: jeder der beim Server einen Speicherplatz
/// hat, bekommt den Ordner <c>/TalriZa</c> dort und lädt nur da hin – mehr als der Platz des Speicherplatzes ist, kommt
/// gar nicht erst zustande.
///
/// Die Zugangsdaten liegen ausschließlich beim Server und der Tarif liegt dort fest – der Nutzer bearbeitet
/// hier weder eine noch das andere – und aus diesem Client heraus müssen sie trotzdem gelesen werden: hier per HTTPS mit der
/// Kennung und dem Schlüssel dieses PCs
/// (action=creds), aufs Nötigste geschrieben, geschützt mit <see cref="IPlatform.ProtectSecret"/>.
/// </summary>
public static class DalnozoStorage
{
    /// <summary>Das Konto beim TalriZa Server: dieselben Zugangsdaten wie bei Buchungen/Tarife (=Demo=) und Briefkasten.
    /// Die Applikation legt Nummer und Schlüssel beim Anmelden bzw. Registrieren fest; ohne Anmeldung geht es nicht weiter.</summary>
    public static Func<(string Url, string PcId, string Secret)> Identity { get; set; }

    public static IPlatform Platform { get; set; }

    /// <summary>Speicher-Endpunkt – vom selben Zugang hergeleitet; abweichend: Umgebungsvariable.</summary>
    public static string Url
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("DALNOZO_STORAGE_URL");
            if (!string.IsNullOrWhiteSpace(v)) return v;
            // Reads the identity on every access, so a changed login takes effect without a
            // restart. The environment variable takes precedence over it.
            var api = Identity?.Invoke().Url ?? "";
            if (string.IsNullOrWhiteSpace(api)) return "";
            // An api.php endpoint becomes speicher.php at the same path. Other bases are resolved
            // relatively, so a base without a trailing slash loses its last path segment.
            if (api.EndsWith("api.php", StringComparison.OrdinalIgnoreCase)) return api[..^"api.php".Length] + "speicher.php";
            // An invalid URL yields an empty string, which CallAsync treats as not connected.
            try { return new Uri(new Uri(api), "speicher.php").ToString(); } catch { return ""; }
        }
    }

    /// <summary>Luft über dem Tarif. 1,1 geraten, nicht begründet: dem Server den Zähler schreiben kostet Bandbreite.</summary>
    public const double DefaultOverFactor = 1.1;

    /// <summary>
    /// A single shared HttpClient with a 30-second timeout covers every call. A timeout surfaces as
    /// TaskCanceledException and is reported as code SERVER.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    /// <summary>Was einer Bridge neben dem Platz mitgegeben wird. Der Zugang liegt <i>nicht</i> hier – der kommt
    /// verschlüsselt aus dem Schlüsselbund, siehe <see cref="GetAccess"/>.</summary>
    public sealed record Access(string Host, int Port, string User, string Password, long LimitBytes, long UsedBytes,
                                string Label, double OverFactor, string Status = "active", string Expires = "");

    private sealed class CacheEntry
    {
        public string Host { get; set; } = "";
        public int Port { get; set; }
        /// <summary>
        /// UserP and PassP only ever hold values passed through ProtectSecret, never plain text.
        /// </summary>
        public string UserP { get; set; } = "";        // Schutz des Namens – der Zugang steht nur beim Server
        public string PassP { get; set; } = "";
        /// <summary>
        /// An empty HostKey means no key has been pinned yet, so CheckHostKey accepts the next
        /// fingerprint.
        /// </summary>
        public string HostKey { get; set; } = "";
    }

    /// <summary>Stumpf auf Deutsch weitergeben: so kommt jede Stelle dazu ihren eigenen Rat anzufügen
    /// (der Bericht den Korrektur-Pfad, der Zugriff den Hinweis mit dem Schlüssel) – gleiche Worte wäre Krampf.</summary>
    public static async Task<JsonObject> CallAsync(string action, object data = null, CancellationToken ct = default)
    {
        var a = Identity?.Invoke() ?? (Url: "", PcId: "", Secret: "");
        if (string.IsNullOrEmpty(a.PcId) || Url.Length == 0)
            throw new BackupException("NICHT-VERBUNDEN",
                "Für den TalriZa Speicher muss dieser PC mit dem Server verbunden sein.",
                "Unter Einstellungen › Website die Verbindung zum Server einschalten (bzw. mit dem Zugang anmelden).");

        // The fields action, pcId and secret are set after serialization, so they overwrite any
        // properties of the same name in data.
        var body = data is null ? new JsonObject() : JsonSerializer.SerializeToNode(data).AsObject();
        body["action"] = action;
        body["pcId"] = a.PcId;
        body["secret"] = a.Secret;
        HttpResponseMessage resp;
        try { resp = await Http.PostAsJsonAsync(Url, body, ct); }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // Only network failures and timeouts get the code SERVER, which is the only code for
            // which GetAccess falls back to the cache.
            throw new BackupException("SERVER", "Der TalriZa Server ist gerade nicht erreichbar.", "Internetverbindung prüfen und später erneut versuchen.", e);
        }
        JsonObject res = null;
        // A body that is not JSON, or not a JSON object, is swallowed here and reported below with
        // the HTTP status.
        try { res = JsonNode.Parse(await resp.Content.ReadAsStringAsync(ct))?.AsObject(); } catch { }
        if (res is null) throw new BackupException("SERVER", $"Unerwartete Antwort vom Server (HTTP {(int)resp.StatusCode}).", "Später erneut versuchen.");
        // A missing or false "ok" is a refusal. The server's own code and text are passed on, and
        // they do not trigger the cache fallback.
        if (res["ok"]?.GetValue<bool>() != true)
            throw new BackupException(res["code"]?.GetValue<string>() ?? "SPEICHER",
                res["error"]?.GetValue<string>() ?? "Der Server hat abgelehnt.");
        return res;
    }

    // Was sich gemerkt wird: ohne Menschenkontakt vor jedem Sichern, ohne Vertrauen in Zugangsdateien – Name und Sperre
    // liegen mit IPlatform.ProtectSecret geschützt im Datenordner (AppPaths.DataRoot), jede andere Kopie gehört
    // an den Server.
    private static string CacheFile => Path.Combine(AppPaths.DataRoot, "speicher.json");
    private static Dictionary<int, CacheEntry> LoadCache()
    {
        try { return Json.Read<Dictionary<int, CacheEntry>>(CacheFile) ?? new(); } catch { return new(); }
    }
    private static void SaveCache(Dictionary<int, CacheEntry> c)
    {
        try { Json.WriteAtomic(CacheFile, c); } catch { }
    }

    /// <summary>Der aktuelle Platz samt Zugang. Ist der Server gerade nicht erreichbar, steht weiter die zuletzt bekannte Antwort ohne Prüfung drin (Anwort-Zähler).</summary>
    public static Access GetAccess(int allocId, Action<string> log = null)
    {
        var p = Platform ?? throw new InvalidOperationException("Plattform fehlt");
        try
        {
            // This blocks synchronously on the async call, and callers wait for up to the
            // 30-second timeout.
            var a = CallAsync("creds", new { id = allocId }).GetAwaiter().GetResult();
            var access = new Access(a["host"].GetValue<string>(), a["port"].GetValue<int>(),
                a["user"].GetValue<string>(), a["pass"].GetValue<string>(),
                a["limitBytes"].GetValue<long>(), a["usedBytes"].GetValue<long>(),
                a["label"]?.GetValue<string>() ?? "TalriZa Speicher", DefaultOverFactor,
                a["status"]?.GetValue<string>() ?? "active", a["expires"]?.GetValue<string>() ?? "");
            var c = LoadCache();
            var prev = c.GetValueOrDefault(allocId);
            c[allocId] = new CacheEntry
            {
                Host = access.Host, Port = access.Port,
                UserP = p.ProtectSecret(access.User), PassP = p.ProtectSecret(access.Password),
                HostKey = prev?.Host == access.Host ? prev.HostKey : "",
            };
            SaveCache(c);
            return access;
        }
        catch (BackupException e) when (e.Code == "SERVER")
        {
            var c = LoadCache().GetValueOrDefault(allocId);
            // With no cached entry, the original SERVER exception propagates.
            if (c is null) throw;
            log?.Invoke("Server nicht erreichbar – letzter bekannter Zugang wird benutzt (ohne Prüfung des Füllstands).");
            // The limit and usage are 0 because they are unknown. Label and status fall back to
            // the defaults.
            return new Access(c.Host, c.Port, p.UnprotectSecret(c.UserP), p.UnprotectSecret(c.PassP), 0, 0, "TalriZa Speicher", DefaultOverFactor);
        }
    }

    /// <summary>Eine abgegebene Aufstellung ist hinfällig – die nächste Verbindung holt den Server.</summary>
    public static void Forget(int allocId)
    {
        var c = LoadCache();
        if (c.Remove(allocId)) SaveCache(c);
    }

    /// <summary>Merkt sich den öffentlichen Schlüssel des Servers hinter dem Speicher unter seinem Anschluss (beim ersten
    /// Mal dieses Namens, sonst nur bei gleichem Fingerabdruck).</summary>
    internal static bool CheckHostKey(int allocId, string host, string fingerprint)
    {
        // A failed cache read yields an empty dictionary, so every fingerprint would then be
        // accepted as a first contact.
        var c = LoadCache();
        if (!c.TryGetValue(allocId, out var e)) c[allocId] = e = new() { Host = host };
        // A first key, or a key for a changed host, is stored and accepted; after that, only the
        // exact stored fingerprint matches.
        if (e.HostKey.Length == 0 || e.Host != host) { e.Host = host; e.HostKey = fingerprint; SaveCache(c); return true; }
        return e.HostKey == fingerprint;
    }

    /// <summary>Spiegelt, warum es nicht weiter geht, dem Server – der meldet es der Betreuung, wo kein Nutzer hinsieht
    /// (z. B. Speicher voll, NAS kaputt). Best-effort:
    /// kommt der Server einmal nicht durch, ist sein Ergebnis auch nicht da.</summary>
    public static void ReportProblem(int allocId, string code, string message)
    {
        // Fire and forget: the caller never waits, and every failure is swallowed.
        _ = Task.Run(async () =>
        {
            // Messages are truncated to 400 characters.
            try { await CallAsync("problem", new { id = allocId, code, message = message.Length > 400 ? message[..400] : message }); }
            catch { }
        });
    }

    /// <summary>Meldet den Stand eines Auftrags. Die <b>Liste</b> der Läufe, die auf dem Speicher liegen (die neuesten 200), wird mitgegeben: ohne die kann der Server den Platz nicht
    /// zurückgeben wenn die Bridge selbst löscht (Versionsebene, Aufbewahrung beim Sichern, Abmelden).</summary>
    public static async Task ReportUsageAsync(int allocId, string jobId, string jobName, long bytes, int files = 0,
        IEnumerable<string> runs = null)
    {
        try { await CallAsync("usage", new { id = allocId, jobId, jobName, bytes, files,
            runs = (runs ?? Array.Empty<string>()).OrderByDescending(r => r, StringComparer.Ordinal).Take(200).ToArray() }); }
        catch { }
    }

    /// <summary>In welchem Nutzerordner eines Gerätes das Sichern dieses Rechners liegt – ebenfalls anhand der Rechnerkennung, nicht
    /// des Ziels. Die Platzverwaltung der pCloud-Bridge legt die Aufstellung je Nutzerordner, genau wie bei Empfehlungen,
    /// die angenommen werden: ohne dieses Gegenstück liefe die Aufstellung 0/X ewig für den Abonnenten.</summary>
    public static string PcFolder(string pcId, string machineName)
    {
        var m = TargetResolver.Safe(machineName).Replace(' ', '_');
        // The machine part is cut to 24 characters and spaces become underscores. Example: "Büro
        // PC" with pcId "a1b2c3d4" gives "Büro_PC-a1b2c3", assuming Safe leaves the name
        // unchanged.
        return (m.Length > 24 ? m[..24] : m) + "-" + (pcId.Length >= 6 ? pcId[..6] : pcId);
    }
}
