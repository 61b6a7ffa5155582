using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TalriZa.Core;
using TalriZa.Service;

System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

// Ein zweiter Dienst stört die Sicherung: ein weiterer Dienstprozess neben dem eigentlichen Dienst
// hieße gleichzeitige Sicherungen auf denselben Datenträger, jede für sich deutlich langsamer
using var single = new System.Threading.Mutex(true, Strings.QualifierName + "-Dienst", out bool firstInstance);
if (!firstInstance)
{
    Console.Error.WriteLine("  Der DALNOZO-Backup-Dienst läuft bereits – ein zweiter pausiert sonst die Sicherung: schließen");
    return;
}

var platform = OperatingSystem.IsWindows() ? (IPlatform)new WindowsPlatform() : new LinuxPlatform();
platform.Initialize();
var orch = new Orchestrator(platform);
var sessions = new ConcurrentDictionary<string, DateTime>();

// API + Web-Oberfläche über Kestrel
var token = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
var (app, port) = WebAppHost.Start(args, platform.RootFolder, port =>
{
    AppInfo.WebPort = port;
    Links.Webservice = $"http://127.0.0.1:{port}/?t={token}#/jobs";
    Links.Hilfeseite = $"http://127.0.0.1:{port}/help.html?t={token}#erste-sicherung";
}, stack =>
{
    stack.UseCors("E");
    OtherRoutes.Map(stack);
});

// Sicherheits-Kopfzeilen für jede Antwort; nur die API verlangt das Token
app.Use(async (ctx, next) =>
{
    var path = ctx.Request.Path.Value ?? "";
    ctx.Response.Headers["X-Content-Type-Options"] = "nosniff";
    ctx.Response.Headers["Cache-Control"] = "no-store";
    if (!path.StartsWith("/api/")) { await next(); return; }       // Seiten + statische Dateien offen
    // Token aus der Kopfzeile oder ersatzweise aus der Adresse: schützt die API vor fremden Websites
    var sent = ctx.Request.Headers["X-DALNOZO-Token"].ToString();
    if (sent.Length == 0) sent = ctx.Request.Query["t"].ToString();
    if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(
        System.Text.Encoding.UTF8.GetBytes(sent), System.Text.Encoding.UTF8.GetBytes(token)))
    {
        ctx.Response.StatusCode = 401;
        await ctx.Response.WriteAsJsonAsync(new { error = "Kein Zugriff. Bitte DALNOZO-Backup über das Desktop-Symbol öffnen." });
        return;
    }
    var isRead = !HttpMethods.IsGet(ctx.Request.Method)
                 && !path.StartsWith("/api/auth/")      // Anmelden/Passwort
                 && !path.StartsWith("/api/tray/")      // Tray-Aufgaben
                 && !path.StartsWith("/api/ui/")        // Einstellungen der Oberfläche
                 && path != "/api/update/check"          // liest nur
                 && path != "/api/power/cancel";         // sonst kann ein Nutzer den Neustart nicht mehr abwehren
    var open = isRead || path == "/api/fs" || (path == "/api/auth/password" && !HttpMethods.IsGet(ctx.Request.Method));
    if (open)
    {
        var runAllow = Regex.IsMatch(path, @"^/api/jobs/[^/]+/(run|cancel)$");
        var adminPw = orch.Config.Current.Settings.AdminPasswordHash;
        if (!runAllow && adminPw.Length == 0)
        {
            // Kein Programm-Passwort gesetzt: Änderungen nur für Administratoren dieses PCs
            var caller = platform.Caller(ctx.Connection.RemotePort, 47811);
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
        if (open && path != "/api/auth/password" && adminPw.Length > 0)
        {
            // Programm-Passwort gesetzt: Änderungen brauchen eine gültige Sitzung
            var session = ctx.Request.Headers["X-DALNOZO-Session"].ToString();
            if (session.Length == 0 || !sessions.TryGetValue(session, out var until) || until < DateTime.UtcNow)
            {
                ctx.Response.StatusCode = 403;
                await ctx.Response.WriteAsJsonAsync(new { error = "Für Änderungen bitte mit dem Programm-Passwort anmelden.", login = true });
                return;
            }
            sessions[session] = DateTime.UtcNow.AddHours(8);   // Sitzung verlängert sich mit jeder Änderung
        }
    }
    // Ohne gültige Lizenz keine Sicherung starten (Testzeitraum oder abgelaufen)
    if (IsRunStart(ctx.Request.Method, path))
    {
        var license = orch.License.Info;
        if (license != null && !license.CanRun)
        {
            ctx.Response.StatusCode = 400;
            await ctx.Response.WriteAsJsonAsync(new { error = license.BlockedText, fix = "", category = "LIZENZ", blocked = true });
            return;
        }
    }
    try { await next(); }
    catch (Exception e)
    {
        var (cat, reason, fix) = ErrorExplainer.Explain(e);
        ctx.Response.StatusCode = 400;
        await ctx.Response.WriteAsJsonAsync(new { error = reason, fix, category = cat });
    }
});

// ── Anmeldung ──
// Mit Passwort dürfen nur Angemeldete Änderungen machen, ohne Passwort nur Administratoren.
app.MapGet("/api/auth", (HttpContext http) =>
{
    var hasPw = orch.Config.Current.Settings.AdminPasswordHash.Length > 0;
    var sessionHeader = http.Request.Headers["X-DALNOZO-Session"].ToString();
    var loggedIn = !hasPw
        || (sessionHeader.Length > 0 && sessions.TryGetValue(sessionHeader, out var until) && until > DateTime.UtcNow);
    var caller = platform.Caller(http.Connection.RemotePort, 47811);
    return Results.Ok(new { hasPassword = hasPw, loggedIn, isAdmin = caller.Admin, username = caller.User, canChange = hasPw ? loggedIn : caller.Admin });
});

