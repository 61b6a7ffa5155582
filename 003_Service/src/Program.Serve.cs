/*
 * Hosts the local HTTP service and runs the scheduler for as long as the service lives. ServeAsync
 * fills one Endpoints instance with a platform, an orchestrator, an access token and an empty
 * session table. It then builds an ASP.NET Core app on the loopback address and maps the REST
 * routes, mostly to methods of that instance and some to inline lambdas. The server is started
 * before the orchestrator runs, and it is stopped when the orchestrator returns or throws. Every
 * request passes the guard middleware before static files or routes see it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TalriZa.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using TalriZa.Service;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.AspNetCore.Http.Features;

/// <summary>Lokaler Diensteprozess (REST-Schnittstelle + Scheduler-Aufruf).
/// Erreichbar nur über 127.0.0.1.</summary>
public partial class Program
{
    internal const int Port = 47811;

    /// <summary>
    /// Returns only after the orchestrator loop has ended and the server has been asked to stop, so
    /// a caller can await this for the whole life of the process.
    /// </summary>
    public static async Task ServeAsync(CancellationToken stop)
    {
        var api = new Endpoints();
        // Windows gets the Windows-specific platform and every other OS gets the basic one; the
        // same instance is later handed to the orchestrator and the restore service.
        api.platform = OperatingSystem.IsWindows()
            ? new TalriZa.Service.WindowsPlatform()
            : new BasicPlatform();
        // The real Hyper-V host is installed only on Windows and only when DALNOZO_TEST_HYPERV is
        // unset or empty; setting that variable leaves HyperV.Host as whatever it already holds.
        if (OperatingSystem.IsWindows() && string.IsNullOrEmpty(Environment.GetEnvironmentVariable("DALNOZO_TEST_HYPERV")))
            HyperV.Host = new TalriZa.Service.WindowsHyperVHost();
        api.orch = new Orchestrator(api.platform);
        api.token = LoadOrCreateToken();
        // The session table starts empty on every call, so logins held in it do not survive a
        // service restart.
        api.sessions = new ConcurrentDictionary<string, DateTime>();

        // Content and web roots are anchored to the executable's directory, so wwwroot is found no
        // matter which working directory the process was started from.
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            WebRootPath = Path.Combine(AppContext.BaseDirectory, "wwwroot"),
        });
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls($"http://127.0.0.1:{Port}");
        // These options apply only to results serialized by the framework: they produce camelCase
        // names and enums as strings. The Results.Text routes below send their JsonNode text
        // unchanged and are not affected.
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });
        var app = builder.Build();

        // Registered before the static file and routing middleware, so the guard runs for every
        // request, including the browser GUI's files.
        app.Use(api.GuardRequest);

        // Statische Dateien (GUI im Browser)
        app.UseDefaultFiles();
        // UseDefaultFiles above must come first: it rewrites a folder request such as "/" to its
        // default file, which this middleware then serves.
        app.UseStaticFiles();

        app.MapGet("/api/auth/state", api.AuthState);
        app.MapPost("/api/auth/login", api.Login);
        app.MapPost("/api/auth/password", api.ChangePassword);
        app.MapGet("/api/status", api.Status);
        app.MapGet("/api/config", api.GetConfig);
        app.MapPost("/api/jobs", api.SaveJobs);
        app.MapPost("/api/jobs/{id}/duplicate", api.DuplicateJob);
        app.MapDelete("/api/jobs/{id}", api.DeleteJob);
        app.MapPost("/api/jobs/{id}/run", api.RunJob);
        app.MapPost("/api/jobs/{id}/ack", api.AckJob);
        app.MapPost("/api/jobs/{id}/cancel", api.CancelJob);
        app.MapGet("/api/jobs/{id}/live", api.LiveJob);
        app.MapPost("/api/welcome/done", api.WelcomeDone);
        app.MapPost("/api/settings", api.SaveSettings);
        app.MapPost("/api/test/mail", api.TestMail);
        app.MapPost("/api/web/account", api.CreateWebAccount);
        app.MapPost("/api/web/login", api.WebLogin);
        app.MapPost("/api/web/restore", api.WebRestore);
        // The restore service is assigned after some handlers are mapped. This still works because
        // the method-group delegates keep a reference to api and read its fields only when a
        // request arrives, which is after StartAsync.
        api.restore = new TalriZa.Core.RestoreService(api.platform);

        app.MapGet("/api/addons/{addon}", api.AddonInfo);
        app.MapPost("/api/addons/{addon}/buy", api.AddonBuy);
        app.MapPost("/api/addons/{addon}/redeem", api.AddonRedeem);

        // The response is always HTTP 200. An exception from ListVms and a null list both give
        // avail=false with a message and an empty vms array, so the GUI can show the reason
        // instead of an error.
        app.MapGet("/api/hyperv/vms", () =>
        {
            List<HyperVVm>? vms;
            try { vms = HyperV.Host.ListVms(); }
            catch (Exception e) { return Results.Ok(new { avail = false, message = e.Message, vms = new List<object>() }); }
            if (vms == null) return Results.Ok(new { avail = false, message = "Hyper-V ist auf diesem PC nicht installiert.", vms = new List<object>() });
            return Results.Ok(new
            {
                avail = true,
                message = "",
                vms = vms.Select(v => new
                {
                    id = v.Id, name = v.Name, state = v.State, running = v.Running,
                    generation = v.Generation, size = v.SizeBytes,
                    disks = v.Disks.Count, checkpoints = v.Checkpoints, version = v.Version
                })
            });
        });
        app.MapGet("/api/hyperv/{id}/points", api.HyperVPoints);
        app.MapPost("/api/hyperv/{id}/restore", api.HyperVRestore);

        app.MapGet("/api/consistency", api.Consistency);
        app.MapPost("/api/consistency/{id}", api.ConfigureConsistency);
        app.MapPost("/api/consistency/{id}/run", api.RunConsistency);
        app.MapPost("/api/consistency/stop", api.StopConsistency);

        app.MapGet("/api/vmexport/info", api.VmExportInfo);
        app.MapPost("/api/vmexport", api.VmExport);

        app.MapPost("/api/mail/code", api.MailCode);
        app.MapPost("/api/tray/suspend", api.TraySuspend);
        app.MapPost("/api/tray/user", api.TrayUser);
        app.MapPost("/api/tray/transfer-result", api.TransferResult);
        app.MapGet("/api/dalnozo-transfer", api.DalnozoTransfer);
        app.MapGet("/api/setup/info", api.SetupInfo);
        app.MapPost("/api/setup/shortcut", api.SetupShortcut);
        app.MapPost("/api/setup/done", api.SetupDone);
        app.MapPost("/api/sms/code", api.SmsCode);
        app.MapPost("/api/sms/verify", api.SmsVerify);
        app.MapPost("/api/sms/remove", api.SmsRemove);
        app.MapPost("/api/web/forget", api.WebForget);
        app.MapPost("/api/web/reconnect", api.WebReconnect);
        app.MapPost("/api/web/resend-confirm", api.WebResendConfirm);
        app.MapPost("/api/web/refresh", api.WebRefresh);
        app.MapPost("/api/test/target", api.TestTarget);

        app.MapGet("/api/dalnozo-storage", async () =>
        {
            // The list result gets connected=true added to it. A BackupException becomes
            // connected=false, and reauth is false only when its code is "NICHT-VERBUNDEN". Other
            // exception types are not caught here.
            try { var j = await DalnozoStorage.CallAsync("list"); j["connected"] = true; return Results.Text(j.ToJsonString(), "application/json"); }
            catch (BackupException e) { return Results.Ok(new { connected = false, reauth = e.Code != "NICHT-VERBUNDEN", reason = e.Reason, fix = e.Fix, code = e.Code }); }
        });
        app.MapPost("/api/dalnozo-storage/redeem", async (HttpRequest req) =>
        {
            // A body of JSON null gives o as null, and missing fields fall back to an empty
            // string. GetValue throws if a field holds a value of another JSON type.
            var o = (await JsonNode.ParseAsync(req.Body))?.AsObject();
            var j = await DalnozoStorage.CallAsync("redeem", new { code = (o?["code"]?.GetValue<string>() ?? "") });
            return Results.Text(j.ToJsonString(), "application/json");
        });
        app.MapPost("/api/dalnozo-storage/buy", async (HttpRequest req) =>
        {
            var o = (await JsonNode.ParseAsync(req.Body))?.AsObject();
            // Missing fields default to 0 for gb, "month" for period and an empty string for the
            // contact fields. The backend receives these defaults rather than an error.
            var j = await DalnozoStorage.CallAsync("buy", new { gb = o?["gb"]?.GetValue<int>() ?? 0,
                period = o?["period"]?.GetValue<string>() ?? "month", name = o?["name"]?.GetValue<string>() ?? "", street = o?["street"]?.GetValue<string>() ?? "", city = o?["city"]?.GetValue<string>() ?? "", phone = o?["phone"]?.GetValue<string>() ?? "", email = o?["email"]?.GetValue<string>() ?? "" });
            return Results.Text(j.ToJsonString(), "application/json");
        });
        app.MapPost("/api/dalnozo-storage/change", async (HttpRequest req) =>
        {
            var o = (await JsonNode.ParseAsync(req.Body))?.AsObject();
            // Same defaults as the buy route, plus allocId falling back to 0 when absent.
            var j = await DalnozoStorage.CallAsync("change", new { allocId = o?["allocId"]?.GetValue<int>() ?? 0,
                gb = o?["gb"]?.GetValue<int>() ?? 0, period = o?["period"]?.GetValue<string>() ?? "month",
                name = o?["name"]?.GetValue<string>() ?? "", street = o?["street"]?.GetValue<string>() ?? "", city = o?["city"]?.GetValue<string>() ?? "", phone = o?["phone"]?.GetValue<string>() ?? "", email = o?["email"]?.GetValue<string>() ?? "" });
            return Results.Text(j.ToJsonString(), "application/json");
        });
        app.MapPost("/api/dalnozo-storage/cancel", api.StorageCancel);
        app.MapGet("/api/dalnozo-storage/backups", api.StorageBackups);
        app.MapPost("/api/dalnozo-storage/adopt", api.StorageAdopt);

        app.MapPost("/api/disk/download", api.DiskDownload);
        app.MapPost("/api/test/watchdog", api.TestWatchdog);
        app.MapGet("/api/networks", api.Networks);

        // In display, the root loses its trailing backslash and the label appears in German quotes
        // only when it is not empty. For example, root "D:\" with label "Daten" starts with D:
        // „Daten" and is followed by the total and free sizes. A drive counts as registered
        // whenever it already has a DiskId.
        app.MapGet("/api/drives", () => Results.Ok(TargetResolver.ListDrives().Select(d => new
        {
            root = d.Root,
            label = d.Label,
            type = d.Type,
            total = d.TotalBytes,
            free = d.FreeBytes,
            registered = d.DiskId != null,
            diskId = d.DiskId,
            display = $"{d.Root.TrimEnd('\\')} {(string.IsNullOrEmpty(d.Label) ? "" : "„" + d.Label + "\"")} · {Format.Bytes(d.TotalBytes)} ({Format.Bytes(d.FreeBytes)} frei)",
        })));
        // The DriveDto is bound from the JSON request body, and only its Root is used to register
        // the disk.
        app.MapPost("/api/drives/register", (DriveDto dto) =>
        {
            var diskId = TargetResolver.RegisterUsbDisk(dto.Root);
            return Results.Ok(new { diskId });
        });
        app.MapGet("/api/disk-health", api.DiskHealth);
        app.MapPost("/api/disk-health/check", api.DiskHealthCheck);

        app.MapGet("/api/find-data", async () =>
        {
            // The search is run on a pool thread and cancelled through this token after 60
            // seconds. The source is disposed once the awaited search has returned.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var found = await Task.Run(() => DataFinder.Find(DataFinder.Current(), cts.Token));
            return Results.Ok(found);
        });

        app.MapGet("/api/fs", (string? path, string? ext) =>
        {
            // An empty path is the top level of the picker: the drives are returned as its
            // folders, with parent set to null. Below a drive root, parent is an empty string
            // instead.
            if (string.IsNullOrWhiteSpace(path))
                return Results.Ok(new
                {
                    path = "",
                    parent = default(string),
                    dirs = TargetResolver.ListDrives().Select(d => new
                    {
                        name = d.Root, path = d.Root, label = d.Label, type = d.Type, total = d.TotalBytes, free = d.FreeBytes,
                    }),
                });
            var dir = new DirectoryInfo(path);
            if (!dir.Exists) return Results.BadRequest(new { error = "Ordner nicht gefunden." });
            // Hidden and system folders are skipped, names are sorted without regard to case, and
            // at most 1000 folders are returned.
            var dirs = dir.EnumerateDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new { name = d.Name, path = d.FullName, hasChildren = HasVisibleSubfolders(d) })
                .Take(1000)
                .ToList();
            // ext is a pipe-separated list whose leading dots are optional. For example,
            // "vhdx|.VHD" searches with the patterns *.vhdx and *.VHD. The Where re-checks the
            // real suffix because Windows search patterns can match longer extensions. DistinctBy
            // drops files found twice when one extension is listed twice. The result is sorted by
            // name in descending order and capped at 500 files.
            var files = string.IsNullOrEmpty(ext)
                ? new List<object>()
                : ext.Split('|', StringSplitOptions.RemoveEmptyEntries)
                    .SelectMany(e => dir.EnumerateFiles("*." + e.Trim('.')))
                    .Where(f => ext.Split('|').Any(e => f.Name.EndsWith("." + e.Trim('.'), StringComparison.OrdinalIgnoreCase)))
                    .DistinctBy(f => f.FullName)
                    .OrderByDescending(f => f.Name)
                    .Select<FileInfo, object>(f => new { name = f.Name, path = f.FullName, size = f.Length })
                    .Take(500)
                    .ToList();
            return Results.Ok(new { path = dir.FullName, parent = dir.Parent?.FullName ?? "", dirs, files });
        });
        app.MapPost("/api/fs/mkdir", async (HttpRequest req) =>
        {
            var o = await JsonNode.ParseAsync(req.Body);
            var parent = o?["parent"]?.GetValue<string>() ?? "";
            var name = (o?["name"]?.GetValue<string>() ?? "").Trim();
            // After trimming, the name must have 1 to 120 characters, contain no invalid file-name
            // characters and not be "." or "..". On Windows this excludes both slash kinds, so the
            // new folder stays directly under parent.
            if (name.Length == 0 || name.Length > 120 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || name is "." or "..")
                return Results.BadRequest(new { error = "Ungültiger Ordnername." });
            // The parent folder is never created here; only the new child folder is created, under
            // an existing parent.
            if (!Directory.Exists(parent))
                return Results.BadRequest(new { error = "Ordner nicht gefunden." });
            var full = Path.Combine(parent, name);
            // CreateDirectory does not fail when the folder already exists, so creating an
            // existing name also returns its path.
            Directory.CreateDirectory(full);
            return Results.Ok(new { path = full });
        });

        app.MapGet("/api/runs", api.Runs);
        app.MapGet("/api/runs/export", api.RunsExport);
        app.MapGet("/api/support/bundle", api.SupportBundle);
        app.MapGet("/api/restore/{id}/browse", api.RestoreBrowse);
        app.MapGet("/api/restore/{id}/at", api.RestoreAt);
        app.MapGet("/api/restore/{id}/versions", api.RestoreVersions);
        app.MapPost("/api/restore/{id}/file", api.RestoreFile);
        app.MapPost("/api/restore/{id}/tree", api.RestoreTree);

        // The bookmark count is 0 when no bookmarks can be read. The passwords flag only checks
        // whether the kind's login file exists, and it is false for any kind other than chromium
        // or firefox.
        app.MapGet("/api/browsers", () => Results.Ok(BrowserData.Find(null).Select(p => new
        {
            id = p.Id,
            browser = p.Browser,
            user = p.User,
            profile = p.ProfileName,
            label = p.Label,
            kind = p.Kind,
            bookmarks = BrowserData.ReadBookmarks(p)?.CountUrls() ?? 0,
            passwords = p.Kind switch
            {
                "chromium" => File.Exists(Path.Combine(p.Path, "Login Data")),
                "firefox" => File.Exists(Path.Combine(p.Path, "logins.json")),
                _ => false,
            },
            firefox = p.Kind == "firefox",
        })));

        app.MapGet("/api/disks", api.Disks);
        app.MapGet("/api/images/{id}", api.Image);
        app.MapGet("/api/image/info", api.ImageInfo);
        app.MapPost("/api/disk/restore", api.DiskRestore);
        app.MapPost("/api/disk/rescue", api.DiskRescue);
        app.MapPost("/api/disk/mount", api.DiskMount);
        app.MapPost("/api/disk/hyperv", api.DiskHyperV);
        app.MapGet("/api/task/{id}", api.TaskState);
        app.MapPost("/api/task/{id}/cancel", api.TaskCancel);
        app.MapPost("/api/import", api.Import);
        app.MapPost("/api/system/open", api.OpenInSystem);
        app.MapPost("/api/ransomware/release", api.ReleaseRansomware);
        app.MapGet("/api/license", api.License);
        app.MapPost("/api/license/check", api.LicenseCheck);
        app.MapPost("/api/license/activate", api.LicenseActivate);
        app.MapPost("/api/update/check", api.UpdateCheck);
        app.MapGet("/api/update/state", api.UpdateState);
        app.MapPost("/api/update/install", api.UpdateInstall);
        app.MapPost("/api/ui/navigate", api.Navigate);
        app.MapGet("/api/ui/ping", api.Ping);
        app.MapGet("/api/storage", api.Storage);
        app.MapGet("/api/tray/poll", api.TrayPoll);
        app.MapPost("/api/tray/watch-close", api.TrayWatchClose);
        app.MapPost("/api/tray/power", api.TrayPower);
        app.MapPost("/api/power/cancel", api.PowerCancel);
        app.MapPost("/api/tray/start", api.TrayStart);
        app.MapGet("/api/tray/disk", api.TrayDisk);
        app.MapGet("/api/tray/disk-state", api.TrayDiskState);
        app.MapPost("/api/tray/disk-answer", api.TrayDiskAnswer);
        app.MapPost("/api/desktop/icons", api.DesktopIcons);
        app.MapPost("/api/tray/ack", api.TrayAck);
        app.MapPost("/api/tray/run-all", api.TrayRunAll);

        // Starting the server before RunAsync lets the API answer while scheduled work runs.
        // StopAsync has five seconds, and its exceptions are swallowed so that an exception from
        // RunAsync is the one that propagates.
        await app.StartAsync(stop);
        try { await api.orch.RunAsync(stop); }
        finally { try { await app.StopAsync(TimeSpan.FromSeconds(5)); } catch { } }
    }
}
