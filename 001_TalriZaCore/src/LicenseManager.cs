/*
 * Works out this workstation's license state from a server-signed token kept in lizenz.json and
 * from tagged markers stored through the platform. It refreshes that token by posting JSON to a
 * license server. The constructor loads the stored state and derives two hardware fingerprints.
 * Compute reconciles the trial start across the platform marker, the stored TrialMark and the
 * token, then turns the token status and remaining days into a LicenseInfo that Info caches.
 * CheckAsync and ActivateAsync go through Payload and PostAsync, and a verified reply is stored by
 * Accept, which clears the cache and raises Changed.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace TalriZa.Core;

/// <summary>
/// Lizenz- und Testzeit-Prüfung (N-PC-Lizenz).
///
/// Die Server-Antwort (Status, Test-Start, Generation) steht als signierter Schein in
/// <c>lizenz.json</c>. Der Test-Start steht zusätzlich als Markierung am Arbeitsplatz. Es zählt
/// der <b>früheste</b> gültige Eintrag aller Stellen. Ein gelöschter Programmordner oder eine
/// zurückgedrehte Uhr hilft daher nicht.
/// </summary>
public sealed class LicenseManager
{
    /// <summary>
    /// Location of the persisted Stored state; the constructor reads it once and Save rewrites it.
    /// </summary>
    public static string File => Path.Combine(AppPaths.DataRoot, "lizenz.json");
    /// <summary>
    /// Added to the earliest valid trial start to get the trial end date.
    /// </summary>
    public const int TrialDays = 60;
    public const string DefaultUrl = "https://lizenz.example/waechter/lizenz.php";

    /// <summary>Öffentlicher Schlüssel (ECDSA), mit dem die Signatur der Server-Scheine geprüft wird.</summary>
    private const string PublicKey = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEMohwdt5sDsDSnTZf6hmVqANLojuJsOXRofLKLqIjd9kw/iFhzJlmiWdfK5NWlVSOG1MnH+pG4lLZWTvzSPOmwA==";

    private readonly IPlatform _platform;
    private readonly Func<Configuration> _config;
    /// <summary>
    /// Optional source of the PC identity; Payload only calls it when a server URL is configured
    /// and ignores any exception it throws.
    /// </summary>
    private readonly Func<(string id, string secret)>? _identity;
    private readonly HttpClient _http;
    /// <summary>
    /// Used when the constructor gets no client; its 25-second timeout bounds each PostAsync call.
    /// </summary>
    private static readonly HttpClient DefaultHttp = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// In-memory copy of lizenz.json, shared by every path; changes only survive a restart once
    /// Save has run.
    /// </summary>
    private Stored _s;
    /// <summary>
    /// Last computed result and its UTC time; Info reuses it for 30 seconds and Invalidate clears
    /// it.
    /// </summary>
    private LicenseInfo? _cache;
    private DateTime _cacheUtc;
    private readonly object _lock = new();

    /// <summary>
    /// Meldet eine Änderung an der Lizenz (neuer Schein nach Aktivierung oder Prüfung).
    /// Der Aufruf kommt im Thread des Aufrufers. Die Oberfläche muss selbst auf ihren Thread wechseln.
    /// </summary>
    public event Action? Changed;

    /// <summary>Die Uhr (UTC) für die Testzeit-Berechnung; für Tests austauschbar.</summary>
    public Func<DateTime> Clock { get; set; } = () => DateTime.UtcNow;

    public LicenseManager(IPlatform platform, Func<Configuration> config, Func<(string id, string secret)>? identity = null,
        HttpClient? http = null)
    {
        _platform = platform;
        _config = config;
        _identity = identity;
        _http = http ?? DefaultHttp;
        // A missing or unreadable file counts as an empty state, so the trial start then comes
        // only from the platform marker and the token.
        try { _s = Json.Read<Stored>(File) ?? new Stored(); } catch { _s = new Stored(); }

        // Fingerabdruck aus der Hardwarekennung. Die Zweitkennung nimmt zusätzlich die
        // Rechner-Kennung mit auf (leer, wenn es keine gibt).
        Hw = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "DALNOZO-HW|" + (platform.HardwareId ?? "").Trim().ToUpperInvariant()))).ToLowerInvariant();
        // With no machine key, Hw2 stays empty and Compute skips the second-id comparison.
        string mk = (platform.MachineKey ?? "").Trim().ToUpperInvariant();
        Hw2 = mk.Length == 0 ? "" : Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            "DALNOZO-HW2|" + (platform.HardwareId ?? "").Trim().ToUpperInvariant() + "|" + mk))).ToLowerInvariant();
    }

    /// <summary>
    /// Lower-case hex SHA-256 of the prefixed, trimmed, upper-cased hardware id, so " abc " and
    /// "ABC" give the same value; tokens must carry exactly this value, and it also keys the marker
    /// tags.
    /// </summary>
    public string Hw { get; }

    /// <summary>Zweitkennung (Hardware- und Rechner-Kennung).</summary>
    public string Hw2 { get; }
    public string LastError => _s.LastError;
    public DateTime? LastCheckUtc => _s.LastCheckUtc;

    /// <summary>
    /// A configured server URL enables hourly checks in NeedsCheck and adds the PC identity in
    /// Payload.
    /// </summary>
    private bool Connected => !string.IsNullOrWhiteSpace(_config().Settings.Watchdog.ServerUrl);
    public string Url
    {
        get
        {
            // Lookup order is the environment variable, then the server URL, then the disconnected
            // URL, then DefaultUrl.
            string? env = Environment.GetEnvironmentVariable("DALNOZO_LICENSE_URL");
            if (!string.IsNullOrWhiteSpace(env)) return env;
            var s = _config().Settings.Watchdog;
            string baseUrl = !string.IsNullOrWhiteSpace(s.ServerUrl) ? s.ServerUrl
                           : s.DisconnectedUrl;
            if (string.IsNullOrWhiteSpace(baseUrl)) return DefaultUrl;
            // Der Lizenz-Prüfer liegt im selben Ordner wie api.php
            if (baseUrl.EndsWith("api.php", StringComparison.OrdinalIgnoreCase))
                return baseUrl[..^"api.php".Length] + "lizenz.php";
            // Relative resolution replaces the last path segment, so a/b/x becomes a/b/lizenz.php,
            // while a/b/ becomes a/b/lizenz.php under b; a base that is not an absolute URI throws
            // and falls back to DefaultUrl.
            try { return new Uri(new Uri(baseUrl), "lizenz.php").ToString(); }
            catch { return DefaultUrl; }
        }
    }

    // ------------------------------------------------------------ Scheinprüfung

    public sealed record Token(string St, string Key, string Hw, int Gen, int Seats, long TrialStart,
        long Issued, string Msg, string Hw2 = "");

    /// <summary>Signatur des Scheins prüfen und seinen Inhalt lesen; null = abweisen.</summary>
    public static Token? Verify(string token)
    {
        try
        {
            // A token has two base64url parts joined by a dot: the JSON payload bytes and a
            // DER-encoded ECDSA signature over them with SHA-256. Any other shape, a failed
            // signature or any exception yields null.
            string[] halves = token.Split('.');
            if (halves.Length != 2) return null;
            byte[] data = B64(halves[0]), sig = B64(halves[1]);
            using ECDsa ek = ECDsa.Create();
            ek.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKey), out _);
            if (!ek.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence))
                return null;
            JsonObject? o = JsonNode.Parse(data) as JsonObject;
            // Missing keys or values of the wrong JSON type read as "" or 0, so a token without
            // gen gets Gen 0, which Compute treats as older than the accepted generation.
            string S(string k) => (o?[k] as JsonValue)?.TryGetValue<string>(out string? v) == true ? v! : "";
            long L(string k) => (o?[k] as JsonValue)?.TryGetValue<long>(out long v) == true ? v : 0;
            return o == null ? null : new Token(S("st"), S("key"), S("hw"), (int)L("gen"),
                (int)L("seats"), L("trialStart"), L("issued"), S("msg"), S("hw2"));
        }
        catch { return null; }
    }

    private static byte[] B64(string s)
    {
        // Maps base64url back to standard base64 and pads to a multiple of four. For example, a
        // 6-character part gets (4 - 6 % 4) % 4 = 2 '=' characters, and an 8-character part gets
        // none.
        s = s.Replace('-', '+').Replace('_', '/');
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }

    // ------------------------------------------------- Integritätsmarkierungen

    /// <summary>Prüfsumme einer Markierung, an die Hardwarekennung dieses Arbeitsplatzes gebunden.</summary>
    private string Mac(string name, long n)
        => Convert.ToHexString(HMACSHA256.HashData(
            SHA256.HashData(Encoding.UTF8.GetBytes("DALNOZO-M|" + Hw)),
            Encoding.UTF8.GetBytes(name + "|" + n))).Substring(0, 12).ToLowerInvariant();

    /// <summary>
    /// An entry is "n." followed by 12 hex characters of the tag; because the tag is keyed by Hw,
    /// an entry copied from another workstation does not verify here.
    /// </summary>
    private string Encode(string name, long n) => n + "." + Mac(name, n);

    private IEnumerable<long> Decode(string name, string? raw)
    {
        // Raw text may hold several entries separated by '|'. Entries with the wrong shape, an
        // unparsable number or a mismatching tag are skipped silently, so an edited value counts
        // as absent.
        foreach (string part in (raw ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries))
        {
            var f = part.Trim().Split('.');
            if (f.Length == 2 && long.TryParse(f[0], out long n) && f[1] == Mac(name, n)) yield return n;
        }
    }

    /// <summary>Gültige Eintragung eines Merkers: für „t1" (Anfang der Testzeit) die früheste,
    /// sonst die späteste; null, wenn es keine gibt.</summary>
    private long? ReadMark(string name)
    {
        var mine = Decode(name, _platform.ReadMarker(name)).ToList();
        // Valid entries can therefore only move t1 earlier, and sn or rv later.
        return mine.Count == 0 ? null : (name == "t1" ? mine.Min() : mine.Max());
    }

    /// <summary>
    /// Writes one encoded entry under the name through the platform.
    /// </summary>
    private void WriteMark(string name, long n) => _platform.WriteMarker(name, Encode(name, n));

    /// <summary>Aktueller Lizenzstand, für 30 Sekunden zwischengespeichert.</summary>
    public LicenseInfo Info
    {
        get
        {
            lock (_lock)
            {
                // The age check uses DateTime.UtcNow rather than Clock, so a replaced Clock takes
                // effect only after the cache expires or is cleared.
                if (_cache != null && (DateTime.UtcNow - _cacheUtc).TotalSeconds < 30) return _cache;
                _cache = Compute();
                _cacheUtc = DateTime.UtcNow;
                return _cache;
            }
        }
    }

    private void Invalidate()
    {
        lock (_lock) _cache = null;
        // Changed is raised after the lock is released, and the next Info read recomputes.
        Changed?.Invoke();
    }

    private LicenseInfo Compute()
    {
        // Generation this build accepts; an active token with a lower Gen only produces a note.
        const long gen = 1;
        var now = new DateTimeOffset(Clock()).ToUnixTimeSeconds();

        // Höchste je gesehene Zeit (Merker „sn"), höchstens stündlich fortgeschrieben
        long lastSeen = ReadMark("sn") ?? 0, now2 = Math.Max(now, lastSeen);
        // now2 never falls below the highest time seen, so a clock set back still counts days from
        // the later point. Example: lastSeen 1000 and now 4000 writes nothing, while now 4601
        // writes 4601.
        if (now > lastSeen + 3600) WriteMark("sn", now);
        // Issued time of the newest blocked or ended token seen; an active token issued before it
        // is ignored below.
        long reviewed = ReadMark("rv") ?? 0;

        // The token is re-verified on every compute, so an edited lizenz.json yields no token.
        Token? t = _s.Token.Length > 0 ? Verify(_s.Token) : null;

        // Scheinbindung: ein Schein mit fremder Kennung ist so unwirksam wie keiner
        if (t != null && t.Hw != Hw) t = null;
        // Die Zweitkennung muss ebenfalls passen, wenn beide bekannt sind
        if (t != null && t.Hw2.Length > 0 && Hw2.Length > 0 && t.Hw2 != Hw2) t = null;

        // Testbeginn: früheste gültige Eintragung aller Stellen
        var starts = new List<long>();
        if (ReadMark("t1") is long ts) starts.Add(ts);
        starts.AddRange(Decode("t1", _s.TrialMark));
        if (t != null && t.TrialStart > 0) starts.Add(t.TrialStart);
        // Candidates are the platform marker, every valid TrialMark entry, and the token's
        // TrialStart when positive; with none, the trial starts now. Example: marker 500,
        // TrialMark 300 and token 400 give start 300.
        long start = starts.Count > 0 ? starts.Min() : now;
        // Rewriting happens when there are no candidates, when they disagree, or when either store
        // lacks the chosen start; each store is written only where it differs.
        if (starts.Count == 0 || starts.Any(c => c != start)
            || ReadMark("t1") != start || !Decode("t1", _s.TrialMark).Contains(start))
        {
            // Eintragungen fehlen oder widersprechen einander: die früheste gilt, beide Stellen neu schreiben
            if (ReadMark("t1") != start) WriteMark("t1", start);
            var enc = Encode("t1", start);
            // Saving only on change avoids a file write on every compute.
            if (_s.TrialMark != enc) { _s.TrialMark = enc; Save(); }
        }
        DateTime started = DateTimeOffset.FromUnixTimeSeconds(start).UtcDateTime;
        DateTime trialEnd = started.AddDays(TrialDays);

        string? note = null;
        if (t != null)
        {
            if (t.St is "blocked" or "ended")
            {
                // Recording the Issued time makes an older active token lose to this blocked or
                // ended state, even if it is restored later.
                if (t.Issued > reviewed) WriteMark("rv", t.Issued);
                return t.St == "blocked"
                    ? new LicenseInfo(LicenseState.Blocked, t.Key, 0, 0, started, trialEnd, 0,
                        t.Msg.Length > 0 ? t.Msg : "Der Key wurde gesperrt.")
                    : new LicenseInfo(LicenseState.Ended, t.Key, 0, 0, started, trialEnd, 0, EndedText(t.Msg));
            }
            // An active token only counts if it was issued no earlier than the last blocked or
            // ended one. Below, seats of 0 or missing still report one seat.
            if (t.St == "active" && t.Issued >= reviewed)
            {
                if (t.Gen < gen)
                    note = $"Der Key {t.Key} gilt nur für Version {t.Gen}.x. Für diese Version ist ein neuer Key nötig.";
                else
                    return new LicenseInfo(LicenseState.Active, t.Key, Math.Max(1, t.Seats), t.Gen,
                        started, trialEnd, 0, "Aktiviert");
            }
        }

        // The fractional rest is rounded up against now2, so 59.2 days gives 60 and 0.1 gives 1;
        // zero or less means Expired.
        int left = (int)Math.Ceiling((trialEnd - DateTimeOffset.FromUnixTimeSeconds(now2).UtcDateTime).TotalDays);
        // A server message on a trial token is appended to the day count; a version note from an
        // outdated active token takes precedence and then stands as the trial or expiry message.
        if (note == null && t != null && t.St == "trial" && t.Msg.Length > 0)
            note = (left <= 0 ? "Die Testzeit ist abgelaufen. " : $"Testversion – noch {left} Tag{(left == 1 ? "" : "e")}. ") + t.Msg;
        return left <= 0
            ? new LicenseInfo(LicenseState.Expired, "", 0, 0, started, trialEnd, 0,
                note ?? "Die Testzeit ist abgelaufen.")
            : new LicenseInfo(LicenseState.Trial, "", 0, 0, started, trialEnd, left, note ?? $"Testversion – noch {left} Tag{(left == 1 ? "" : "e")}");
    }

    /// <summary>
    /// An ordinal prefix check on the server's reason selects the transferred wording; otherwise
    /// any non-empty reason is appended in brackets.
    /// </summary>
    private static string EndedText(string reason) => reason.StartsWith("Übertragen", StringComparison.Ordinal)
        ? "Die Lizenz wurde auf einen anderen PC übertragen (" + reason + ")."
        : "Die Lizenz wurde von diesem PC entfernt" + (reason.Length > 0 ? " (" + reason + ")." : ".");

    /// <summary>
    /// Write failures are ignored, so the state then lives only in memory for this run.
    /// </summary>
    private void Save() { try { Json.WriteAtomic(File, _s); } catch { } }

    // --------------------------------------------------- Server-Kontakt

    /// <summary>Eine Prüfung ist nach einem Programmupdate fällig (Versuch höchstens alle 30 Minuten).
    /// Mit Server ist sie außerdem stündlich fällig (Versuch höchstens alle 10 Minuten).</summary>
    public bool NeedsCheck()
    {
        var now = DateTime.UtcNow;
        // LastAttemptUtc is set by PostAsync before every request, so failed attempts throttle
        // too.
        bool recentTry(int minutes) => _s.LastAttemptUtc is { } u && (now - u).TotalMinutes < minutes;
        if (_s.CheckedVersion != AppInfo.Version) return !recentTry(30);
        if (!Connected) return false;     // ohne Server nur nach einem Update prüfen
        // Example: a success 70 minutes ago but a failed try 5 minutes ago gives false.
        return (_s.LastCheckUtc == null || (now - _s.LastCheckUtc.Value).TotalMinutes >= 60)
               && !recentTry(10);
    }

    private Dictionary<string, object?> Payload(string action)
    {
        // gen 1 matches the generation constant in Compute.
        var p = new Dictionary<string, object?>
        {
            ["action"] = action, ["hw"] = Hw, ["hw2"] = Hw2,
            ["version"] = AppInfo.Version, ["gen"] = 1
        };
        // Die PC-Identität geht nur mit, wenn ein Server eingerichtet ist
        if (!Connected || _identity == null) return p;
        // If the identity source fails, the payload goes out without pcId and secret.
        try { (string id, string secret) = _identity(); p["pcId"] = id; p["secret"] = secret; } catch { }
        return p;
    }

    private async Task<(JsonObject? body, string error)> PostAsync(Dictionary<string, object?> payload, CancellationToken ct)
    {
        // Stamped before the request and persisted with the next Save.
        _s.LastAttemptUtc = DateTime.UtcNow;
        try
        {
            using var resp = await _http.PostAsJsonAsync(Url, payload, ct);
            string raw = await resp.Content.ReadAsStringAsync(ct);
            JsonObject? body = null;
            try { body = JsonNode.Parse(raw) as JsonObject; } catch { }
            if (body == null)
                return (null, resp.StatusCode == System.Net.HttpStatusCode.NotFound
                    ? "Die Lizenzprüfung auf dem Server wurde nicht gefunden."
                    : $"Der Lizenz-Server antwortet nicht richtig ({(int)resp.StatusCode}).");
            // ok:false counts as an error unless needReplace is present; ActivateAsync handles
            // that reply itself.
            if (body["ok"]?.GetValue<bool>() == false && body["needReplace"] == null)
                return (body, body["error"]?.GetValue<string>() ?? "Unbekannter Fehler.");
            return (body, "");
        }
        catch (Exception ex)
        {
            // Network errors, timeouts and cancellation all end here with a null body.
            return (null, "Der Lizenz-Server ist nicht erreichbar: " + ex.Message);
        }
    }

    private bool Accept(JsonObject body)
    {
        string token = body["token"]?.GetValue<string>() ?? "";
        Token? t = Verify(token);
        // A reply whose token fails the signature or names another Hw leaves the stored state
        // untouched.
        if (t == null || t.Hw != Hw) return false;
        lock (_lock)
        {
            _s.Token = token;
            _s.LastCheckUtc = DateTime.UtcNow;
            _s.CheckedVersion = AppInfo.Version;
            _s.LastError = "";
            Save();
        }
        // Called after the lock is left, so Changed fires outside it.
        Invalidate();
        return true;
    }

    /// <summary>
    /// Lizenz beim Server prüfen und den neuen Schein übernehmen.
    /// </summary>
    public async Task<(bool ok, string error)> CheckAsync(CancellationToken ct = default)
    {
        var p = Payload("check");
        Token? cur = _s.Token.Length > 0 ? Verify(_s.Token) : null;
        // The key from a valid stored token is sent along when it has one.
        if (cur != null && cur.Key.Length > 0) p["key"] = cur.Key;
        var (body, err) = await PostAsync(p, ct);
        if (body != null && err.Length == 0)
        {
            if (Accept(body)) return (true, "");
            err = "Die Antwort des Lizenz-Servers ist ungültig (Signatur stimmt nicht).";
        }
        // Every failure, including a bad signature, is stored as LastError and saved.
        _s.LastError = err;
        Save();
        return (false, err);
    }

    /// <summary>Key aktivieren. Sind alle Plätze belegt, liefert der Server die aktiven Arbeitsplätze,
    ///   von denen einer über <paramref name="replaceHw"/> ersetzt werden kann.</summary>
    public async Task<ActivateResult> ActivateAsync(string key, string? replaceHw, string by = "", CancellationToken ct = default)
    {
        var p = Payload("activate");
        p["key"] = key.Trim();
        if (!string.IsNullOrEmpty(replaceHw)) p["replace"] = replaceHw;
        if (by.Length > 0) p["by"] = by;
        var (body, err) = await PostAsync(p, ct);
        if (body == null) return new ActivateResult(false, err, false, new(), 0);

        // needReplace is checked before err because PostAsync returns no error text for such
        // replies. The list of active seats lets the caller pick a replaceHw for a retry.
        if (body["needReplace"]?.GetValue<bool>() ?? false)
        {
            var active = body["active"] as JsonArray ?? new JsonArray();
            var list = active.OfType<JsonObject>().Select(o => new ActiveSeat(
                o["hw"]?.GetValue<string>() ?? "", o["name"]?.GetValue<string>() ?? "",
                o["since"]?.GetValue<string>() ?? "")).ToList();
            // seats defaults to 1 when missing.
            return new ActivateResult(false, body["error"]?.GetValue<string>() ?? "", true, list,
                body["seats"]?.GetValue<int>() ?? 1);
        }
        if (err.Length > 0) return new ActivateResult(false, err, false, new(), 0);

        if (!Accept(body)) return new ActivateResult(false, "Die Antwort des Lizenz-Servers ist ungültig (Signatur stimmt nicht).", false, new(), 0);
        // Accept cleared the cache, so this recomputes. A stored but blocked or outdated token
        // still reports failure.
        LicenseInfo info = Info;
        return info.State == LicenseState.Active
            ? new ActivateResult(true, "", false, new(), info.Seats)
            : new ActivateResult(false, info.State == LicenseState.Blocked ? info.BlockedText
                : "Der Key wurde angenommen, ist aber für diese Version nicht gültig. " + info.Message, false, new(), 0);
    }

    /// <summary>Lizenzstand für die Meldung an den Server.</summary>
    public object Report()
    {
        LicenseInfo i = Info;
        // Any state other than the four named ones maps to "ended".
        string stateName = i.State switch
        {
            LicenseState.Active => "active",
            LicenseState.Trial => "trial",
            LicenseState.Expired => "expired",
            LicenseState.Blocked => "blocked",
            _ => "ended"                  // übertragen oder entfernt
        };
        return new { hw = Hw, state = stateName, text = i.Short };
    }

    // ------------------------------------------------------- Rückgabewerte

    /// <summary>Ein aktivierter Arbeitsplatz des Keys.</summary>
    public sealed record ActiveSeat(string Hw, string Name, string Since);

    public sealed record ActivateResult(bool Ok, string Error, bool NeedReplace,
        System.Collections.Generic.List<ActiveSeat> Active, int Seats);

    // ============================================================ Zustände

    private sealed class Stored
    {
        /// <summary>
        /// Raw signed token string as received, re-verified on each use.
        /// </summary>
        public string Token { get; set; } = "";
        public DateTime? LastCheckUtc { get; set; }
        public DateTime? LastAttemptUtc { get; set; }
        /// <summary>
        /// Encoded t1 entries, a second copy of the trial start next to the platform marker.
        /// </summary>
        public string TrialMark { get; set; } = "";

        /// <summary>`AppInfo.Version` bei der letzten erfolgreichen Prüfung.</summary>
        public string CheckedVersion { get; set; } = "";
        /// <summary>
        /// Set by CheckAsync on failure and cleared by Accept.
        /// </summary>
        public string LastError { get; set; } = "";
    }
}
