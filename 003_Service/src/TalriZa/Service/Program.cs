using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TalriZa.Core;

namespace TalriZa.Service;

public partial class Program
{
    public static async Task Main(string[] args)
    {
        if (Singleton.EnsureSingle())
        {
            Environment.Exit(0);
            return;
        }

        var platform = RuntimeInfo.DetectPlatform();
        var local = args.Contains("--local") || RuntimeInfo.IsInnoInstall();
        var paths = AppPaths.Create(local);

        Log.Init(paths);
        HealthCheck.CleanupOrphans(paths);
        UpdateFinalizer.Finish(paths);
        Log.Info($"{AppInfo.Name} {AppInfo.Version} gestartet. Platform={platform}, ConfigDir={paths.ConfigDir}.");

        ConfigStore.SetMerge(ConfigSync.Apply);

        var config = ConfigStore.Load();
        config.Platform = platform;

        if (!OneInstance.TryAcquire(paths.ConfigDir, out var ownerName))
        {
            OpenWindow(paths);
            Log.Info($"Zweite Instanz beendet – {ownerName} verwaltet diesen Speicherort bereits.");
            return;
        }

        var orch = new Orchestrator(paths, platform, local, config);
        orch.Start();

        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            WebRootPath = System.IO.Path.Combine(AppContext.BaseDirectory, "wwwroot")
        });
        builder.WebHost.UseUrls("http://127.0.0.1:8737");
        builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 31L * 1024 * 1024);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        app.UseDefaultFiles();
        app.UseStaticFiles(new StaticFileOptions
        {
            OnPrepareResponse = c => c.Context.Response.Headers.CacheControl = "no-store"
        });

        app.MapGet("/api/status", (int? idle) =>
        {
            orch.TrayPollUtc = DateTime.UtcNow;
            if (idle is int i) orch.ReportIdle(i);
            var cfg = orch.Config.Current;
            string mode = "ok", summary = "Alles gesichert";
            var lic = orch.License.Info;
            if (orch.Alarm != null) { mode = "alarm"; summary = orch.Alarm.Title; }
            else if (!lic.CanRun) { mode = "error"; summary = lic.State == LicenseState.Expired ? "Testzeit abgelaufen – DALNOZO-Backup jetzt aktivieren" : "DALNOZO-Backup ist nicht aktiviert"; }
            else if (orch.Progress.Count > 0)
            {
                mode = "running";
                var p = orch.Progress.Values.First();
                string eta = Eta.Text(p.RemainingSeconds);
                summary = $"{p.JobName}: {p.Percent:0} %" + (eta.Length > 0 ? " · " + eta : "")
                    + (p.MBps > 0.05 ? " · " + p.MBps.ToString("0.#", System.Globalization.CultureInfo.GetCultureInfo("de-DE")) + " MB/s" : "")
                    + (orch.Progress.Count > 1 ? $" (+{orch.Progress.Count - 1} weitere)" : "");
            }
            else
            {
                var reported = cfg.Jobs
                    .Where(j => j.Enabled && j.Type == JobType.Files && j.Schedule.Kind != ScheduleKind.Manual)
                    .Select(j => orch.State.Get(j.Id)).ToList();
                var report = reported.Where(s => s.LastStatus != null).Select(s => s.LastStatus).ToList();
                if (report.Any(s => s == RunStatus.Error))
                {
                    mode = "error";
                    summary = "Ein Backup ist fehlgeschlagen – Rechtsklick › „Fehlermeldung bestätigen“";
                }
                else if (report.Any(s => s == RunStatus.Warning))
                {
                    mode = "warn";
                    summary = "Backup mit Warnungen";
                }
                else if (cfg.Jobs.Count == 0) { mode = "warn"; summary = "Noch kein Backup eingerichtet"; }
            }
            var um = orch.UpdateTask;
            object updateInfo = (orch.Updater.UpdateAvailable && orch.Updater.KeyBlockReason.Length == 0
                && um?.Done != false)
                ? new { latest = orch.Updater.Latest!.Version, notes = orch.Updater.Latest.Notes } : null;
            return Results.Ok(new { mode, summary, queue = orch.TakeTrayNotes(), prompts = orch.TakeTrayActions(),
                iconVisible = cfg.Settings.TrayIcon, update = updateInfo, countdown = orch.PowerCountdown,
                watch = orch.WatchList(), disks = orch.DiskPrompts(null), theme = cfg.Settings.Theme });
        });
        app.MapPost("/api/trayview/close", () => { orch.WatchClose(); return Results.Ok(new { ok = true }); });
        app.MapPost("/api/power", async (HttpRequest req) =>
        {
            var n = await JsonNode.ParseAsync(req.Body);
            return Results.Ok(new { ok = orch.PowerCommand(n?["action"]?.GetValue<string>() ?? "") });
        });
        app.MapPost("/api/power/cancel", () => Results.Ok(new { ok = orch.PowerCommand("cancel") }));
        app.MapPost("/api/start-disk", async (HttpRequest req) =>
        {
            var n = await JsonNode.ParseAsync(req.Body);
            string id = n?["id"]?.GetValue<string>() ?? "";
            var job = orch.Config.FindJob(id);
            if (job == null || job.Imported) return Results.Ok(new { ok = false, error = "Dieses Backup gibt es nicht mehr. Bitte das Desktop-Symbol im Programm neu erstellen." });
            var chk = orch.License.Info;
            if (chk != null && !chk.CanRun) return Results.Ok(new { ok = false, error = chk.BlockedText });
            string? err = orch.StartWithDisk(id);
            return err == null ? Results.Ok(new { ok = true, job = job.Name }) : Results.Ok(new { ok = false, asking = true, error = err, job = job.Name });
        });
        app.MapGet("/api/disk-state/{id}", (string id) =>
        {
            var j = orch.Config.FindJob(id);
            return Results.Ok(new { present = j != null && (j.Target.Kind != TargetKind.Usb || TargetResolver.FindUsbDrive(j.Target) != null), label = j?.Target.UsbLabel ?? "", name = j?.Name ?? "" });
        });
        app.MapGet("/api/disk-prompts/{id}", (string id) => Results.Ok(new { prompts = orch.DiskPrompts(id), theme = orch.Config.Current.Settings.Theme }));
        app.MapPost("/api/disk-prompt", async (HttpRequest req) =>
        {
            var n = await JsonNode.ParseAsync(req.Body);
            string r = orch.DiskAnswer(n?["id"]?.GetValue<string>() ?? "", n?["answer"]?.GetValue<string>() ?? "",
                n?["user"]?.GetValue<string>() ?? "");
            return Results.Ok(new { ok = r });
        });
        app.MapPost("/api/acknowledge", async (HttpRequest req) =>
        {
            var n = await JsonNode.ParseAsync(req.Body);
            string key = n?["key"]?.GetValue<string>() ?? "";
            string? replace = n?["replace"] is JsonValue rv && rv.TryGetValue<string>(out var rs) ? rs : null;
            if (string.IsNullOrWhiteSpace(key))
                return Results.BadRequest(new { error = "Bitte den Key eingeben." });
            var r = await orch.License.ActivateAsync(key, replace, "im Programm");
            _ = orch.Watchdog.SendAsync("heartbeat");
            if (r.NeedReplace)
                return Results.Ok(new { ok = false, needReplace = true, seats = r.Seats,
                    active = r.Active.Select(a => new { hw = a.Hw, name = a.Name, since = a.Since }), error = r.Error });
            if (!r.Ok) return Results.BadRequest(new { error = r.Error });
            return Results.Ok(new { ok = true, message = $"DALNOZO-Backup ist aktiviert – vielen Dank! Der Key gilt für {r.Seats} PC" + (r.Seats == 1 ? "" : "s") + ".",
                settings = SettingsView(orch) });
        });

        app.MapPost("/api/update/check", async () =>
        {
            try { await orch.Updater.CheckAsync(); }
            catch (BackupException e) { return Results.BadRequest(new { error = e.Reason }); }
            var u = orch.Updater;
            return Results.Ok(new { current = AppInfo.Version, latest = u.Latest?.Version,
                available = u.UpdateAvailable, notes = u.Latest?.Notes, date = u.Latest?.Date, size = u.Latest?.Size,
                requireKey = u.KeyBlockReason,
                text = u.UpdateAvailable ? "Version " + u.Latest!.Version + " ist verfügbar." + (u.KeyBlockReason.Length > 0 ? " " + u.KeyBlockReason : "")
                                    : "DALNOZO-Backup ist aktuell (Version " + AppInfo.Version + ")." });
        });
        app.MapPost("/api/trigger", async (HttpRequest req) =>
        {
            var n = await JsonNode.ParseAsync(req.Body);
            var route = n?["route"]?.GetValue<string>() ?? "";
            if (Regex.IsMatch(route, @"^[a-z0-9/_-]{1,60}$")) orch.RequestNavigate(route);
            return Results.Ok(new { ok = true });
        });
        app.MapGet("/api/update", () => Results.Ok(new {
            current = AppInfo.Version, latest = orch.Updater.Latest?.Version, available = orch.Updater.UpdateAvailable,
            requireKey = orch.Updater.KeyBlockReason, lastChecked = orch.Updater.LastCheckUtc, result = orch.Updater.LastResult,
            task = orch.UpdateTask == null ? null : new { id = orch.UpdateTask.Id, percent = orch.UpdateTask.Percent, phase = orch.UpdateTask.Phase, done = orch.UpdateTask.Done, ok = orch.UpdateTask.Ok, message = orch.UpdateTask.Message }
        }));
        app.MapPost("/api/update/install", () =>
        {
            var t = orch.StartUpdate();
            return Results.Ok(new { ok = true, id = t.Id });
        });
        app.MapGet("/api/progress", () =>
        {
            var running = orch.Progress.Values.Select(p => new { id = p.JobId, name = p.JobName, percent = Math.Round(p.Percent, 1),
                phase = p.Phase, stage = p.Stage, busy = p.Busy, mbps = Math.Round(p.MBps, 1), remaining = p.RemainingSeconds }).ToList();
            return Results.Ok(new { jobs = running, queued = orch.QueuedCount, navigate = orch.TakeNavigate(),
                version = AppInfo.Version, countdown = orch.PowerCountdown });
        });

        app.MapGet("/api/jobs", () =>
        {
            var cfg = orch.Config.Current;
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
        });
        app.MapPost("/api/save", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
            var job = JsonSerializer.Deserialize<BackupJob>(body, Json.Options)!;
            if (string.IsNullOrWhiteSpace(job.Id) || orch.Config.FindJob(job.Id) == null)
            {
                var lic = orch.License.Info;
                if (lic != null && !lic.CanRun)
                    throw new BackupException("LIZENZ", "Neue Backups lassen sich erst anlegen, wenn DALNOZO-Backup aktiviert ist. " + lic.BlockedText);
                job.Id = Guid.NewGuid().ToString("N").Substring(0, 12);
                job.CreatedUtc = DateTime.UtcNow;
            }
            var old = orch.Config.FindJob(job.Id);
            ApplyJobRequest(body, job, old, platform, orch.Config.FindJob);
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
                if (!Addons.IsActive("hyperv") && old?.HyperV.Enabled != true)
                    throw new BackupException("HYPERV-ZUSATZ", "Für Hyper-V-Backups muss der Zusatz „Hyper-V sichern“ freigeschaltet sein.", "Im Programm unter „Hyper-V“ freischalten.");
                if (job.HyperV.VmIds.Count == 0)
                    throw new BackupException("QUELLE-LEER", "Bitte mindestens eine virtuelle Maschine auswählen.");
                job.Browser.Enabled = false;
                HyperV.ApplyToJob(job);
            }
            ValidateJob(job);
            ConfigSync.CheckChains(orch.Config.Current.Jobs.Where(j => j.Id != job.Id).Append(job));
            orch.Config.Update(c =>
            {
                int index = c.Jobs.FindIndex(j => j.Id == job.Id);
                if (index >= 0) c.Jobs[index] = job;
                else c.Jobs.Add(job);
            });
            return Results.Ok(new { id = job.Id });
        });
        app.MapPost("/api/shortcuts", () =>
        {
            var (count, errors) = orch.SyncDesktopShortcuts(true);
            if (errors.Count > 0) return Results.BadRequest(new { error = string.Join(" ", errors) });
            return Results.Ok(new { ok = true, count, message = count == 0
                ? "Es gibt noch kein Backup mit Desktop-Symbol. Beim Backup unter „Zeitplan“ „Desktop-Symbol zum Starten“ einschalten oder „Starten über ein Desktop-Symbol“ wählen – dann wird das Symbol automatisch angelegt."
                : $"{count} Symbol(e) auf dem Desktop erstellt. Doppelklick darauf startet das Backup." });
        });
        app.MapGet("/api/acknowledge/all", () =>
        {
            foreach (var j in orch.Config.Current.Jobs) orch.Acknowledge(j.Id);
            return Results.Ok(new { ok = true });
        });
        app.MapGet("/api/run-all", () =>
        {
            foreach (var j in orch.Config.Current.Jobs.Where(j => j.Enabled && j.Type == JobType.Files))
            {
                if (orch.Enqueue(j.Id, true)) orch.Watch(j.Id);
            }
            return Results.Ok(new { ok = true });
        });

        await app.RunAsync();
    }
}
