/*
 * Handles the local web interface's API. GuardRequest runs before every request: it sets no-sniff
 * and no-store headers, and for /api/ paths it checks the shared token, the admin-or-password rule
 * for changes, and the license. It also turns any handler exception into a 400 JSON answer.
 * Handlers reach state only through the fields Program fills in, mainly the orchestrator's
 * configuration, run log, job state and progress. Login adds sessions, GuardRequest extends them,
 * and AuthState and ChangePassword read them. Other handlers scan and adopt remote SFTP backups,
 * browse manifests and answer tray polls.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TalriZa.Core;
using static Program;

namespace TalriZa.Service;

/// <summary>Die Handler der REST-Schnittstelle; Program.ServeAsync setzt die Felder und verknüpft die Routen.</summary>
internal sealed partial class Endpoints
{
    internal IPlatform platform = null!;
    internal Orchestrator orch = null!;
    /// <summary>
    /// This is the shared secret that every /api/ request must send. GuardRequest compares it byte
    /// for byte with the header value, or with the t query value when the header is empty.
    /// </summary>
    internal string token = "";
    /// <summary>
    /// Maps a session id to its UTC expiry. Login adds entries that last eight hours, and
    /// GuardRequest pushes the expiry forward on each restricted request. Entries are only compared
    /// with UtcNow here, never removed.
    /// </summary>
    internal ConcurrentDictionary<string, DateTime> sessions = null!;
    internal RestoreService restore = null!;

    // Sicherheits-Kopfzeilen für jede Antwort; nur die API verlangt das Token
    internal async Task GuardRequest(HttpContext ctx, Func<Task> next)
    {
        // A missing path becomes the empty string, which does not start with /api/ and so takes
        // the open branch below.
        var path = ctx.Request.Path.Value ?? "";
        ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
        ctx.Response.Headers["Cache-Control"] = "no-store";
        // Non-API paths skip the token, admin and license checks, and also the exception-to-JSON
        // mapping at the end.
        if (!path.StartsWith("/api/")) { await next(); return; }       // Seiten + statische Dateien offen
        // Token aus der Kopfzeile oder ersatzweise aus der Adresse: schützt die API vor fremden Websites
        var sent = ctx.Request.Headers["X-DALNOZO-Token"].ToString();
        if (sent.Length == 0) sent = ctx.Request.Query["t"].ToString();
        // FixedTimeEquals does not stop at the first differing byte, and arrays of different
        // lengths count as unequal. A wrong or missing token gets 401 before any handler runs.
        if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
            System.Text.Encoding.UTF8.GetBytes(sent), System.Text.Encoding.UTF8.GetBytes(token)))
        {
            ctx.Response.StatusCode = 401;
            await ctx.Response.WriteAsJsonAsync(new { error = "Kein Zugriff. Bitte DALNOZO-Backup über das Desktop-Symbol öffnen." });
            return;
        }
        // A request counts as a change only when it is not a GET and is not on the listed prefixes
        // or paths. For example, POST /api/jobs is a change, POST /api/tray/start is not, and any
        // GET is not.
        var isChange = !HttpMethods.IsGet(ctx.Request.Method)
                     && !path.StartsWith("/api/auth/")      // Anmelden/Passwort
                     && !path.StartsWith("/api/tray/")      // Tray-Aufgaben
                     && !path.StartsWith("/api/ui/")        // Einstellungen der Oberfläche
                     && path != "/api/update/check"          // liest nur
                     && path != "/api/power/cancel";         // sonst kann ein Nutzer den Neustart nicht mehr abwehren
        // Restricted adds the file browser /api/fs even for GET. It also adds non-GET
        // /api/auth/password, which the auth prefix had exempted from isChange.
        var restricted = isChange || path == "/api/fs" || (path == "/api/auth/password" && !HttpMethods.IsGet(ctx.Request.Method));
        if (restricted)
        {
            // Starting or cancelling a job skips the admin-only rule when no password is set. With
            // a password, it still needs a session like every other restricted path.
            var isRunOrCancel = Regex.IsMatch(path, @"^/api/jobs/[^/]+/(run|cancel)$");
            var adminPwHash = orch.Config.Current.Settings.AdminPasswordHash;
            if (!isRunOrCancel && adminPwHash.Length == 0)
            {
                // Kein Programm-Passwort gesetzt: Änderungen nur für Administratoren dieses PCs
                var caller = platform.Caller(ctx.Connection.RemotePort, Port);
                // The caller is looked up from the connection's remote port and the service Port.
                // When Known is false no account was found, so the message leaves out the account
                // name.
                if (!caller.Admin)
                {
                    // Ist der Anrufer unbekannt, kommt die Meldung ohne Kontonamen
                    ctx.Response.StatusCode = 403;
                    await ctx.Response.WriteAsJsonAsync(new
                    {
                        error = caller.Known
                            ? $"Änderungen sind nur für Administratoren dieses PCs möglich (angemeldet: {caller.User})."
                            : "Änderungen sind nur für Administratoren dieses PCs möglich.",
                        fix = "Als Administrator anmelden – oder einen Administrator bitten, unter Einstellungen › Sicherheit ein Programm-Passwort festzulegen. Mit dem Passwort kann dann jeder Benutzer Änderungen machen.",
                        category = "NUR-ADMIN"
                    });
                    return;
                }
            }
            // With a password set, every restricted path except the password endpoint needs a
            // session header. ChangePassword checks the session itself so that the password can be
            // changed.
            if (restricted && path != "/api/auth/password" && adminPwHash.Length > 0)
            {
                // Programm-Passwort gesetzt: Änderungen brauchen eine gültige Sitzung
                var session = ctx.Request.Headers["X-DALNOZO-Session"].ToString();
                // A missing, unknown or expired session gets 403 with login = true, which lets the
                // page show its sign-in form.
                if (session.Length == 0 || !sessions.TryGetValue(session, out var until) || until < DateTime.UtcNow)
                {
                    ctx.Response.StatusCode = 403;
                    await ctx.Response.WriteAsJsonAsync(new { error = "Für Änderungen bitte mit dem Programm-Passwort anmelden.", login = true });
                    return;
                }
                // This is a sliding expiry: each accepted restricted request moves the session's
                // end to eight hours from now.
                sessions[session] = DateTime.UtcNow.AddHours(8);   // Sitzung verlängert sich mit jeder Änderung
            }
        }
        // Ohne gültige Lizenz keine Sicherung starten (Testzeitraum oder abgelaufen)
        if (IsRestrictedAction(ctx.Request.Method, path))
        {
            var license = orch.License.Info;
            // IsRestrictedAction picks which requests need a license. When no license info is
            // loaded yet, the request passes.
            if (license != null && !license.CanRun)
            {
                ctx.Response.StatusCode = 400;
                await ctx.Response.WriteAsJsonAsync(new { error = license.BlockedText, fix = "", category = "LIZENZ", blocked = true });
                return;
            }
        }
        // Handlers throw BackupException for user errors. Any exception lands here and goes back
        // as status 400 with the category, reason and fix from ErrorExplainer.
        try { await next(); }
        catch (Exception e)
        {
            var (cat, reason, fix) = ErrorExplainer.Explain(e);
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsJsonAsync(new { error = reason, fix, category = cat });
        }
    }

    // Mit Passwort dürfen nur Angemeldete Änderungen machen, ohne Passwort nur Administratoren.
    internal IResult AuthState(HttpContext http)
    {
        var hasPw = orch.Config.Current.Settings.AdminPasswordHash.Length > 0;
        var sessionHeader = http.Request.Headers["X-DALNOZO-Session"].ToString();
        // Without a password everyone counts as logged in. With one, a session header must name an
        // entry whose expiry is still in the future.
        var loggedIn = !hasPw
            || (sessionHeader.Length > 0 && sessions.TryGetValue(sessionHeader, out var until) && until > DateTime.UtcNow);
        var caller = platform.Caller(http.Connection.RemotePort, Port);
        // canChange repeats GuardRequest's rule: with a password a live session is required,
        // without one only admin callers qualify.
        return Results.Ok(new { hasPassword = hasPw, loggedIn, isAdmin = caller.Admin, username = caller.User, canChange = hasPw ? loggedIn : caller.Admin });
    }

    internal IResult Login(LoginDto dto)
    {
        var storedHash = orch.Config.Current.Settings.AdminPasswordHash;
        // A null password is checked as the empty string.
        if (!PasswordHash.Verify(dto.Password ?? "", storedHash))
        {
            // The pause happens only after a wrong password, so a correct login answers at once.
            System.Threading.Thread.Sleep(800);   // Bremse gegen Raten
            return Results.Json(new { error = "Das Passwort ist falsch." }, statusCode: 403);
        }
        // 24 random bytes give a 48-character hex session id, valid for eight hours from now.
        var session = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
        sessions[session] = DateTime.UtcNow.AddHours(8);
        return Results.Ok(new { session });
    }

    internal IResult ChangePassword(PasswordDto dto, HttpRequest req)
    {
        var cur = orch.Config.Current.Settings;
        // Once a password exists, changing or clearing it needs a live session. Without one,
        // anyone who passed GuardRequest, an admin in that case, may set the first password.
        if (cur.AdminPasswordHash.Length > 0)   // Passwort ändern geht nur als Angemeldeter
        {
            var session = req.Headers["X-DALNOZO-Session"].ToString();
            // An empty header finds no entry and is refused.
            if (!sessions.TryGetValue(session, out var until) || until < DateTime.UtcNow)
                return Results.Json(new { error = "Bitte zuerst anmelden." }, statusCode: 403);
        }
        // An empty new password clears the hash, which turns password mode off. GuardRequest then
        // falls back to admin-only changes.
        if (string.IsNullOrEmpty(dto.NewPassword))
        {
            orch.Config.Update(c => c.Settings.AdminPasswordHash = "");
            return Results.Ok(new { ok = true });
        }
        // The length rule applies only to a non-empty password. For example, five characters are
        // refused and six are accepted.
        if (dto.NewPassword.Length < 6) return Results.BadRequest(new { error = "Das Passwort muss mindestens 6 Zeichen haben." });
        orch.Config.Update(c => c.Settings.AdminPasswordHash = PasswordHash.Create(dto.NewPassword));
        return Results.Ok(new { ok = true });
    }

    internal IResult Status(HttpContext http)
    {
        var cfg = orch.Config.Current;
        var now = DateTime.Now;
        // The runs of the last seven days feed the counters and the last-error card below.
        var history = orch.Log.Recent(7);
        var jobs = cfg.Jobs.Select(j =>
        {
            var st = orch.State.Get(j.Id);
            // Only enabled jobs get a next run. Schedule kinds without time slots return null from
            // NextSlotAfter.
            var next = j.Enabled ? Schedule.NextSlotAfter(j.Schedule, now) : null;
            orch.Progress.TryGetValue(j.Id, out var prog);
            return new
            {
                id = j.Id, name = j.Name, description = j.Description, enabled = j.Enabled,
                type = j.Type, target = j.Target.Describe(), targetKind = j.Target.Kind,
                // Hyper-V-Auftrag nennt die VMs, Browser-Auftrag die Beschriftungen seiner Quellen
                // (ohne Lesezeichen-Export und Local State), Datei-Auftrag die Quellen selbst
                sources = j.HyperV.Enabled ? j.HyperV.VmNames
                    : j.Browser.Enabled
                        ? j.Sources.Where(x => j.SourceLabels.ContainsKey(x)
                            && j.SourceLabels[x] != "Lesezeichen (HTML für jeden Browser)"
                            && !j.SourceLabels[x].Contains("Local State")).Select(x => j.SourceLabels[x]).ToList()
                        : j.Sources,
                isBrowser = j.Browser.Enabled,
                isHyperV = j.HyperV.Enabled && j.Type == JobType.Files,
                imported = j.Imported, scheduleText = Schedule.Describe(j.Schedule, cfg.Jobs.FirstOrDefault(x => x.Id == j.Schedule.AfterJobId)?.Name),
                nextRun = next, lastRun = st.LastRunUtc, lastStatus = st.LastStatus, acknowledged = st.Acknowledged,
                lastSummary = st.LastSummary, lastErrorCode = st.LastErrorCode, running = orch.IsRunning(j.Id),
                queued = orch.IsQueued(j.Id), progress = prog, storage = st.Storage, icon = j.Icon, color = j.Color,
                // Zuletzt gemessene Geschwindigkeit
                speedMBps = st.RunHistory.LastOrDefault(r => r.Bytes > 0)?.MBps,
                networkRule = NetworkRule.Applies(j) ? NetworkRule.DescribeList(j.Schedule) : null,
                waitingForNetwork = orch.IsWaitingForNetwork(j.Id),
                // Kapazitätsprognose für das Ziel
                capacityWarning = Capacity.ForJob(j, st),
                // Stand der Datenträger-Rotation
                rotation = UsbRotation.Evaluate(j.Target, st, null),
                // Ergebnis des letzten Nach-Prüfungs-Laufs, damit die Kachel es dauerhaft anzeigt
                check = st.CheckStatus.Length == 0 ? null
                    : new { status = st.CheckStatus, lastUtc = st.CheckLastUtc, summary = st.CheckSummary }
            };
        }).ToList();
        // This is the job with the earliest next run; jobs without one are left out, and it stays
        // null when no job has a next run.
        var nextJob = jobs.Where(j => j.nextRun.HasValue).OrderBy(j => j.nextRun).FirstOrDefault();
        // Recent returns the newest runs first, so this is the newest error or alarm of the seven
        // days.
        var lastFailure = history.FirstOrDefault(r => r.Status == RunStatus.Error || r.Status == RunStatus.Alarm);
        // Welche Vorsorge- und Prüfeinstellungen stehen an? Nur der Anzeigecount; die Einstellungsseite
        // kennt die Einzelheiten
        var r = cfg.Settings.Ransomware;
        // Only the count of enabled flags out of the total goes to the page, for example 3 of 5.
        var ransomware = new[] { r.DedicatedServiceAccount, r.ConnectTargetsOnlyDuringBackup, r.DetectionEnabled, r.ImmutableVersions, r.OfflineCopyReminder };
        // lastError is shown only while its job's last status is not Success, the failure is not
        // acknowledged, and the job is neither running nor queued. In any of those cases it is
        // null.
        return Results.Ok(new { version = AppInfo.Version, machine = platform.MachineName,
            watchdogId = orch.Watchdog.DeviceId, watchdogConfigured = cfg.Settings.Watchdog.ServerUrl.Length > 0,
            serverSince = orch.StartedUtc, userActive = orch.UserActive,
            // Aktuelles Tempolimit
            bandwidthLimit = Bandwidth.Limit(cfg.Settings, 0, DateTime.Now, orch.UserActive), jobs,
            nextRun = nextJob is null ? null : new { name = nextJob.name, nextRun = nextJob.nextRun },
            counts = new { success = history.Count(r => r.Status == RunStatus.Success), warning = history.Count(r => r.Status == RunStatus.Warning),
                failed = history.Count(r => r.Status == RunStatus.Error || r.Status == RunStatus.Alarm), bytes = history.Sum(r => r.BytesCopied) },
            lastError = lastFailure == null || jobs.Any(j => j.id == lastFailure.JobId && j.lastStatus == RunStatus.Success) || orch.State.Get(lastFailure.JobId).Acknowledged || orch.IsRunning(lastFailure.JobId) || orch.IsQueued(lastFailure.JobId) ? null
                : new { id = lastFailure.Id, jobId = lastFailure.JobId, job = lastFailure.JobName, time = lastFailure.StartUtc,
                    reason = lastFailure.Reason, fix = lastFailure.Fix, status = lastFailure.Status, mail = lastFailure.MailInfo },
            alarm = orch.Alarm,
            license = LicenseJson(orch),
            ransomware = new { on = ransomware.Count(x => x), total = ransomware.Length },
            watchdogState = new { enabled = cfg.Settings.Watchdog.Enabled, lastOkUtc = orch.Watchdog.LastOkUtc, lastError = orch.Watchdog.LastError,
                pcId = orch.Watchdog.PcId.Substring(0, 8).ToUpperInvariant(), name = orch.Watchdog.DisplayName, recipients = orch.Watchdog.Recipients,
                accounts = orch.Watchdog.LastOkUtc == null ? cfg.Settings.Watchdog.Accounts : orch.Watchdog.Accounts,
                website = orch.Watchdog.Website.Length > 0 ? orch.Watchdog.Website : cfg.Settings.Watchdog.ServerUrl.Replace("api.php", "") },
            hasPassword = cfg.Settings.AdminPasswordHash.Length > 0,
            readOnly = cfg.Settings.AdminPasswordHash.Length == 0 && !platform.Caller(http.Connection.RemotePort, Port).Admin,
            health = orch.DiskHealth.Disks.Where(d => d.Level is "bad" or "warn")
                .Select(d => new { name = d.Name, level = d.Level, text = d.Text, drives = d.Drives, isSystem = d.IsSystem, isBackup = d.IsBackup, present = d.Present }).ToList() });
    }

    internal IResult GetConfig() =>
        Results.Text(ConfigJson(orch.Config.Current).ToJsonString(Json.Options), "application/json");

    internal async Task<IResult> SaveJobs(HttpRequest req)
    {
        // The body is parsed as a node once so that it can be turned into the job and also passed
        // to ApplySecrets with its raw fields.
        var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
        var job = JsonSerializer.Deserialize<BackupJob>(body, Json.Options)!;
        // An empty or unknown id counts as a new job: the license is checked, and the id becomes
        // the first 12 of the 32 hex digits of a new Guid in N format.
        if (string.IsNullOrWhiteSpace(job.Id) || orch.Config.FindJob(job.Id) == null)
        {
            var lic = orch.License.Info;
            if (lic != null && !lic.CanRun)
                throw new BackupException("LIZENZ", "Neue Backups lassen sich erst anlegen, wenn DALNOZO-Backup aktiviert ist. " + lic.BlockedText);
            job.Id = Guid.NewGuid().ToString("N").Substring(0, 12);
            job.CreatedUtc = DateTime.UtcNow;
        }
        var old = orch.Config.FindJob(job.Id);
        // old is null for a new job, so ApplySecrets has no stored job to take secrets from.
        ApplySecrets(body, job, old, platform, orch.Config.FindJob);
        // Browser jobs are always saved as encrypted archives. A missing archive password throws
        // after the flags are set, so nothing is saved.
        if (job.Browser.Enabled && job.Type == JobType.Files)
        {
            if (job.Browser.Profiles.Count == 0)
                throw new BackupException("BROWSER-LEER", "Bitte mindestens einen Browser bzw. ein Profil auswählen.");
            BrowserData.ApplyToJob(job, BrowserData.Find(null));
            job.Archive.Enabled = true;
            job.Archive.Encrypt = true;
            if (string.IsNullOrEmpty(job.Archive.PasswordProtected))
                throw new BackupException("PASSWORT-LEER", "Browser-Daten werden immer verschlüsselt gesichert. Bitte unter „Verschlüsselung“ ein Passwort eingeben.");
        }
        if (job.HyperV.Enabled && job.Type == JobType.Files)
        {
            // The add-on check is skipped when the stored job already had virtual machine backup
            // on, so an existing job can still be saved.
            if (!Addons.IsActive(HyperV.Addon) && old?.HyperV.Enabled != true)
                throw new BackupException("HYPERV-ZUSATZ", "Für Hyper-V-Backups muss der Zusatz „Hyper-V sichern“ freigeschaltet sein.", "Im Programm unter „Hyper-V“ freischalten.");
            if (job.HyperV.VmIds.Count == 0)
                throw new BackupException("QUELLE-LEER", "Bitte mindestens eine virtuelle Maschine auswählen.");
            job.Browser.Enabled = false;
            HyperV.ApplyToJob(job);
        }
        ValidateJob(job);
        // Chains are checked on the job list as it will look after saving, with this job replacing
        // its stored version.
        ConfigSync.CheckChains(orch.Config.Current.Jobs.Where(j => j.Id != job.Id).Append(job));
        orch.Config.Update(c =>
        {
            // An existing job is replaced at its index, which keeps the job order; a new one is
            // appended at the end.
            int index = c.Jobs.FindIndex(j => j.Id == job.Id);
            if (index >= 0) c.Jobs[index] = job;
            else c.Jobs.Add(job);
        });
        return Results.Ok(new { id = job.Id });
    }

    internal async Task<IResult> StorageCancel(HttpRequest req)
    {
        var body = (await JsonNode.ParseAsync(req.Body))?.AsObject();
        // A missing body or allocId sends id 0 to the remote cancel call.
        int id = body?["allocId"]?.GetValue<int>() ?? 0;
        var result = await DalnozoStorage.CallAsync("cancel", new { allocId = id, confirm = body?["confirm"]?.GetValue<string>() ?? "" });
        // Forget runs whether or not the remote cancel succeeded, so the local entry for this
        // allocation is dropped even when the result reports a failure.
        DalnozoStorage.Forget(id);
        // Jobs still pointing at the cancelled allocation are not changed here; their names
        // are only returned so the caller can show which backups lose their target.
        var affected = orch.Config.Current.Jobs
            .Where(j => j.Target.Kind == TargetKind.DalnozoStorage && j.Target.StorageId == id)
            .Select(j => j.Name)
            .ToList();
        // The names of the affected jobs are written into the remote result object before it goes
        // back as raw JSON.
        result["jobsAffected"] = new JsonArray(affected.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
        return Results.Text(result.ToJsonString(), "application/json");
    }

    internal async Task<IResult> StorageBackups()
    {
        var list = await DalnozoStorage.CallAsync("list", null);
        // PC folder name for this machine, used to flag entries as ownPc by exact,
        // case-sensitive comparison with the remote folder name.
        string me = DalnozoStorage.PcFolder(DalnozoStorage.Identity?.Invoke().Item2 ?? "", Environment.MachineName);
        var jobs = orch.Config.Current.Jobs;
        var found = new List<object>();
        // Each allocation is scanned in turn; a failure on one adds an error entry for that
        // allocId and the scan goes on with the next.
        foreach (var alloc in list["allocs"]?.AsArray() ?? new JsonArray())
        {
            int id = alloc!["id"]!.GetValue<int>();
            // Blocked allocations are skipped entirely and produce no entry, not even an
            // error.
            if (alloc["status"]?.GetValue<string>() == "blocked") continue;
            try
            {
                await Task.Run(() =>
                {
                    // Each allocation opens its own SFTP connection, which is disposed when this
                    // Task.Run ends.
                    using var storage = new SftpStorage(DalnozoStorage.GetAccess(id, null), id, "DALNOZO-Backup", "TalriZa Speicher");
                    // Only the first 50 PC folders and the first 50 job folders per PC are
                    // looked at, which caps one allocation at 2500 job folders.
                    foreach (var pc in storage.ListDirectories("").Take(50))
                    {
                        foreach (var jf in storage.ListDirectories(pc).Take(50))
                        {
                            // A job matches a remote folder when it targets this allocation,
                            // its SubFolder equals the PC folder and its sanitised folder name
                            // equals the job folder, both ignoring case.
                            var imageJob = jobs.FirstOrDefault(j => j.Target.Kind == TargetKind.DalnozoStorage && j.Target.StorageId == id
                                && string.Equals(j.Target.SubFolder, pc, StringComparison.OrdinalIgnoreCase)
                                && string.Equals(TargetResolver.Safe(j.FolderName), jf, StringComparison.OrdinalIgnoreCase));
                            // The listing of the Images folder is fetched once and used both to
                            // find the images and to look up the info file.
                            var files = storage.ListFiles(RelPath.Combine(new[] { pc, jf, "Images" })).ToList();
                            // Image names are sorted descending as strings, so images[0] is
                            // taken as the newest only while names sort in time order.
                            var images = files.Where(JobRunner.IsImageName).OrderByDescending(x => x).ToList();
                            if (images.Count > 0)
                            {
                                DiskImageInfo? info = null;
                                // Details come only from the info file of images[0]; a missing
                                // or unreadable info file leaves info null and the fallbacks
                                // below apply.
                                string infoName = Path.GetFileName(ImageCrypto.InfoPath(images[0]));
                                if (files.Contains(infoName))
                                {
                                    try
                                    {
                                        using var s = storage.OpenRead(RelPath.Combine(new[] { pc, jf, "Images", infoName }));
                                        info = JsonSerializer.Deserialize<DiskImageInfo>(s, Json.Options);
                                    }
                                    catch { }
                                }
                                // Task.Run is awaited before the next allocation starts, so
                                // this lock never contends; it only matters if the scan is
                                // made concurrent.
                                lock (found)
                                {
                                    // Without info, jobName falls back to the folder name. The
                                    // machine falls back to the PC folder with a trailing dash and
                                    // six lowercase hex digits removed, for example
                                    // OFFICE-PC-1a2b3c gives OFFICE-PC.
                                    found.Add(new
                                    {
                                        kind = "image",
                                        allocId = id,
                                        storage = alloc["label"]?.GetValue<string>() ?? "TalriZa Speicher",
                                        pcFolder = pc,
                                        jobFolder = jf,
                                        jobName = string.IsNullOrEmpty(info?.JobName) ? jf : info!.JobName,
                                        machine = string.IsNullOrEmpty(info?.Machine) ? Regex.Replace(pc, "-[0-9a-f]{6}$", "") : info!.Machine,
                                        dateUtc = info?.CreatedUtc,
                                        count = images.Count,
                                        ownPc = pc == me,
                                        jobId = imageJob?.Id,
                                        imported = imageJob?.Imported ?? false
                                    });
                                }
                            }
                            // One job folder can yield both an image entry and a files entry
                            // when it holds images and a manifest.
                            if (storage.FileExists(RelPath.Combine(new[] { pc, jf, Manifest.TargetPath })))
                            {
                                Manifest? m = null;
                                try
                                {
                                    using var v = storage.OpenRead(RelPath.Combine(new[] { pc, jf, Manifest.TargetPath }));
                                    m = JsonSerializer.Deserialize<Manifest>(v, Json.Options);
                                }
                                catch { }
                                // The same rule as for images matches this files entry to a local
                                // job: same allocation, PC subfolder and sanitised folder name,
                                // ignoring case.
                                var filesJob = jobs.FirstOrDefault(j => j.Target.Kind == TargetKind.DalnozoStorage && j.Target.StorageId == id
                                    && string.Equals(j.Target.SubFolder, pc, StringComparison.OrdinalIgnoreCase)
                                    && string.Equals(TargetResolver.Safe(j.FolderName), jf, StringComparison.OrdinalIgnoreCase));
                                lock (found)
                                {
                                    found.Add(new
                                    {
                                        kind = "files",
                                        allocId = id,
                                        storage = alloc["label"]?.GetValue<string>() ?? "TalriZa Speicher",
                                        pcFolder = pc,
                                        jobFolder = jf,
                                        jobName = string.IsNullOrEmpty(m?.JobName) ? jf : m!.JobName,
                                        machine = string.IsNullOrEmpty(m?.Machine) ? pc : m!.Machine,
                                        dateUtc = m?.UpdatedUtc,
                                        count = m?.Files.Count ?? 0,
                                        ownPc = pc == me,
                                        jobId = filesJob?.Id,
                                        imported = filesJob?.Imported ?? false
                                    });
                                }
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Added without the lock, which holds only because the Task.Run above has
                // already ended at this point.
                found.Add(new { allocId = id, error = ex.Message });
            }
        }
        return Results.Ok(new { ok = true, items = found });
    }

    internal async Task<IResult> StorageAdopt(HttpRequest req)
    {
        // The fields marked with ! must be present; a missing one throws, and GuardRequest answers
        // with 400.
        var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
        int id = body["allocId"]!.GetValue<int>();
        string pc = body["pcFolder"]!.GetValue<string>();
        string jf = body["jobFolder"]!.GetValue<string>();
        string pw = body["password"]?.GetValue<string>() ?? "";
        // Both names are single folder segments: "/" and ".." are rejected so they cannot
        // reach outside the allocation.
        if (pc.Contains("..") || jf.Contains("..") || pc.Contains('/') || jf.Contains('/'))
            throw new BackupException("PFAD", "Ungültiger Ordner.");
        // The adopted job writes into the same allocation and PC subfolder that the backup was
        // found in, and it never ejects the target.
        var target = new TargetConfig
        {
            Kind = TargetKind.DalnozoStorage,
            StorageId = id,
            SubFolder = pc,
            StorageLabel = body["storage"]?.GetValue<string>() ?? "TalriZa Speicher",
            EjectAfterBackup = false
        };
        // A missing kind counts as "files"; only the exact string "image" takes the image
        // branch.
        if ((body["kind"]?.GetValue<string>() ?? "files") == "image")
        {
            // A missing jobName or machine falls back to the job folder or the PC folder.
            string jobName = body["jobName"]?.GetValue<string>() ?? jf;
            string machine = body["machine"]?.GetValue<string>() ?? pc;
            // Image jobs are added without a password or remote read; they start disabled and
            // manual, so nothing runs until the user acts.
            var imageJob = new BackupJob
            {
                Name = jobName + " (von " + machine + ", TalriZa Speicher)",
                TargetFolderName = jf,
                Target = target,
                Imported = true,
                Enabled = false,
                Type = JobType.DiskImage,
                Schedule = new ScheduleConfig { Kind = ScheduleKind.Manual, WatchdogEnabled = false },
                Archive = new ArchiveConfig { Enabled = false, Encrypt = true }
            };
            // The job is added inside Config.Update, and its Id is read afterwards for the answer.
            orch.Config.Update(c => AddImportedJob(c, imageJob));
            return Results.Ok(new { ok = true, jobId = imageJob.Id, message = "„" + imageJob.Name + "“ übernommen – Image auswählen und zurückschreiben, starten oder öffnen." });
        }
        // A files import needs the encryption password, because ImportFilesJob reads the
        // remote backup with it before the job is added.
        if (pw.Length == 0)
            throw new BackupException("PASSWORT-LEER", "Bitte das Passwort der Sicherung eingeben.", "Das ist das Verschlüsselungs-Passwort, das beim Einrichten des Backups festgelegt wurde.");
        // The job is added to the config only after ImportFilesJob returns, so a wrong
        // password or unreadable backup adds nothing.
        var job = await Task.Run(() => ImportFilesJob(restore, target, jf, pw));
        orch.Config.Update(c => AddImportedJob(c, job));
        return Results.Ok(new { ok = true, jobId = job.Id, message = "„" + job.Name + "“ übernommen – Sie können jetzt wiederherstellen." });
    }

    // Image aus dem TalriZa Speicher laden
    internal async Task<IResult> DiskDownload(HttpRequest req)
    {
        var body = (await JsonNode.ParseAsync(req.Body))?.AsObject();
        string image = body?["image"]?.GetValue<string>() ?? "";
        // Only values starting with "dalnozo:" are downloaded; any other value is a local path and
        // goes back unchanged without a task.
        if (!image.StartsWith("dalnozo:"))
            return Results.Ok(new { path = image });
        // "dalnozo:<jobId>/<name>" is split once, so the image name may itself contain "/"; with
        // no "/" the name is empty.
        var parts = image.Substring("dalnozo:".Length).Split('/', 2);
        var job = orch.Config.FindJob(parts[0]) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
        string name = parts.Length > 1 ? parts[1] : "";
        // The download runs as an orchestrator task, and the caller gets only the task id to poll
        // for progress.
        var r = orch.StartTask("Image laden: " + job.Name, async (t, ct) =>
        {
            t.Phase = "Image wird aus dem TalriZa Speicher geladen";
            t.Busy = true;
            var sw = Stopwatch.StartNew();
            // DownloadImage runs on the thread pool with the same token passed to both, so a
            // cancel reaches the download.
            string path = await Task.Run(() => orch.Runner.DownloadImage(job, name, (done, total) =>
            {
                // Busy stays true until the first progress report, so the bar shows
                // indeterminate until a byte total is known.
                t.Busy = false;
                // The percentage is rounded to one decimal, for example 3 of 8 bytes gives 37.5. A
                // total of 0 shows 0.
                t.Percent = total > 0 ? Math.Round(done * 100d / total, 1) : 0d;
                // Speed is shown only after half a second, to avoid wild early values; e.g.
                // 52428800 bytes in 5 s gives 10 MB/s.
                double mbs = sw.Elapsed.TotalSeconds > 0.5 ? done / 1048576d / sw.Elapsed.TotalSeconds : 0d;
                // ETA is remaining bytes over speed; e.g. 104857600 bytes left at 10 MB/s
                // gives 10 seconds.
                string eta = mbs > 0.01 && total > done ? Eta.Text((total - done) / (mbs * 1048576d)) : "";
                // Speeds below 10 MB/s show one decimal and higher speeds none, both with the
                // German decimal comma. Speeds of 0.05 MB/s or less are not shown.
                t.Detail = Format.Bytes(done) + " von " + Format.Bytes(total)
                    + (mbs > 0.05 ? " · " + mbs.ToString(mbs < 10d ? "0.0" : "0", CultureInfo.GetCultureInfo("de-DE")) + " MB/s" : "")
                    + (eta.Length > 0 ? " · " + eta : "");
            }, ct), ct);
            // After the download the detail line is replaced by the local path of the image.
            t.Detail = path;
            return "Image heruntergeladen: " + path;
        }, true);
        return Results.Ok(new { taskId = r.Id });
    }

    internal async Task<IResult> TestWatchdog()
    {
        // Sends a test event. On failure the answer carries the watchdog's last error text.
        bool ok = await orch.Watchdog.SendAsync("test", null, null);
        return ok
            ? Results.Ok(new { ok = true, message = "Verbunden – dieser PC ist auf der Website als „" + orch.Watchdog.DisplayName + "“ eingetragen." })
            : Results.BadRequest(new { message = orch.Watchdog.LastError });
    }

    /// <summary>
    /// For example, a wired network named Home with a router id reads LAN „Home“ · Router plus the
    /// id. A wireless network never gets the router part.
    /// </summary>
    internal IResult Networks() => Results.Ok(orch.CurrentNetworks(true).Select(n => new
    {
        kind = n.Kind,
        name = n.Name,
        id = n.Id,
        adapter = n.Adapter,
        text = (n.Kind == "Lan" ? "LAN" : "WLAN") + " „" + (n.Name.Length > 0 ? n.Name : "ohne Namen") + "“"
            + (n.Kind == "Lan" && n.Id.Length > 0 ? " · Router " + n.Id : "")
    }));

    internal async Task<IResult> DiskHealth()
    {
        try
        {
            var health = orch.DiskHealth;
            // Disks are checked on the first request only; later calls reuse the stored result
            // until /api/disk-health/check runs again.
            if (!health.CheckedUtc.HasValue)
                health = await orch.CheckDisksAsync();
            return Results.Ok(DiskStatusJson(health));
        }
        catch (Exception ex)
        {
            // Errors come back with status 200 and failed = true, so the page can show the
            // message in place of the disk list.
            return Results.Json(new { error = ex.GetType().Name + ": " + ex.Message, disks = Array.Empty<object>(), failed = true });
        }
    }

    /// <summary>
    /// This handler always runs a new check, unlike DiskHealth, and so replaces the stored result
    /// the other endpoint reuses.
    /// </summary>
    internal async Task<IResult> DiskHealthCheck()
    {
        var health = await orch.CheckDisksAsync();
        return Results.Ok(DiskStatusJson(health));
    }

    /// <summary>
    /// Recent returns the newest runs first, so Take keeps the newest 1000. Long logs are
    /// shortened: with PreLines 10 and 100 lines, the reply holds 10 lines, the ellipsis and the
    /// last 25.
    /// </summary>
    internal IResult Runs(int? days, string? job)
    {
        // At most 1000 runs; the default range is 30 days here but 365 in the CSV export.
        var list = orch.Log.Recent(days ?? 30, job)
            .Take(1000).Select(r => new
            {
                r.Id,
                r.JobId,
                r.JobName,
                startUtc = r.StartUtc,
                endUtc = r.EndUtc,
                status = r.Status,
                catchUp = r.CatchUp,
                manual = r.Manual,
                summary = r.Summary,
                reason = r.Reason,
                fix = r.Fix,
                errorCode = r.ErrorCode,
                mailInfo = r.MailInfo,
                filesCopied = r.FilesCopied,
                bytesCopied = r.BytesCopied,
                filesSkipped = r.FilesSkipped,
                // Der technische Verlauf – wobei die vorderen Abschnitte
                // (Auftrag, Ziel, Verschlüsseln) bei sehr großen Läufen nicht
                // abgeschnitten werden.
                lines = r.Lines.Count > r.PreLines + 25
                    ? r.Lines.Take(r.PreLines).Concat(new[] { "…" }).Concat(r.Lines.TakeLast(25))
                    : r.Lines
            });
        return Results.Ok(list);
    }

    internal IResult RunsExport(int? days)
    {
        // Semicolons and CRLF line ends match the CSV layout German spreadsheet programs
        // expect.
        var sb = new StringBuilder("Datum;Uhrzeit;Backup;Status;Ergebnis;Grund;Dateien;Bytes\r\n");
        // Rows follow Recent's order, newest run first.
        foreach (var r in orch.Log.Recent(days ?? 365, null))
        {
            // Date and time columns use the PC's local time, not UTC.
            var t = r.StartUtc.ToLocalTime();
            sb.Append($"{t:dd.MM.yyyy};{t:HH:mm};{CsvQuote(r.JobName)};{MailTemplates.StatusText(r.Status)};{CsvQuote(r.Summary)};{CsvQuote(r.Reason)};{r.FilesCopied};{r.BytesCopied}\r\n");
        }
        // The UTF-8 byte order mark is put in front so umlauts in job names open correctly in
        // spreadsheet programs.
        return Results.File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray(),
            "text/csv", $"DALNOZO-Backup-protokoll-{DateTime.Now:yyyy-MM-dd}.csv");
    }

    // Support: Diagnose-Paket (an Support weitergeben)
    internal IResult SupportBundle()
    {
        // leaveOpen is true so disposing the archive writes its end record into ms, which is
        // then still readable for ToArray.
        using var ms = new MemoryStream();
        using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
        {
            var cfgEntry = zip.CreateEntry("konfiguration.json");
            // Configuration goes in through ConfigJson, not as stored.
            using (var sw = new StreamWriter(cfgEntry.Open())) sw.Write(ConfigJson(orch.Config.Current).ToJsonString(Json.Options));
            var logDir = AppPaths.LogDir;
            // Only the three log files with the highest names are included, newest first as
            // long as file names sort by date.
            foreach (var f in Directory.EnumerateFiles(logDir, "*.jsonl").OrderByDescending(f => f).Take(3))
                zip.CreateEntryFromFile(f, "protokoll/" + Path.GetFileName(f));
            // Only the 30 most recently written detail files are included.
            var details = Path.Combine(logDir, "details");
            if (Directory.Exists(details))
                foreach (var f in new DirectoryInfo(details).EnumerateFiles().OrderByDescending(f => f.LastWriteTime).Take(30))
                    zip.CreateEntryFromFile(f.FullName, "details/" + f.Name);
        }
        // The archive was disposed above, so ms now holds the complete zip.
        return Results.File(ms.ToArray(), "application/zip", $"DALNOZO-Backup-support-{platform.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.zip");
    }

    internal IResult RestoreBrowse(string id, string? folder, string? search, bool? refresh)
    {
        var job = orch.Config.FindJob(id) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
        // refresh=true skips the cached manifest; the file and version lists below always use
        // the cache (preferCache: true).
        var m = restore.LoadManifest(job, _ => { }, refresh != true);
        // At most 200 stamps are returned, highest first.
        var stamps = m.Runs.OrderByDescending(r => r).Take(200)
            .Select(r => new { stamp = r, text = RestoreService.StampText(r) });
        return Results.Ok(new
        {
            items = RestoreService.Browse(m, folder ?? "", search ?? ""),
            stamps,
            lastChange = m.UpdatedUtc,
            archive = m.ArchiveMode
        });
    }

    internal IResult RestoreAt(string id, string? folder, string? stamp, string? q)
    {
        var job = orch.Config.FindJob(id) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
        // preferCache is passed as true, so this reads the cached manifest when there is one.
        var m = restore.LoadManifest(job, _ => { }, true);
        // An empty stamp becomes null for FilesAt.
        var all = RestoreService.FilesAt(m, folder ?? "", string.IsNullOrEmpty(stamp) ? null : stamp);
        // The search text is trimmed and matched anywhere in the relative path, ignoring case;
        // totals are counted before filtering.
        var filtered = string.IsNullOrWhiteSpace(q) ? all : all.Where(x => x.Rel.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
        // total, totalBytes and olderVersions count the whole folder, while shown counts the
        // matches. items is capped at 1000, and tooMany tells the page that more matched.
        return Results.Ok(new
        {
            total = all.Count,
            totalBytes = all.Sum(x => x.Size),
            olderVersions = all.Count(x => x.Older),
            shown = filtered.Count,
            items = filtered.Take(1000),
            tooMany = filtered.Count > 1000
        });
    }

    internal IResult RestoreVersions(string id, string key)
    {
        var job = orch.Config.FindJob(id) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
        var m = restore.LoadManifest(job, _ => { }, true);
        return Results.Ok(RestoreService.Versions(m, key));
    }

    internal async Task<IResult> LicenseActivate(HttpRequest req)
    {
        var n = await JsonNode.ParseAsync(req.Body);
        string key = n?["key"]?.GetValue<string>() ?? "";
        // replace is used only when it is a JSON string value; any other type counts as none.
        string? replace = n?["replace"] is JsonValue rv && rv.TryGetValue<string>(out var rs) ? rs : null;
        if (string.IsNullOrWhiteSpace(key))
            return Results.BadRequest(new { error = "Bitte den Key eingeben." });
        var r = await orch.License.ActivateAsync(key, replace, "im Programm");
        // The heartbeat is started but not awaited, so its result does not affect this answer.
        _ = orch.Watchdog.SendAsync("heartbeat");
        // When every seat is taken, the answer is status 200 with ok false and the active PCs
        // listed. The page can then call again with replace set to the seat to free.
        if (r.NeedReplace)
            return Results.Ok(new { ok = false, needReplace = true, seats = r.Seats,
                active = r.Active.Select(a => new { hw = a.Hw, name = a.Name, since = a.Since }), error = r.Error });
        if (!r.Ok) return Results.BadRequest(new { error = r.Error });
        // The plural follows the seat count: 1 gives PC, 3 gives PCs.
        return Results.Ok(new { ok = true, message = $"DALNOZO-Backup ist aktiviert – vielen Dank! Der Key gilt für {r.Seats} PC" + (r.Seats == 1 ? "" : "s") + ".",
            settings = LicenseJson(orch) });
    }

    internal async Task<IResult> UpdateCheck()
    {
        // Only BackupException becomes a 400 here. Other exceptions reach GuardRequest's handler.
        try { await orch.Updater.CheckAsync(); }
        catch (BackupException e) { return Results.BadRequest(new { error = e.Reason }); }
        var u = orch.Updater;
        return Results.Ok(new { current = AppInfo.Version, latest = u.Latest?.Version,
            available = u.UpdateAvailable, notes = u.Latest?.Notes, date = u.Latest?.Date, size = u.Latest?.Size,
            requireKey = u.KeyBlockReason,
            text = u.UpdateAvailable ? "Version " + u.Latest!.Version + " ist verfügbar." + (u.KeyBlockReason.Length > 0 ? " " + u.KeyBlockReason : "")
                                : "DALNOZO-Backup ist aktuell (Version " + AppInfo.Version + ")." });
    }

    internal IResult UpdateState() => Results.Ok(new {
        current = AppInfo.Version, latest = orch.Updater.Latest?.Version, available = orch.Updater.UpdateAvailable,
        requireKey = orch.Updater.KeyBlockReason, lastChecked = orch.Updater.LastCheckUtc, result = orch.Updater.LastResult,
        task = orch.UpdateTask == null ? null : new { id = orch.UpdateTask.Id, percent = orch.UpdateTask.Percent, phase = orch.UpdateTask.Phase, done = orch.UpdateTask.Done, ok = orch.UpdateTask.Ok, message = orch.UpdateTask.Message }
    });

    internal IResult UpdateInstall()
    {
        var t = orch.StartUpdate();
        return Results.Ok(new { ok = true, id = t.Id });
    }

    internal async Task<IResult> Navigate(HttpRequest req)
    {
        var n = await JsonNode.ParseAsync(req.Body);
        var route = n?["route"]?.GetValue<string>() ?? "";
        // The route is forwarded only when it is 1 to 60 characters of lowercase letters, digits,
        // slash, underscore or dash. Otherwise it is dropped, but the answer is still ok.
        if (Regex.IsMatch(route, @"^[a-z0-9/_-]{1,60}$")) orch.RequestNavigate(route);
        return Results.Ok(new { ok = true });
    }

    internal IResult Ping()
    {
        // Percent and speed are rounded to one decimal for each running job.
        var running = orch.Progress.Values.Select(p => new { id = p.JobId, name = p.JobName, percent = Math.Round(p.Percent, 1),
            phase = p.Phase, stage = p.Stage, busy = p.Busy, mbps = Math.Round(p.MBps, 1), remaining = p.RemainingSeconds }).ToList();
        return Results.Ok(new { jobs = running, queued = orch.QueuedCount, navigate = orch.TakeNavigate(),
            version = AppInfo.Version, countdown = orch.PowerCountdown });
    }

    internal IResult Storage()
    {
        var cfg = orch.Config.Current;
        // Imported jobs are left out. Each job sends at most its last 60 storage points and last
        // 60 runs.
        return Results.Ok(cfg.Jobs
            .Where(j => !j.Imported)
            .Select(j =>
        {
            var st = orch.State.Get(j.Id);
            return new { id = j.Id, name = j.Name, type = j.Type, archive = j.Archive.Enabled,
                mode = j.Mode, target = j.Target.Describe(), storage = st.Storage,
                history = st.StorageHistory.TakeLast(60),
                icon = j.Icon, color = j.Color,
                runs = st.RunHistory.TakeLast(60).Select(r => new {
                    when = r.Utc, bytes = r.Bytes, seconds = r.Seconds, files = r.Files, status = r.Status, mbps = Math.Round(r.MBps, 1) }) };
        }));
    }

    internal IResult TrayPoll(int? idle)
    {
        // Stores the time of the last tray poll.
        orch.TrayPollUtc = DateTime.UtcNow;
        // Idle time is passed on only when the query carries a value.
        if (idle is int i) orch.ReportIdle(i);
        var cfg = orch.Config.Current;
        string mode = "ok", summary = "Alles gesichert";
        var lic = orch.License.Info;
        // The checks run in priority order: alarm first, then license, then running jobs, and only
        // then the results of past runs.
        if (orch.Alarm != null) { mode = "alarm"; summary = orch.Alarm.Title; }
        else if (!lic.CanRun) { mode = "error"; summary = lic.State == LicenseState.Expired ? "Testzeit abgelaufen – DALNOZO-Backup jetzt aktivieren" : "DALNOZO-Backup ist nicht aktiviert"; }
        else if (orch.Progress.Count > 0)
        {
            mode = "running";
            // Only the first running job is described; the others are counted, for example three
            // running gives (+2 weitere).
            var p = orch.Progress.Values.First();
            string eta = Eta.Text(p.RemainingSeconds);
            summary = $"{p.JobName}: {p.Percent:0} %" + (eta.Length > 0 ? " · " + eta : "")
                + (p.MBps > 0.05 ? " · " + p.MBps.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " MB/s" : "")
                + (orch.Progress.Count > 1 ? $" (+{orch.Progress.Count - 1} weitere)" : "");
        }
        else
        {
            // Only enabled, scheduled file jobs decide the icon. Manual jobs and other types are
            // ignored here.
            var states = cfg.Jobs
                .Where(j => j.Enabled && j.Type == JobType.Files && j.Schedule.Kind != ScheduleKind.Manual)
                .Select(j => orch.State.Get(j.Id)).ToList();
            // An acknowledged failure no longer turns the icon red (JobRunner clears it at the next run).
            var openStatuses = states.Where(s => s.LastStatus != null && !s.Acknowledged).Select(s => s.LastStatus).ToList();
            if (openStatuses.Any(s => s == RunStatus.Error))
            {
                // An open error outranks warnings. With no open status and at least one job, the
                // default ok summary stays.
                mode = "error";
                summary = "Ein Backup ist fehlgeschlagen – Rechtsklick › „Fehlermeldung bestätigen“";
            }
            else if (openStatuses.Any(s => s == RunStatus.Warning))
            {
                mode = "warn";
                summary = "Backup mit Warnungen";
            }
            else if (cfg.Jobs.Count == 0) { mode = "warn"; summary = "Noch kein Backup eingerichtet"; }
        }
        var updateTask = orch.UpdateTask;
        // Update info is offered only when an update is available, no key blocks it, and no update
        // task is running (none, or the last one is done).
        object updateInfo = (orch.Updater.UpdateAvailable && orch.Updater.KeyBlockReason.Length == 0
            && updateTask?.Done != false)
            ? new { version = orch.Updater.Latest!.Version, notes = orch.Updater.Latest.Notes } : null;
        // WatchList schreibt kind/text, der Tray liest state/line
        var watch = orch.WatchList().Select(w => JsonSerializer.SerializeToNode(w)!)
            .Select(w => new { key = w["key"], name = w["name"], state = w["kind"], percent = w["percent"], line = w["text"] });
        // The watch entries are renamed field by field, so kind arrives as state and text as line.
        return Results.Ok(new { level = mode, text = summary, notes = orch.TakeTrayNotes(), actions = orch.TakeTrayActions(),
            showTray = cfg.Settings.TrayIcon, update = updateInfo, power = orch.PowerCountdown,
            watch, disk = orch.DiskPrompts(null), theme = cfg.Settings.Theme });
    }

    internal IResult TrayWatchClose() { orch.WatchClose(); return Results.Ok(new { ok = true }); }

    internal async Task<IResult> TrayPower(HttpRequest req)
    {
        var n = await JsonNode.ParseAsync(req.Body);
        // PowerCommand's result is passed back as ok; a missing action is sent as the empty
        // string.
        return Results.Ok(new { ok = orch.PowerCommand(n?["action"]?.GetValue<string>() ?? "") });
    }

    internal IResult PowerCancel() => Results.Ok(new { ok = orch.PowerCommand("cancel") });

    internal async Task<IResult> TrayStart(HttpRequest req)
    {
        var n = await JsonNode.ParseAsync(req.Body);
        string id = n?["jobId"]?.GetValue<string>() ?? "";
        var job = orch.Config.FindJob(id);
        // Unknown and imported jobs cannot be started from a desktop icon.
        if (job == null || job.Imported) return Results.Ok(new { started = false, error = "Dieses Backup gibt es nicht mehr. Bitte das Desktop-Symbol im Programm neu erstellen." });
        var chk = orch.License.Info;
        if (chk != null && !chk.CanRun) return Results.Ok(new { started = false, error = chk.BlockedText });
        // StartWithDisk returns null when the job started. Otherwise it returns a message, and
        // needDisk tells the tray to ask for the disk.
        string? err = orch.StartWithDisk(id);
        return err == null ? Results.Ok(new { started = true, job = job.Name }) : Results.Ok(new { started = false, needDisk = true, error = err, job = job.Name });
    }

    internal IResult TrayDisk(string id) => Results.Ok(new { prompts = orch.DiskPrompts(id), theme = orch.Config.Current.Settings.Theme });

    internal IResult TrayDiskState(string id)
    {
        var j = orch.Config.FindJob(id);
        // Targets that are not USB always count as present. A USB target counts only when its
        // drive is found, and an unknown job gives false.
        return Results.Ok(new { present = j != null && (j.Target.Kind != TargetKind.Usb || TargetResolver.FindUsbDrive(j.Target) != null), label = j?.Target.UsbLabel ?? "", name = j?.Name ?? "" });
    }

    internal async Task<IResult> TrayDiskAnswer(HttpRequest req)
    {
        var n = await JsonNode.ParseAsync(req.Body);
        // The answer, id and user are passed on as strings, with the empty string for missing
        // fields, and DiskAnswer's result comes back as ok.
        string r = orch.DiskAnswer(n?["id"]?.GetValue<string>() ?? "", n?["answer"]?.GetValue<string>() ?? "",
            n?["user"]?.GetValue<string>() ?? "");
        return Results.Ok(new { ok = r });
    }

    internal IResult DesktopIcons()
    {
        // Any error turns the whole answer into a 400, with the messages joined by spaces.
        var (count, errors) = orch.SyncDesktopShortcuts(true);
        if (errors.Count > 0) return Results.BadRequest(new { error = string.Join(" ", errors) });
        return Results.Ok(new { ok = true, count, message = count == 0
            ? "Es gibt noch kein Backup mit Desktop-Symbol. Beim Backup unter „Zeitplan“ „Desktop-Symbol zum Starten“ einschalten oder „Starten über ein Desktop-Symbol“ wählen – dann wird das Symbol automatisch angelegt."
            : $"{count} Symbol(e) auf dem Desktop erstellt. Doppelklick darauf startet das Backup." });
    }

    internal IResult TrayAck()
    {
        // Every configured job is acknowledged, whatever its status.
        foreach (var j in orch.Config.Current.Jobs) orch.Acknowledge(j.Id);
        return Results.Ok(new { ok = true });
    }

    internal IResult TrayRunAll()
    {
        // Only enabled file jobs are queued. The tray watches a job only when Enqueue accepted it.
        foreach (var j in orch.Config.Current.Jobs.Where(j => j.Enabled && j.Type == JobType.Files))
        {
            if (orch.Enqueue(j.Id, true)) orch.Watch(j.Id);
        }
        return Results.Ok(new { ok = true });
    }
}