app.MapPost("/api/auth/login", (LoginDto dto) =>
{
    var pw = orch.Config.Current.Settings.AdminPasswordHash;
    if (!PasswordHash.Verify(dto.Password ?? "", pw))
    {
        System.Threading.Thread.Sleep(800);   // Bremse gegen Raten
        return Results.Json(new { error = "Das Passwort ist falsch." }, statusCode: 403);
    }
    var session = Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(24));
    sessions[session] = DateTime.UtcNow.AddHours(8);
    return Results.Ok(new { session });
});

app.MapPut("/api/auth/password", (PasswordDto dto, HttpRequest req) =>
{
    var cur = orch.Config.Current.Settings;
    if (cur.AdminPasswordHash.Length > 0)   // Passwort ändern geht nur als Angemeldeter
    {
        var session = req.Headers["X-DALNOZO-Session"].ToString();
        if (!sessions.TryGetValue(session, out var until) || until < DateTime.UtcNow)
            return Results.Json(new { error = "Bitte zuerst anmelden." }, statusCode: 403);
    }
    if (string.IsNullOrEmpty(dto.NewPassword))
    {
        orch.Config.Update(c => c.Settings.AdminPasswordHash = "");
        return Results.Ok(new { ok = true });
    }
    if (dto.NewPassword.Length < 6) return Results.BadRequest(new { error = "Das Passwort muss mindestens 6 Zeichen haben." });
    orch.Config.Update(c => c.Settings.AdminPasswordHash = PasswordHash.Create(dto.NewPassword));
    return Results.Ok(new { ok = true });
});

app.MapGet("/api/status", (HttpContext http) =>
{
    var cfg = orch.Config.Current;
    var now = DateTime.Now;
    var history = orch.Log.Recent(7);
    var jobs = cfg.Jobs.Select(j =>
    {
        var st = orch.State.Get(j.Id);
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
    var nextJob = jobs.Where(j => j.nextRun.HasValue).OrderBy(j => j.nextRun).FirstOrDefault();
    var failures = history.FirstOrDefault(r => r.Status == RunStatus.Error || r.Status == RunStatus.Alarm);
    // Welche Vorsorge- und Prüfeinstellungen stehen an? Nur der Anzeigecount; die Einstellungsseite
    // kennt die Einzelheiten
    var r = cfg.Settings.Ransomware;
    var ransomware = new[] { r.DedicatedServiceAccount, r.ConnectTargetsOnlyDuringBackup, r.DetectionEnabled, r.ImmutableVersions, r.OfflineCopyReminder };
    return Results.Ok(new { version = AppInfo.Version, machine = platform.MachineName,
        watchdogId = orch.Watchdog.DeviceId, watchdogConfigured = cfg.Settings.Watchdog.ServerUrl.Length > 0,
        serverSince = orch.StartedUtc, userActive = orch.UserActive,
        // Aktuelles Tempolimit
        bandwidthLimit = Bandwidth.Limit(cfg.Settings, 0, DateTime.Now, orch.UserActive), jobs,
        nextRun = nextJob is null ? null : new { name = nextJob.name, nextRun = nextJob.nextRun },
        counts = new { success = history.Count(r => r.Status == RunStatus.Success), warning = history.Count(r => r.Status == RunStatus.Warning),
            failed = history.Count(r => r.Status == RunStatus.Error || r.Status == RunStatus.Alarm), bytes = history.Sum(r => r.BytesCopied) },
        lastError = failures == null || jobs.Any(j => j.id == failures.JobId && j.lastStatus == RunStatus.Success) || orch.State.Get(failures.JobId).Acknowledged || orch.IsRunning(failures.JobId) || orch.IsQueued(failures.JobId) ? null
            : new { id = failures.Id, jobId = failures.JobId, job = failures.JobName, time = failures.StartUtc,
                reason = failures.Reason, fix = failures.Fix, status = failures.Status, mail = failures.MailInfo },
        alarm = orch.Alarm,
        license = LicenseInfo(orch),
        ransomware = new { on = ransomware.Count(x => x), total = ransomware.Length },
        watchdogState = new { enabled = cfg.Settings.Watchdog.Enabled, lastOkUtc = orch.Watchdog.LastOkUtc, lastError = orch.Watchdog.LastError,
            pcId = orch.Watchdog.PcId.Substring(0, 8).ToUpperInvariant(), name = orch.Watchdog.DisplayName, recipients = orch.Watchdog.Recipients,
            accounts = orch.Watchdog.LastOkUtc == null ? cfg.Settings.Watchdog.Accounts : orch.Watchdog.Accounts,
            website = orch.Watchdog.Website.Length > 0 ? orch.Watchdog.Website : cfg.Settings.Watchdog.ServerUrl.Replace("api.php", "") },
        hasPassword = cfg.Settings.AdminPasswordHash.Length > 0,
        readOnly = cfg.Settings.AdminPasswordHash.Length == 0 && !platform.Caller(http.Connection.RemotePort, 47811).Admin,
        health = orch.DiskHealth.Disks.Where(d => d.Level is "bad" or "warn")
            .Select(d => new { name = d.Name, level = d.Level, text = d.Text, drives = d.Drives, isSystem = d.IsSystem, isBackup = d.IsBackup, present = d.Present }).ToList() });
});

app.MapGet("/api/backup/export", () =>
    Results.Text(BackupDocument(orch.Config.Current).ToJsonString(Json.Options), "application/json"));

public partial class Program { }
