/*
 * Converts this PC's configuration to and from the JSON exchanged with the website and with other
 * PCs. ForServer blanks secrets, drops imported jobs and swaps each password field for a
 * hasPassword flag. Hash fingerprints such a JSON object. ApplyFromOtherPc reads JSON in that
 * shape, disables jobs whose flags show a password and keeps this PC's secrets, access data and
 * imported jobs. ApplyWebPatch writes only listed, range-limited fields into existing settings and
 * non-imported jobs, then runs CheckChains to reject missing or circular after-job links, and
 * returns a German summary of what changed.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TalriZa.Core;

// Einstellungen von einem anderen TalriZa-PC holen / mit der Website abgleichen.
//
// Beim Holen wird bewusst NICHTS überschrieben, was diesen PC ausmacht: importierte Jobs,
// Passwörter, Zugangscodes, Konten, Admin-Passwort-Hash. Übernommen wird, was den gemeinsamen Plan
// betrifft (Schreibtischprogramm und Website): Zeitpläne, SMTP, SMS — und die übernommenen Jobs.
// Ein Backup mit Passwort verlangt hier ein neues Passwort und startet vorerst nicht.
public static class ConfigSync
{
    // Einstellungen für die Website — ohne Geheimnisse.
    public static JsonObject ForServer(Configuration cfg)
    {
        // Serializes the whole configuration into a mutable node tree so fields can be blanked
        // without touching cfg. The keys read below ("settings", "jobs", "target"…) come from the
        // naming in Json.Options.
        var cfgJson = JsonSerializer.SerializeToNode(cfg, Json.Options)!.AsObject();
        var settings = cfgJson["settings"]!.AsObject();
        // Secrets are overwritten with empty strings rather than removed, so the keys still exist
        // in the output.
        settings["smtp"]!.AsObject()["passwordProtected"] = "";
        settings["watchdog"]!.AsObject()["keyProtected"] = "";
        settings["watchdog"]!.AsObject()["accounts"] = new JsonArray();
        settings["adminPasswordHash"] = "";
        var jobsOut = new JsonArray();
        // OfType skips null entries in the jobs array.
        foreach (var jb in cfgJson["jobs"]!.AsArray().OfType<JsonObject>())
        {
            // A missing "imported" key reads as null, which is not true, so such a job is kept.
            if (jb["imported"]?.GetValue<bool>() == true) continue;
            var tg = jb["target"]!.AsObject();
            // The flag must be computed before the blanking on the next line; in the other order
            // it would always be false. Example: "abc" gives true, while a missing or empty value
            // gives "" and false.
            tg["hasPassword"] = (tg["passwordProtected"]?.GetValue<string>() ?? "").Length > 0;
            tg["passwordProtected"] = "";
            var ar = jb["archive"]!.AsObject();
            ar["hasPassword"] = (ar["passwordProtected"]?.GetValue<string>() ?? "").Length > 0;
            ar["passwordProtected"] = "";
            jb["hasSourcePassword"] = (jb["sourcePasswordProtected"]?.GetValue<string>() ?? "").Length > 0;
            jb["sourcePasswordProtected"] = "";
            // The node still belongs to the original jobs array, and System.Text.Json refuses to
            // add a node that already has a parent, so a deep copy is added instead.
            jobsOut.Add(jb.DeepClone());
        }
        // Replacing the array is what actually removes the skipped imported jobs from the result.
        cfgJson["jobs"] = jobsOut;
        return cfgJson;
    }

    /// <summary>
    /// SHA-256 of the compact JSON text, with only the first 32 hex characters (128 bits) kept and
    /// lowercased. The text follows the node's key order, so equal content in a different key order
    /// gives a different hash.
    /// </summary>
    public static string Hash(JsonObject node)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(node.ToJsonString(Json.Compact)))).Substring(0, 32).ToLowerInvariant();

    /// <summary>
    /// Jobs counts the non-imported jobs after applying; NeedPassword and MissingSources hold job
    /// names for the caller to report.
    /// </summary>
    public sealed record RestoreResult(int Jobs, List<string> NeedPassword, List<string> MissingSources);

    /// <summary>
    /// source is expected in ForServer's shape, because the password flags are read from the raw
    /// JSON. With sourceExists left null, the source-folder check is skipped.
    /// </summary>
    public static RestoreResult ApplyFromOtherPc(Configuration target, JsonObject source, bool keepSms, Func<string, bool>? sourceExists = null)
    {
        // A JSON null gives a null result, which is turned into a BackupException.
        var src = JsonSerializer.Deserialize<Configuration>(source, Json.Options)
            ?? throw new BackupException("WIEDERH", "Die Einstellungen vom Server sind beschädigt.");
        var needPassword = new List<string>();
        var missingSources = new List<string>();
        var jobs = new List<BackupJob>();
        // Pairs each deserialized job with its raw node by position, which works because both come
        // from the same array. Zip stops at the shorter sequence.
        foreach (var (job, jn) in src.Jobs.Zip(source["jobs"]!.AsArray().OfType<JsonObject>()))
        {
            // ForServer already leaves imported jobs out; this also skips any that still arrive.
            if (job.Imported) continue;
            // An archive password only counts when the job's archive is actually encrypted. A
            // missing source-password flag counts as no password.
            bool HasAnyPassword() => jn["target"]?["hasPassword"]?.GetValue<bool>() == true
                || (jn["archive"]?["hasPassword"]?.GetValue<bool>() == true && job.Archive.Encrypt)
                || (jn["hasSourcePassword"]?.GetValue<bool>() ?? false);
            if (HasAnyPassword())
            {
                needPassword.Add(job.Name);
                // The job is still added below, but disabled, so it cannot run until a new
                // password is set on this PC.
                job.Enabled = false;
            }
            // Liegt die Quelle auf diesem PC nicht vor → Hinweis (nur Ordner-Jobs).
            if (sourceExists is not null && job.Type == JobType.Files
                && job.Sources.Any(p => !sourceExists(p)))
                missingSources.Add(job.Name);
            // Jobs with missing source folders are added anyway; they are only reported.
            jobs.Add(job);
        }
        // The incoming settings object becomes the new one. This PC's secrets and access data are
        // copied into it first, so they survive the replacement at the end.
        var settings = target.Settings;
        var inSettings = src.Settings;
        inSettings.Smtp.PasswordProtected = settings.Smtp.PasswordProtected;   // PC-Geheimnisse bleiben
        inSettings.AdminPasswordHash = settings.AdminPasswordHash;
        // Zugang & Geheimnisse dieses PCs
        inSettings.Watchdog.ServerUrl = settings.Watchdog.ServerUrl;
        inSettings.Watchdog.KeyProtected = settings.Watchdog.KeyProtected;
        inSettings.Watchdog.Accounts = settings.Watchdog.Accounts;
        // With keepSms true, the other PC's SMS settings are taken as a whole. Otherwise only the
        // three trigger flags carry over and every other SMS field starts from its default. The
        // target's own SMS settings are not used in either case.
        if (!keepSms)
            inSettings.Sms = new SmsSettings { OnError = src.Settings.Sms.OnError, OnAlarm = src.Settings.Sms.OnAlarm, OnMissed = src.Settings.Sms.OnMissed };
        // This PC's imported jobs are appended after the incoming ones.
        jobs.AddRange(target.Jobs.Where(j => j.Imported));   // importierte Jobs bleiben (Watchdog-Backup)
        target.Settings = inSettings;
        target.Jobs = jobs;
        // Imported jobs are excluded from the count, so it matches the jobs taken from the other
        // PC.
        return new RestoreResult(jobs.Count(j => !j.Imported), needPassword, missingSources);
    }

    // Kette prüfen: alle "after"-Jobs, der Kreis vorher→nachher
    public static void CheckChains(IEnumerable<BackupJob> jobs)
    {
        // ToDictionary throws ArgumentException if two jobs share an Id.
        var byId = jobs.ToDictionary(x => x.Id);
        foreach (var j in byId.Values.Where(j => j.Schedule.Kind == ScheduleKind.AfterJob))
        {
            // An AfterJobId that matches no job, including an empty one, is rejected.
            if (!byId.ContainsKey(j.Schedule.AfterJobId))
                throw new BackupException("KETTE", $"„{j.Name}“: Bitte auswählen, nach welchem Backup es starten soll.");
            // Walks backwards through predecessors from j and records each Id. The walk ends at a
            // job that is not AfterJob or whose predecessor is unknown. Example: if A is after B
            // and B is after A, the walk from A adds B and then meets A again, so it throws. A job
            // that follows itself fails on the first step.
            var seen = new HashSet<string> { j.Id };
            var cur = j;
            while (cur.Schedule.Kind == ScheduleKind.AfterJob && byId.TryGetValue(cur.Schedule.AfterJobId, out var prev))
            {
                // The walk can also start outside the loop: for C after A with A and B in a loop,
                // checking C reaches the loop and the message names C.
                if (!seen.Add(prev.Id))
                    throw new BackupException("KETTE", $"„{j.Name}“: Diese Reihenfolge würde sich im Kreis drehen (A startet B, B startet A).",
                        "Ein anderes vorheriges Backup wählen.");
                cur = prev;
            }
        }
    }

    // Änderung von der Website übernehmen — genau das, was die Seite anbietet, sonst nichts.
    // Keine Geheimnisse (Passwörter, Zugangs-Code): die liegen geschützt auf diesem PC und
    // werden hier NIE angerührt.
    static readonly Regex TimeRx = new(@"^([01]\d|2[0-3]):[0-5]\d$");

    /// <summary>
    /// Null becomes "", then the value is trimmed and cut to max characters; for example "  abcd "
    /// with max 2 gives "ab". GetValue&lt;string&gt; throws if the node holds a number or bool.
    /// </summary>
    internal static string Str(JsonNode? n, int max) { var t = (n?.GetValue<string>() ?? "").Trim(); return t.Length > max ? t[..max] : t; }

    /// <summary>
    /// A non-array gives an empty list. Entries are trimmed and blanks (and nulls) dropped before
    /// Take, so up to 200 non-empty entries are kept.
    /// </summary>
    internal static List<string> StrList(JsonNode? n) => n is JsonArray a
        ? a.Select(x => (x?.GetValue<string>() ?? "").Trim()).Where(x => x.Length > 0).Take(200).ToList() : new List<string>();

    /// <summary>
    /// Each field is applied only if its key is present, so absent keys leave the current value
    /// untouched. Everything is written directly into cfg: a BackupException partway through leaves
    /// the assignments made before it in place.
    /// </summary>
    public static string ApplyWebPatch(Configuration cfg, JsonObject patch)
    {
        var changes = new List<string>();

        // Turns a rule list into one comparable string, such as "08:00-17:00-active-5", so two
        // lists are compared by content rather than by reference.
        static string Key(IEnumerable<BandwidthRule> rules) => string.Join("|", rules.Select(x => $"{x.From}-{x.To}-{x.When}-{x.MBps}"));

        if (patch["settings"] is JsonObject set)
        {
            if (set["label"] != null) { var v = Str(set["label"], 80); if (v != cfg.Settings.Watchdog.Label) { cfg.Settings.Watchdog.Label = v; changes.Add("PC-Name"); } }
            if (set["recipients"] != null)
            {
                // The recipients are compared only after being split and rejoined with ", ", so
                // text that results in the same list counts as no change.
                var mails = WatchdogClient.SplitMails(Str(set["recipients"], 1000));
                var v = string.Join(", ", mails);
                if (v != cfg.Settings.Smtp.DefaultRecipients) { cfg.Settings.Smtp.DefaultRecipients = v; changes.Add("E-Mail-Empfänger"); }
            }
            // Out-of-range values are clamped, not rejected; for example 9 becomes 4.
            // GetValue<int> throws if the value is not a number.
            if (set["maxParallelJobs"] != null) { var v = Math.Clamp(set["maxParallelJobs"]!.GetValue<int>(), 1, 4); if (v != cfg.Settings.MaxParallelJobs) { cfg.Settings.MaxParallelJobs = v; changes.Add("gleichzeitige Backups"); } }
            if (set["onlyOnAcPower"] != null) { var v = set["onlyOnAcPower"]!.GetValue<bool>(); if (v != cfg.Settings.OnlyOnAcPower) { cfg.Settings.OnlyOnAcPower = v; changes.Add("Akku-Einstellung"); } }
            if (set["idleMinutes"] != null) { var v = Math.Clamp(set["idleMinutes"]!.GetValue<int>(), 1, 240); if (v != cfg.Settings.IdleMinutes) { cfg.Settings.IdleMinutes = v; changes.Add("„nicht benutzt“ nach"); } }
            if (set["bandwidthRules"] is JsonArray barr)
            {
                var br = new List<BandwidthRule>();
                // At most 10 rules are read; non-object entries are skipped.
                foreach (var b in barr.OfType<JsonObject>().Take(10))
                {
                    var from = Str(b["from"], 5); var to = Str(b["to"], 5); var when = Str(b["when"], 10);
                    // TimeRx accepts 00:00 to 23:59 with a two-digit hour, so "7:30" is rejected.
                    if (!TimeRx.IsMatch(from) || !TimeRx.IsMatch(to)) throw new BackupException("BANDBREITE", "Bandbreite: Uhrzeiten bitte als HH:MM angeben.");
                    // An unknown mode quietly becomes "always" instead of failing.
                    if (when != "always" && when != "active" && when != "idle") when = "always";
                    // A missing rate reads as 0.
                    br.Add(new BandwidthRule { From = from, To = to, When = when, MBps = Math.Clamp(b["mbps"]?.GetValue<int>() ?? 0, 0, 10000) });
                }
                // An empty array produces an empty list, which clears any existing rules.
                if (Key(br) != Key(cfg.Settings.BandwidthRules)) { cfg.Settings.BandwidthRules = br; changes.Add("Bandbreite"); }
            }

            if (set["watchdogEnabled"] != null) { var v = set["watchdogEnabled"]!.GetValue<bool>(); if (v != cfg.Settings.Watchdog.Enabled) { cfg.Settings.Watchdog.Enabled = v; changes.Add(v ? "Server-Wächter an" : "Server-Wächter aus"); } }
            // Rounds up to one of three steps: up to 15 gives 15, 16 to 60 gives 60, and anything
            // higher gives 360. For example, 30 becomes 60 and 0 becomes 15.
            if (set["heartbeatMinutes"] != null) { var v = set["heartbeatMinutes"]!.GetValue<int>(); v = v <= 15 ? 15 : (v <= 60 ? 60 : 360); if (v != cfg.Settings.Watchdog.HeartbeatMinutes) { cfg.Settings.Watchdog.HeartbeatMinutes = v; changes.Add("Lebenszeichen"); } }
            // Values outside the three allowed words are ignored without an error.
            if (set["windowsNotifications"] != null) { var v = Str(set["windowsNotifications"], 10); if ((v is "always" or "errors" or "never") && v != cfg.Settings.WindowsNotifications) { cfg.Settings.WindowsNotifications = v; changes.Add("Windows-Meldungen"); } }
            if (set["autoUpdate"] != null) { var v = set["autoUpdate"]!.GetValue<bool>(); if (v != cfg.Settings.AutoUpdate) { cfg.Settings.AutoUpdate = v; changes.Add(v ? "Updates automatisch" : "Updates nur auf Nachfrage"); } }
            if (set["logRetentionDays"] != null) { var v = Math.Clamp(set["logRetentionDays"]!.GetValue<int>(), 30, 3650); if (v != cfg.Settings.LogRetentionDays) { cfg.Settings.LogRetentionDays = v; changes.Add("Protokoll-Aufbewahrung"); } }
            if (set["mail"] is JsonObject mn)
            {
                // Keeps the current value when a flag's key is missing from the patch.
                bool B(string k, bool cur) => mn[k] == null ? cur : mn[k]!.GetValue<bool>();
                // Serializing before and after produces a single "E-Mail-Arten" entry, however
                // many flags changed.
                var m = cfg.Settings.Mail; var before = JsonSerializer.Serialize(m, Json.Compact);
                m.Weekly = B("weekly", m.Weekly); m.DiskHealth = B("diskHealth", m.DiskHealth); m.OfflineMail = B("offlineMail", m.OfflineMail);
                m.SwapReminder = B("swapReminder", m.SwapReminder); m.Trial = B("trial", m.Trial);
                if (JsonSerializer.Serialize(m, Json.Compact) != before) changes.Add("E-Mail-Arten");
            }
            if (set["offlineAlarmDays"] != null) { var v = Math.Clamp(set["offlineAlarmDays"]!.GetValue<int>(), 0, 60); if (v != cfg.Settings.Watchdog.OfflineAlarmAfterDays) { cfg.Settings.Watchdog.OfflineAlarmAfterDays = v; changes.Add("Alarm bei „nicht erreichbar“"); } }
        }

        // The patch can only edit jobs that already exist; it cannot add or remove any.
        if (patch["jobs"] is JsonArray jobs)
        {
            foreach (var jn in jobs.OfType<JsonObject>())
            {
                var id = Str(jn["id"], 40);
                // Imported jobs count as not found, so the website cannot edit them.
                var j = cfg.Jobs.FirstOrDefault(x => x.Id == id && !x.Imported)
                    ?? throw new BackupException("WEB", "Ein Backup aus der Website gibt es auf dem PC nicht mehr.", "Seite neu laden.");
                // Snapshot for the change check at the end of the loop body.
                var before = JsonSerializer.Serialize(j, Json.Compact);
                // A name that is blank after trimming is rejected.
                if (jn["name"] != null) { var nm = Str(jn["name"], 120); if (nm.Length == 0) throw new BackupException("NAME", "Bitte einen Namen für das Backup eingeben."); j.Name = nm; }
                if (jn["enabled"] != null) j.Enabled = jn["enabled"]!.GetValue<bool>();
                // Accepts only lowercase letters, digits and hyphens, or an empty string to clear
                // the icon. Anything else is ignored without an error.
                if (jn["icon"] != null) { var ic = Str(jn["icon"], 30); if (ic.Length == 0 || Regex.IsMatch(ic, "^[a-z0-9-]{1,30}$")) j.Icon = ic; }
                // For example, "#a1b2c3" is stored as "#A1B2C3"; an empty string clears the
                // colour.
                if (jn["color"] != null) { var c = Str(jn["color"], 7); if (c.Length == 0 || Regex.IsMatch(c, "^#[0-9a-fA-F]{6}$")) j.Color = c.ToUpperInvariant(); }
                // Sources are applied only to Files jobs and ignored for other job types. Other
                // keys can still empty the list of excludes.
                if (jn["sources"] != null && j.Type == JobType.Files)
                {
                    var s = StrList(jn["sources"]);
                    if (s.Count == 0) throw new BackupException("QUELLE-LEER", $"„{j.Name}“: Bitte mindestens einen Ordner angeben.");
                    j.Sources = s;
                }
                if (jn["excludes"] != null) j.Excludes = StrList(jn["excludes"]);
                if (jn["versionRetentionDays"] != null) j.VersionRetentionDays = Math.Clamp(jn["versionRetentionDays"]!.GetValue<int>(), 0, 3650);
                if (jn["maxVersionsPerFile"] != null) j.MaxVersionsPerFile = Math.Clamp(jn["maxVersionsPerFile"]!.GetValue<int>(), 0, 1000);
                if (jn["keepImages"] != null) j.Image.KeepVersions = Math.Clamp(jn["keepImages"]!.GetValue<int>(), 1, 50);
                // Applied only to DiskImage jobs; the setting on the line above is applied to
                // every job type.
                if (jn["imageChangesOnly"] != null && j.Type == JobType.DiskImage) j.Image.ChangesOnly = jn["imageChangesOnly"]!.GetValue<bool>();
                if (jn["imageFullEveryWeeks"] != null && j.Type == JobType.DiskImage) j.Image.FullEveryWeeks = Math.Clamp(jn["imageFullEveryWeeks"]!.GetValue<int>(), 1, 12);

                if (jn["notify"] is JsonObject n)
                {
                    if (n["onError"] != null) j.Notify.OnError = n["onError"]!.GetValue<bool>();
                    if (n["onWarning"] != null) j.Notify.OnWarning = n["onWarning"]!.GetValue<bool>();
                    // The value must parse as a SuccessMail name; anything else is ignored.
                    if (n["onSuccess"] != null && Enum.TryParse<SuccessMail>(Str(n["onSuccess"], 10), out var sm)) j.Notify.OnSuccess = sm;
                    if (n["onCheckProblem"] != null) j.Notify.OnCheckProblem = n["onCheckProblem"]!.GetValue<bool>();
                    if (n["onTargetFull"] != null) j.Notify.OnTargetFull = n["onTargetFull"]!.GetValue<bool>();
                    if (n["onSwap"] != null) j.Notify.OnSwap = n["onSwap"]!.GetValue<bool>();
                    if (n["onNotStarted"] != null) j.Notify.OnNotStarted = n["onNotStarted"]!.GetValue<bool>();
                    if (n["recipients"] != null) j.Notify.Recipients = string.Join(", ", WatchdogClient.SplitMails(Str(n["recipients"], 1000)));
                }
                if (jn["consistency"] is JsonObject cn)
                {
                    if (cn["enabled"] != null) j.Consistency.Enabled = cn["enabled"]!.GetValue<bool>();
                    // Only these three intervals are accepted; other text is ignored.
                    if (cn["interval"] != null) { var iv = Str(cn["interval"], 10); if (iv is "daily" or "weekly" or "monthly") j.Consistency.Interval = iv; }
                    if (cn["full"] != null) j.Consistency.Full = cn["full"]!.GetValue<bool>();
                }
                // USB options are applied only when the target is a USB drive.
                if (j.Target.Kind == TargetKind.Usb)
                {
                    if (jn["usbRotate"] != null) j.Target.UsbRotate = jn["usbRotate"]!.GetValue<bool>();
                    if (jn["usbRotateDays"] != null) j.Target.UsbRotateDays = Math.Clamp(jn["usbRotateDays"]!.GetValue<int>(), 1, 90);
                    // Names are set only for disk Ids the job already knows. An empty name removes
                    // the entry.
                    if (jn["usbDiskNames"] is JsonObject ndn)
                        foreach (var kv in ndn)
                            if (j.Target.UsbDiskIds.Contains(kv.Key))
                            {
                                var label = Str(kv.Value, 40);
                                if (label.Length == 0) j.Target.UsbDiskNames.Remove(kv.Key);
                                else j.Target.UsbDiskNames[kv.Key] = label;
                            }
                }

                if (jn["schedule"] is JsonObject sn)
                {
                    var s = j.Schedule;
                    // The kind is set before the days check below, because that check uses the
                    // kind that has just been set.
                    if (sn["kind"] != null) { if (!Enum.TryParse<ScheduleKind>(Str(sn["kind"], 20), out var k)) throw new BackupException("ZEITPLAN", "Unbekannte Zeitplan-Art."); s.Kind = k; }
                    if (sn["time"] != null) { var tm = Str(sn["time"], 5); if (!TimeRx.IsMatch(tm)) throw new BackupException("ZEITPLAN", $"„{j.Name}“: Uhrzeit bitte als HH:MM angeben."); s.Time = tm; }
                    if (sn["days"] is JsonArray dn)
                    {
                        // Day names that do not parse, and nulls, are dropped; duplicates are
                        // removed.
                        var dlist = dn.Select(x => Enum.TryParse<DayOfWeek>(x?.GetValue<string>(), out var d) ? d : (DayOfWeek?)null)
                            .OfType<DayOfWeek>().Distinct().ToList();
                        // Weekly, Monthly and AfterJob schedules require at least one day.
                        if (dlist.Count == 0 && s.Kind is ScheduleKind.Weekly or ScheduleKind.Monthly or ScheduleKind.AfterJob)
                            throw new BackupException("ZEITPLAN", $"„{j.Name}“: Bitte mindestens einen Wochentag wählen.");
                        s.Days = dlist;
                    }
                    // A weekly schedule keeps only its first day. This runs even when the patch
                    // has no "days" key.
                    if (s.Kind == ScheduleKind.Weekly && s.Days.Count > 1) s.Days = new List<DayOfWeek> { s.Days[0] };
                    if (sn["dayOfMonth"] != null) s.DayOfMonth = Math.Clamp(sn["dayOfMonth"]!.GetValue<int>(), 1, 28);
                    if (sn["monthWeek"] != null) s.MonthWeek = Math.Clamp(sn["monthWeek"]!.GetValue<int>(), 0, 5);
                    if (sn["monthWeekday"] != null && Enum.TryParse<DayOfWeek>(Str(sn["monthWeekday"], 12), out var wd)) s.MonthWeekday = wd;
                    if (sn["startupDays"] is JsonArray sd)
                        s.StartupDays = sd.Select(x => Enum.TryParse<DayOfWeek>(x?.GetValue<string>(), out var d) ? d : (DayOfWeek?)null).OfType<DayOfWeek>().Distinct().ToList();
                    if (sn["intervalHours"] != null) s.IntervalHours = Math.Clamp(sn["intervalHours"]!.GetValue<int>(), 1, 24);
                    // AfterJobId wird unabhängig von der Zeitplan-Art übernommen.
                    if (sn["afterJobId"] != null) s.AfterJobId = Str(sn["afterJobId"], 40);
                    if (sn["startupDelayMinutes"] != null) s.StartupDelayMinutes = Math.Clamp(sn["startupDelayMinutes"]!.GetValue<int>(), 0, 120);
                    if (sn["catchUpMissed"] != null) s.CatchUpMissed = sn["catchUpMissed"]!.GetValue<bool>();
                    if (sn["watchdogEnabled"] != null) s.WatchdogEnabled = sn["watchdogEnabled"]!.GetValue<bool>();
                    if (sn["wakeToRun"] != null) s.WakeToRun = sn["wakeToRun"]!.GetValue<bool>();
                    if (sn["afterAction"] != null) { var aa = Str(sn["afterAction"], 12); if (aa is "none" or "sleep" or "hibernate" or "shutdown") s.AfterAction = aa; }
                }
                // Records the job only if its serialized form actually changed; sending back the
                // same values adds nothing.
                if (JsonSerializer.Serialize(j, Json.Compact) != before) changes.Add($"„{j.Name}“");
            }
        }

        // Checks all jobs, imported ones included, after the patch. If it throws, the changes made
        // above stay in cfg.
        CheckChains(cfg.Jobs);   // A-startet-B im Kreis ist nicht erlaubt

        // The summary lists the labels in the order they were applied.
        return changes.Count == 0 ? "Keine Änderungen." : "Geändert: " + string.Join(", ", changes) + ".";
    }
}
