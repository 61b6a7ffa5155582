/*
 * Keeps this PC in contact with a monitoring server through JSON POST requests, and every public
 * call ends in PostAsync. PostAsync builds a single body from several sources: the identity that
 * GetIdentity creates once and stores in a file, the job plans from Plans and StorageFor, the
 * recipients, the settings, and optional reports from delegates set by the host. It then merges in
 * the keys for the specific call. Each JSON reply refreshes Recipients, Accounts, Website and the
 * add-ons through ReadState. A mail that fails for network reasons goes into an outbox file, and
 * FlushOutboxAsync sends it later, after another request succeeds. The configuration is uploaded
 * only when its hash differs from the last one the server confirmed as stored.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.IO.Compression;

namespace TalriZa.Core;

/// <summary>
/// Verbindung zum Waechter-Server: meldet Aufträge, Zeitpläne, Schätzungen und Speicherstand dieses PCs,
/// verschickt E-Mails über den Server (mit Postausgang, falls er nicht erreichbar ist) und holt Befehle ab.
/// </summary>
public sealed partial class WatchdogClient
{
    /// <summary>
    /// Invoked on each use rather than stored as a value, so every request and every DisplayName
    /// read sees the current settings.
    /// </summary>
    private readonly Func<Configuration> _config;
    private readonly IPlatform _platform;

    /// <summary>Zeitpunkt der letzten erfolgreichen Verbindung.</summary>
    public DateTime? LastOkUtc { get; private set; }

    /// <summary>Aktueller Lauf je Auftrag (Start, Fortschritt) für die Schätzung.</summary>
    public Func<string, (DateTime, double?)?>? LiveOf { get; set; }

    /// <summary>Ob ein Fehler des Auftrags bereits quittiert wurde.</summary>
    public Func<string, bool>? AcknowledgedOf { get; set; }

    /// <summary>Lizenzdaten für den Bericht.</summary>
    public Func<object?>? LicenseReport { get; set; }

    /// <summary>Datenträger für den Bericht.</summary>
    public Func<object?>? DiskReport { get; set; }

    /// <summary>Gespeicherter Zustand je Auftrag.</summary>
    public Func<string, JobState?>? StateOf { get; set; }

    /// <summary>Fehlertext des letzten Versuchs.</summary>
    public string LastError { get; private set; } = "";

    /// <summary>Zustand der Empfänger-Adressen laut Server (Bestätigung, Freigabe).</summary>
    public List<RecipientState> Recipients { get; private set; } = new();

    /// <summary>Vom Server gemeldete, mit diesem PC verbundene Konten.</summary>
    public List<string> Accounts { get; private set; } = new();

    /// <summary>Adresse der Berichtsseite – vom Server geliefert.</summary>
    public string Website { get; private set; } = "";

    /// <summary>Datei mit Kennung und Schlüssel dieses PCs.</summary>
    public static string IdentityFile { get { return Path.Combine(AppPaths.DataRoot, "waechter-kennung.json"); } }
    /// <summary>Warteraum für nicht sendbare Mails.</summary>
    private static string OutboxFile { get { return Path.Combine(AppPaths.DataRoot, "postausgang.json"); } }

    /// <summary>
    /// Utc is the time the mail was queued and drives the three-day cutoff. Mail is the same
    /// dictionary that SendMailAsync received.
    /// </summary>
    private sealed class OutboxItem
    {
        public DateTime Utc { get; set; }
        public Dictionary<string, object?> Mail { get; set; } = new();
    }

    /// <summary>Kennung und geschützter Schlüssel dieses PCs.</summary>
    public sealed class Identity
    {
        public string PcId { get; set; } = "";
        /// <summary>
        /// Holds the secret only in the form returned by _platform.ProtectSecret. GetIdentity
        /// unprotects it on each call.
        /// </summary>
        public string SecretProtected { get; set; } = "";
        public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// Shared by all instances. A timeout or a cancelled token throws, and PostAsync's catch turns
    /// that into a reply with NetworkProblem set, so a pending mail is then queued in the outbox.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    /// <summary>
    /// Static, so every instance serializes reading, creating and deleting the identity file.
    /// </summary>
    private static readonly object IdLock = new();

    /// <summary>
    /// Serializes outbox writes within this instance. FlushOutboxAsync only tries it with a zero
    /// timeout and skips when it is held.
    /// </summary>
    private readonly SemaphoreSlim _outboxLock = new(1, 1);

    public WatchdogClient(Func<Configuration> config, IPlatform platform)
    {
        _config = config;
        _platform = platform;
    }

    // ------------------------------------------------------------ Kennung

    /// <summary>Kennung und Schlüssel dieses PCs; werden beim ersten Aufruf erzeugt und gespeichert.</summary>
    public (string pcId, string secret) GetIdentity()
    {
        // The file is read on every call. A missing file, an unreadable file or an empty field
        // creates a new identity and overwrites the old one. The new identity pairs a 32-character
        // GUID with a secret built from 32 random bytes, which gives 64 hex characters. The caller
        // always receives the unprotected secret.
        lock (IdLock)
            {
                Identity? id = null;
                try { id = Json.Read<Identity>(IdentityFile); } catch { }
                if (id == null || string.IsNullOrEmpty(id.PcId) || string.IsNullOrEmpty(id.SecretProtected))
                {
                    id = new Identity
                    {
                        PcId = Guid.NewGuid().ToString("N"),
                        SecretProtected = _platform.ProtectSecret(Convert.ToHexString(RandomNumberGenerator.GetBytes(32))),
                    };
                    Json.WriteAtomic(IdentityFile, id);
                }
                return (id.PcId, _platform.UnprotectSecret(id.SecretProtected));
            }
    }

    /// <summary>
    /// Each read goes through GetIdentity, so it touches the identity file and may create it.
    /// </summary>
    public string PcId => GetIdentity().pcId;

    /// <summary>Entfernt Kennung und Schlüssel; beim nächsten Aufruf wird eine neue Kennung erzeugt.</summary>
    public void ResetIdentity()
    {
        lock (IdLock)
        { try { File.Delete(IdentityFile); } catch { } }
        // Recipients and Accounts came from the server for the old identity, so they are cleared
        // along with it.
        Recipients = new();
        Accounts = new();
        _uploadedConfigHash = ""; // Konfiguration beim nächsten Kontakt erneut hochladen
    }

    /// <summary>Meldet, dass der Server die Daten dieses PCs gelöscht hat.</summary>
    public event Action? DeletedOnServer;

    /// <summary>Lässt die Daten dieses PCs auf dem Server löschen.</summary>
    public async Task<(bool ok, string? error)> ForgetAsync(CancellationToken ct = default)
    {
        // For "forget", PostAsync already reports Ok when the server answers with "deleted": true,
        // and it does not raise DeletedOnServer for this event. Error can still carry the server's
        // text when the result is a success.
        var r = await PostAsync("forget", null, ct);
        var deleted = !r.Ok && (r.Body?["deleted"]?.GetValue<bool>() ?? false);
        return (r.Ok || deleted, r.Error);
    }

    /// <summary>Kurzkennung des PCs, z. B. „PC-1A2B-3C4D“.</summary>
    public string DeviceId => FormatDeviceId(PcId);

    /// <summary>
    /// Ids shorter than eight characters become just "PC". Otherwise the first eight characters are
    /// uppercased in two groups, so "abcd1234ef…" gives "PC-ABCD-1234".
    /// </summary>
    public static string FormatDeviceId(string pcId)
    {
        if (pcId.Length < 8) return "PC";
        return "PC-" + pcId[..4].ToUpperInvariant() + "-" + pcId.Substring(4, 4).ToUpperInvariant();
    }

    /// <summary>Anzeigename: eigene Bezeichnung aus den Einstellungen, sonst die Kurzkennung.</summary>
    public string DisplayName
    {
        get
        {
            // A label that is empty or whitespace only falls back to DeviceId. Any other label is
            // trimmed.
            var t = _config().Settings.Watchdog.Label;
            return string.IsNullOrWhiteSpace(t) ? DeviceId : t.Trim();
        }
    }

    /// <summary>Alle Empfänger (Standard und je Aufgabe, zusammengeholt, ohne Duplikate).</summary>
    public static List<string> AllRecipients(Configuration cfg)
    {
        // Takes the default recipients first, then those of every job in cfg.Jobs, whether enabled
        // or not. The case-insensitive Distinct keeps the first spelling it meets.
        return SplitMails(cfg.Settings.Smtp.DefaultRecipients)
            .Concat(cfg.Jobs.SelectMany(j => SplitMails(j.Notify.Recipients)))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToList();
    }

    public static List<string> SplitMails(string? s)
    {
        return (s ?? "").Split(new[] { ',', ';', ' ', '\n' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim())
            .Where(x => x.Contains('@') && x.Contains('.')).ToList();
    }

    // ------------------------------------------------------------ Pläne

    /// <summary>Je Aufgabe der nächste geplante Lauf und die Schätzung für den Server.</summary>
    public sealed record JobPlan(string id, string name, string? nextRunUtc, int graceMinutes,
        string schedule, object? storage = null, string icon = "", string color = "", string type = "Files",
        string? estStartUtc = null, string? estEndUtc = null, int? estSeconds = null, string estNote = "", bool estRunning = false,
        string after = "", bool acknowledged = false);

    /// <summary>
    /// Null stays null. Kind Utc is unchanged and Local or Unspecified is converted, and the output
    /// has whole seconds with a literal T and Z.
    /// </summary>
    internal static string? ToIsoUtc(DateTime? d) => d?.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ");

    public List<JobPlan> Plans(Configuration cfg)
    {
        // Local time feeds Schedule.NextSlotAfter, while the estimator receives UTC values.
        var now = DateTime.Now;
        var est = new Dictionary<string, RunEstimator.Estimate>();
        try
        {
            // The boot time is UtcNow minus the system uptime in milliseconds; two hours of uptime
            // gives now − 2 h. Estimates are skipped without StateOf, and an exception leaves est
            // empty so plans are still sent.
            if (StateOf != null)
                est = RunEstimator.Plan(cfg, StateOf, DateTime.UtcNow, DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64),
                    id => LiveOf?.Invoke(id));
        }
        catch { }
        // Only jobs that are enabled and not imported are reported.
        return cfg.Jobs.Where(j => j.Enabled && !j.Imported).Select(j =>
        {
            // Unlike the estimate times, nextRunUtc uses the round-trip "o" format. It is set only
            // when the job's watchdog flag is on and a next slot exists.
            var next = Schedule.NextSlotAfter(j.Schedule, now);
            est.TryGetValue(j.Id, out var e);
            // The schedule description receives the name of the job in AfterJobId, or null if
            // there is none. Math.Round rounds estSeconds half-to-even, so 12.5 becomes 12 and
            // 13.5 becomes 14. after is filled only for AfterJob schedules.
            return new JobPlan(j.Id, j.Name,
                j.Schedule.WatchdogEnabled && next != null ? next.Value.ToUniversalTime().ToString("o") : null,
                j.Schedule.WatchdogGraceMinutes,
                Schedule.Describe(j.Schedule, cfg.Jobs.FirstOrDefault(p => p.Id == j.Schedule.AfterJobId)?.Name),
                StorageFor(j),
                j.Icon, j.Color,
                j.Type.ToString(),
                ToIsoUtc(e?.StartUtc), ToIsoUtc(e?.EndUtc), e?.Seconds is { } sec ? (int)Math.Round(sec) : (int?)null,
                e?.Note ?? "", (e?.Running ?? false),
                j.Schedule.Kind == ScheduleKind.AfterJob ? j.Schedule.AfterJobId : "",
                AcknowledgedOf?.Invoke(j.Id) ?? false);
        }).ToList();
    }

    /// <summary>Verlauf, Kapazität, USB-Rotation, Prüfung und Speicherbelegung eines Auftrags für den Server.</summary>
    private object? StorageFor(BackupJob j)
    {
        // Without stored state the job carries no storage block at all.
        var st = StateOf?.Invoke(j.Id);
        if (st == null) return null;
        // The last 30 runs are sent as positional arrays: time, bytes, seconds rounded to one
        // decimal, file count and status.
        var runs = st.RunHistory.TakeLast(30)
            .Select(r => new object[] { r.Utc.ToString("yyyy-MM-ddTHH:mm:ssZ"), r.Bytes, Math.Round(r.Seconds, 1), r.Files, r.Status })
            .ToList();
        var c = Capacity.ForJob(j, st);
        // daysLeft is rounded to one decimal, so 4.36 becomes 4.4. The block is omitted when
        // Capacity.ForJob returns null.
        var capacity = c == null ? null : new
        {
            total = c.Total,
            free = c.Free,
            usedPercent = c.UsedPercent,
            daysLeft = c.DaysLeft is { } dl ? Math.Round(dl, 1) : (double?)null,
            level = c.Level,
            text = c.Text,
            shortText = c.Short,
            target = j.Target.Kind.ToString()
        };
        // Sent when the check is enabled or has ever run, and limited to the first five problems.
        var check = j.Consistency.Enabled || st.CheckLastUtc != null
            ? new
            {
                enabled = j.Consistency.Enabled,
                description = j.Consistency.Describe(),
                lastUtc = st.CheckLastUtc?.ToString("o"),
                status = st.CheckStatus,
                summary = st.CheckSummary,
                problems = st.CheckProblems.Take(5).ToList()
            }
            : null;
        // Included only when the rotation evaluates to enabled.
        var usb = UsbRotation.Evaluate(j.Target, st, null);
        var rotation = usb == null || !usb.Enabled ? null : new
        {
            due = usb.Due,
            text = usb.Text,
            current = usb.CurrentName,
            next = usb.NextName,
            rotateDays = j.Target.UsbRotateDays,
            disks = usb.Disks.Select(x => new { name = x.Name, lastUtc = x.LastUtc?.ToString("o"), current = x.Current }).ToList()
        };
        // With no storage measurement, only runs, capacity, rotation and consistency are sent, and
        // null is returned when all four are empty. With a measurement, the full size breakdown is
        // added along with the last 60 history points.
        var s = st.Storage;
        if (s == null)
            return runs.Count != 0 || capacity != null || rotation != null || check != null
                ? new { runs, capacity, usbRotation = rotation, consistency = check }
                : null;
        return new
        {
            runs,
            capacity,
            usbRotation = rotation,
            consistency = check,
            total = s.Total,
            current = s.Current,
            versions = s.Versions,
            deleted = s.Deleted,
            archives = s.Archives,
            fullArchives = s.FullArchives,
            images = s.Images,
            files = s.Files,
            versionCount = s.VersionCount,
            deletedCount = s.DeletedCount,
            archiveCount = s.ArchiveCount,
            imageCount = s.ImageCount,
            archive = j.Archive.Enabled,
            type = j.Type.ToString(),
            measuredUtc = s.MeasuredUtc.ToString("o"),
            history = st.StorageHistory.TakeLast(60)
                .Select(p => new object[] { p.Utc.ToString("yyyy-MM-ddTHH:mm:ssZ"), p.Total, p.Current })
        };
    }

    /// <summary>
    /// Hash of the configuration the server last confirmed with "configStored". An empty value
    /// forces an upload on the next request.
    /// </summary>
    private string _uploadedConfigHash = "";

    /// <summary>Sendet ein Ereignis mit Kennung, Plänen, Empfängern und Einstellungen an den Server.</summary>
    private async Task<Reply> PostAsync(string evt, Dictionary<string, object?>? extra, CancellationToken ct)
    {
        // The configuration is read once, so the whole body comes from one snapshot.
        var cfg = _config();
        var watchdog = cfg.Settings.Watchdog;
        // No network call is made here. NetworkProblem is false, so SendMailAsync does not queue
        // the mail.
        if (string.IsNullOrWhiteSpace(watchdog.ServerUrl)) return new Reply(false, "Keine Server-Adresse eingetragen.", null, false);

        try
        {
            // Any exception while building the body, such as from the identity, the plans or
            // ConfigSync, lands in the catch below. It is then reported as a connection failure
            // with NetworkProblem set.
            var (pcId, secret) = GetIdentity();
            var body = new Dictionary<string, object?>
            {
                ["pcId"] = pcId,
                ["secret"] = secret,
                ["machine"] = DeviceId,
                ["label"] = DisplayName,
                ["version"] = AppInfo.Version,
                ["event"] = evt,
                ["timeUtc"] = DateTime.UtcNow.ToString("o"),
                ["watchdog"] = watchdog.Enabled,
                ["heartbeatMinutes"] = watchdog.HeartbeatMinutes,
                ["offlineAlarmDays"] = watchdog.OfflineAlarmAfterDays,
                ["jobs"] = Plans(cfg),
                ["recipients"] = AllRecipients(cfg),
                ["smsPrefs"] = cfg.Settings.Sms.Enabled
                               && cfg.Settings.Sms.Phones.Any(p => p.Verified)
                    ? new
                    {
                        onError = cfg.Settings.Sms.OnError,
                        onAlarm = cfg.Settings.Sms.OnAlarm,
                        onMissed = cfg.Settings.Sms.OnMissed,
                        phones = cfg.Settings.Sms.Phones.Where(p => p.Verified)
                            .Select(p => new { phone = p.Phone, enabled = p.Enabled }).ToList()
                    }
                    : null,
            };
            // A failing report delegate only leaves its key out of the body and does not stop the
            // request.
            try
            {
                var lic = LicenseReport?.Invoke();
                if (lic != null) body["license"] = lic;
            }
            catch { }
            try { var dk = DiskReport?.Invoke(); if (dk != null) body["disks"] = dk; } catch { }
            // Die Konfiguration wird nur bei Änderung mitgeschickt.
            var serverCfg = ConfigSync.ForServer(cfg);
            var configHash = ConfigSync.Hash(serverCfg);
            body["configHash"] = configHash;
            // For example, an unchanged configuration sends only configHash and leaves the config
            // payload out.
            if (configHash != _uploadedConfigHash) body["config"] = serverCfg;
            // Extra keys are applied last, so a key such as "jobs" in extra would replace the
            // built value.
            if (extra != null) foreach (var kv in extra) body[kv.Key] = kv.Value;

            using var resp = await Http.PostAsJsonAsync(watchdog.ServerUrl, body, ct);
            var text = await resp.Content.ReadAsStringAsync(ct);
            JsonObject? obj = null;
            // A reply that is not JSON, or not a JSON object, leaves obj null. Server state is
            // then left untouched.
            try { obj = JsonNode.Parse(text) as JsonObject; } catch { }
            if (obj != null) ReadState(obj);

            // The deleted flag is checked before the status code. For every event except "forget"
            // it raises DeletedOnServer and returns a failure without NetworkProblem, so a mail is
            // not queued.
            if (obj?["deleted"]?.GetValue<bool>() == true)
                {
                    LastError = obj?["error"]?.GetValue<string>() ?? "Die Daten dieses PCs wurden auf dem Server gelöscht.";
                    if (evt != "forget") DeletedOnServer?.Invoke();
                    return new Reply(evt == "forget", LastError, obj, false);
                }
            // Status 5xx and 404 count as network problems, so a mail is queued and LastOkUtc is
            // not updated.
            if ((int)resp.StatusCode >= 500 || resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                {
                    LastError = resp.StatusCode == System.Net.HttpStatusCode.NotFound
                        ? "Der DALNOZO-Backup-Server wurde nicht gefunden (Ordner „waechter“ noch nicht hochgeladen?)."
                        : $"Server-Fehler {(int)resp.StatusCode}.";
                    return new Reply(false, LastError, obj, NetworkProblem: true);
                }

            // Any other status, including 4xx, counts as contact with the server.
            LastOkUtc = DateTime.UtcNow;
            LastError = "";
            // The hash is remembered only when the server confirms storage. Otherwise the config
            // is sent again next time.
            if (obj?["configStored"]?.GetValue<bool>() == true) _uploadedConfigHash = configHash;
            if (!resp.IsSuccessStatusCode)
                return new Reply(false, obj?["error"]?.GetValue<string>() ?? $"Server antwortet {(int)resp.StatusCode}.", obj, false);
            // The flush runs in the background without being awaited. It posts with "mail" itself,
            // so excluding "mail" keeps resent mails from starting further flushes.
            if (evt is not ("mail" or "poll" or "command_ack")) _ = FlushOutboxAsync();
            return new Reply(true, "", obj, false);
        }
        catch (Exception ex)
        {
            // Also reached through timeouts and cancellation, which makes these count as network
            // problems too.
            LastError = "Keine Verbindung zum DALNOZO-Backup-Server: " + ex.Message;
            return new Reply(false, LastError, null, true);
        }
    }

    /// <summary>
    /// Each key is applied only when it is present with the expected type. A parse error stops
    /// processing, and the assignments already made are kept.
    /// </summary>
    private void ReadState(JsonObject body)
    {
        try
        {
            if (body["recipients"] is JsonArray ra)
                Recipients = ra.OfType<JsonObject>().Select(o => new RecipientState(
                    o["email"]?.GetValue<string>() ?? "", o["confirmed"]?.GetValue<bool>() ?? false)).ToList();
            if (body["accounts"] is JsonArray ba)
                Accounts = ba.Select(x => x?.GetValue<string>() ?? "").Where(x => x.Length > 0).ToList();
            var site = body["website"]?.GetValue<string>();
            if (site != null) Website = site;
            if (body["addons"] is JsonArray aa)
                Addons.Set(aa.Select(x => x?.GetValue<string>() ?? ""));
        }
        catch { }
    }

    /// <summary>Bittet den Server, die Bestätigungs-Mails erneut zu verschicken.</summary>
    public async Task<(bool sent, string message)> ResendConfirmationsAsync(CancellationToken ct = default)
    {
        // The request is an ordinary heartbeat with one added flag.
        var r = await PostAsync("heartbeat", new Dictionary<string, object?> { ["resendConfirm"] = true }, ct);
        return (r.Ok, r.Ok ? "" : r.Error);
    }

    public async Task<bool> SendAsync(string evt,
        IEnumerable<JobPlan>? plans = null, object? run = null, CancellationToken ct = default)
    {
        // run is attached under "run" only when it is given.
        var r = await PostAsync(evt, run == null ? null : new Dictionary<string, object?> { ["run"] = run }, ct);
        return r.Ok;
    }

    public async Task<(bool ok, string message)> SendMailAsync(
        Dictionary<string, object?> mail, CancellationToken ct = default)
    {
        var r = await PostAsync("mail", new Dictionary<string, object?> { ["mail"] = mail }, ct);
        if (r.Ok)
        {
            // Without a "sent" count the value defaults to 0. A reply without "queued" and with no
            // sent mails counts as not sent, even though the server answered successfully.
            var sent = r.Body?["sent"]?.GetValue<int>() ?? 0;
            if (r.Body?["queued"]?.GetValue<bool>() == true)
                return (true, (r.Body?["info"]?.GetValue<string>() ?? "Wird gesammelt verschickt.")
                            + $" ({DateTime.Now:HH:mm:ss})");
            if (sent > 0)
            {
                var to = r.Body?["to"] is JsonArray ta ? string.Join(", ", ta.Select(x => x?.GetValue<string>())) : "";
                return (true, $"E-Mail über waechter-dienst.example an {to} gesendet ({DateTime.Now:HH:mm:ss}).");
            }
            return (false, "Keine E-Mail gesendet: Es gibt noch keine bestätigte Empfänger-Adresse (Bestätigungs-Link in der Mail anklicken).");
        }
        // Only network problems go to the outbox. Other failures return the server's error
        // straight away.
        if (r.NetworkProblem)
        {
            if (await AddToOutboxAsync(mail))
                return (false, "Server nicht erreichbar – die E-Mail wird automatisch nachgeschickt.");
            return (false, "Server nicht erreichbar – die E-Mail konnte auch nicht zum Nachschicken gespeichert werden.");
        }
        return (false, "E-Mail konnte nicht gesendet werden: " + r.Error);
    }

    // --------------------------------------------------------- Postausgang

    /// <returns>false, wenn der Postausgang nicht geschrieben werden konnte.</returns>
    private async Task<bool> AddToOutboxAsync(Dictionary<string, object?> mail)
    {
        // After appending, entries older than three days are dropped and only the newest 50 are
        // kept. So 50 stored mails plus one new mail lose the oldest. Any exception returns false.
        await _outboxLock.WaitAsync();
        try
        {
            var list = ReadOutbox();
            list.Add(new OutboxItem { Utc = DateTime.UtcNow, Mail = mail });
            Json.WriteAtomic(OutboxFile, list.Where(x => x.Utc > DateTime.UtcNow.AddDays(-3)).TakeLast(50).ToList());
            return true;
        }
        catch { return false; }
        finally { _outboxLock.Release(); }
    }

    /// <summary>
    /// A missing or unreadable file yields an empty list.
    /// </summary>
    private static List<OutboxItem> ReadOutbox()
    {
        try { return Json.Read<List<OutboxItem>>(OutboxFile) ?? new(); } catch { return new(); }
    }

    /// <summary>Schickt länger nicht versendbare Mails nach, wenn der Server wieder erreichbar ist.</summary>
    private async Task FlushOutboxAsync()
    {
        // Returns at once when there is no outbox file or when another outbox operation holds the
        // lock.
        if (!File.Exists(OutboxFile) || !await _outboxLock.WaitAsync(0)) return;
        try
        {
            var list = ReadOutbox();
            var rest = new List<OutboxItem>();
            foreach (var item in list)
            {
                // Mails queued more than three days ago are discarded without sending.
                if (item.Utc < DateTime.UtcNow.AddDays(-3)) continue;     // zu alt

                // The flag is set on the stored item, so it stays set if the item is written back.
                item.Mail["delayed"] = true;
                // CancellationToken.None is used because no caller token exists in this background
                // flush.
                var r = await PostAsync("mail", new Dictionary<string, object?> { ["mail"] = item.Mail }, CancellationToken.None);
                // Only network failures are kept for the next flush. A mail the server rejects, or
                // that fails because no server URL is set, is dropped.
                if (!r.Ok && r.NetworkProblem) rest.Add(item);
            }
            // The file is deleted once nothing is left. Otherwise it is rewritten with the
            // remaining mails.
            if (rest.Count == 0)
                File.Delete(OutboxFile);
            else
                Json.WriteAtomic(OutboxFile, rest);
        }
        catch { /* nächster Durchlauf */ }
        finally { _outboxLock.Release(); }
    }

    /// <summary>Status einer Empfänger-Adresse.</summary>
    public sealed record RecipientState(string email, bool confirmed);

    // ------------------------------------------------------- Befehle, Konto

    /// <summary>Befehl vom Server; das Ergebnis wird mit <see cref="AckAsync"/> gemeldet.</summary>
    public sealed record Command(long Id, string Type, string JobId, JsonObject? Data = null);

    /// <summary>Fordert einen Bestätigungscode an (<paramref name="code"/> leer) oder bestätigt die Adresse.</summary>
    public async Task<(bool ok, bool confirmed, string? error)> MailCodeAsync(
        string email, string code, CancellationToken ct = default)
    {
        // An empty code requests a code with "mail_code", and any other code is checked with
        // "mail_verify". confirmed defaults to false without a reply body.
        var r = await PostAsync(code.Length == 0 ? "mail_code" : "mail_verify",
            new Dictionary<string, object?> { ["email"] = email, ["code"] = code }, ct);
        return (r.Ok, r.Body?["confirmed"]?.GetValue<bool>() ?? false, r.Error);
    }

    /// <summary>SMS-Empfänger: Code anfordern, bestätigen, entfernen.</summary>
    public async Task<(bool ok, string? error)> SmsAsync(string action, string phone, string code,
        CancellationToken ct = default)
    {
        // Any action other than "verify" or "remove" requests a code.
        var r = await PostAsync(action switch { "verify" => "sms_verify", "remove" => "sms_remove", _ => "sms_code" },
            new Dictionary<string, object?> { ["sms"] = new { phone, code } }, ct);
        return (r.Ok, r.Error);
    }

    /// <summary>Meldet <paramref name="running"/> und <paramref name="queued"/> und holt neue Befehle ab.</summary>
    public async Task<List<Command>> PollAsync(object? running, object? queued, CancellationToken ct)
    {
        // The running and queued values pass through unchanged as JSON.
        var r = await PostAsync("poll", new Dictionary<string, object?>
            { ["running"] = running, ["queued"] = queued }, ct);
        var list = new List<Command>();
        // A failed request has no body and yields an empty list. A missing id becomes 0, and a
        // missing type or jobId becomes "".
        if (r.Body?["commands"] is JsonArray arr)
            foreach (var o in arr.OfType<JsonObject>())
                list.Add(new Command(o["id"]?.GetValue<long>() ?? 0,
                    o["type"]?.GetValue<string>() ?? "", o["jobId"]?.GetValue<string>() ?? "",
                    o["data"] as JsonObject));
        return list;
    }

    /// <summary>Meldet das Ergebnis eines Befehls.</summary>
    public async Task AckAsync(long id, bool ok, string message, CancellationToken ct)
    {
        // The reply is ignored, so a failed acknowledgement is not reported to the caller.
        await PostAsync("command_ack", new Dictionary<string, object?>
        {
            ["ack"] = new { id, ok, message }
        }, ct);
    }

    /// <summary>Konto-Aktion (<paramref name="mode"/>) mit Benutzername, Kennwort und E-Mail.</summary>
    public async Task<(bool ok, string? error)> AccountAsync(string mode, string username, string password,
        string email, CancellationToken ct = default)
    {
        // The credentials go inside the nested "account" object, next to the identity and secret
        // that PostAsync always adds.
        var r = await PostAsync("account", new Dictionary<string, object?>
        {
            ["account"] = new Dictionary<string, string>
            {
                ["mode"] = mode, ["username"] = username, ["password"] = password, ["email"] = email
            }
        }, ct);
        return (r.Ok, r.Error);
    }

    /// <summary>Konto-Anmeldung.</summary>
    public async Task<Reply> AccountLoginAsync(string username, string password, CancellationToken ct = default)
        => await PostAsync("account", new Dictionary<string, object?>
        {
            ["account"] = new Dictionary<string, string> { ["mode"] = "login", ["username"] = username, ["password"] = password }
        }, ct);

    /// <summary>Stellt die Server-Daten des PCs <paramref name="sourcePc"/> des Kontos für diesen PC wieder her.</summary>
    public async Task<Reply> AccountRestoreAsync(string username, string password, string sourcePc, bool replace,
        CancellationToken ct = default)
        => await PostAsync("account", new Dictionary<string, object?>
        {
            ["account"] = new Dictionary<string, object?>
            {
                ["mode"] = "restore", ["username"] = username, ["password"] = password,
                ["sourcePc"] = sourcePc, ["replace"] = replace
            }
        }, ct);

    /// <summary>
    /// NetworkProblem is set only for exceptions, 5xx and 404. It decides whether SendMailAsync and
    /// FlushOutboxAsync keep a mail for another attempt.
    /// </summary>
    public sealed record Reply(bool Ok, string? Error, JsonObject? Body, bool NetworkProblem);
}
