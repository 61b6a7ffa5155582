using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Win32;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using TalriZa.Core;
using TalriZa.Service;

public partial class Program
{
    static async Task Main(string[] args)
    {
        WindowsAdmin.ElevateIfNeeded(args);
        Updater.CleanupAfterUpdate();
        Logger.EnsureFile(DataPaths.LogFile);
        Logger.Info($"TalriZa {Updater.CurrentVersion} gestartet ({(WindowsAdmin.IsAdmin() ? "Administrator" : "eingeschränkt")}).");

        var builder = WebApplication.CreateBuilder(args);
        builder.Services.ConfigureHttpJsonOptions(o =>
        {
            o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            o.SerializerOptions.Converters.Add(new JsonStringEnumConverter());
        });

        string token = System.Environment.GetEnvironmentVariable("DALNOZO_TOKEN") ?? TokenStore.Get();
        string listenUrl = TokenStore.GetListenAddress();
        builder.WebHost.UseUrls("http://" + listenUrl);
        builder.WebHost.ConfigureKestrel(ko => ko.AddServerHeader = false);
        builder.WebHost.ConfigureKestrel(ko => ko.Limits.MaxRequestBodySize = 256 * 1024 * 1024);

        var orch = new Orchestrator();
        var platform = OperatingSystem.IsWindows() ? (IPlatform)new WindowsPlatform() : new LinuxPlatform();

        var cfg = ConfigStore.Load();
        cfg.Prune(); // Historie beim Start auf Aufbewahrung bringen
        ConfigStore.Save(cfg);
        if (cfg.InstallHeartbeat)
        {
            Logger.Info(cfg.DryRun
                ? "Probebetrieb aktiv - aendert nichts, zeigt nur, was passieren wuerde"
                : "Echtbetrieb - es werden echte Kopien geschrieben");
        }

        orch.ConfigChanged += c =>
        {
            Logger.Info($"Neue Konfiguration: {c.Jobs.Count} Jobs, Startlaufwerk C:");
            SchedulerService.Sync(c);
            TalriZa.Core.Backup.Facts.Invalidate();
            WatchdogRuntime.ApplyNow(c);
            PouchWatcher.Wake();
            UpdateControl.AimFromConfig(c);
            if (c.InstallHeartbeat)
            {
                Logger.Info(c.DryRun
                    ? "Probebetrieb aktiv - aendert nichts, zeigt nur, was passieren wuerde"
                    : "Echtbetrieb - es werden echte Kopien geschrieben");
            }
        };

        WatchdogRuntime.ApplyNow(cfg);
        PouchWatcher.Start();

        var biutokenPath = Path.Combine(Path.GetDirectoryName(DataPaths.ConfigFile)!, "biutoken");
        if (File.Exists(biutokenPath)) SecFile.LockDown(biutokenPath);
        await LicenseManager.EnsureValidatedAsync();

        int port = int.TryParse(cfg.Port, out int p) && p > 0 ? p : 9601;
        builder.WebHost.UseUrls($"http://localhost:{port}");
        builder.WebHost.ConfigureKestrel(ko => ko.Limits.MaxRequestBodySize = 512L * 1024 * 1024);

        var app = builder.Build();

        cfg = ConfigStore.Load();
        SchedulerService.Sync(cfg);

        var sessions = new ConcurrentDictionary<string, DateTime>();

        // HTTP-API ------------------------------------------------------------
        app.MapGet("/api/backups", (HttpContext ctx) => (BackupInfo.Tile(ConfigStore.Load(), platform )));
        app.MapGet("/api/backup/{jobId}", (HttpContext ctx, string jobId) => (
            BackupInfo.Tile(ConfigStore.Load(), platform, jobId ?? "" )));

        app.MapGet("/api/hyperv/vms", () =>
        {
            System.Collections.Generic.List<HyperVVm> vms;
            try
            {
                vms = TalriZa.Core.HyperV.Host.ListVms();
            }
            catch (Exception e)
            {
                return Results.Ok(new { ok = false, error = e.Message, vms = new System.Collections.Generic.List<object>() });
            }
            if (vms == null)
            {
                return Results.Ok(new { ok = false, error = "Hyper-V ist auf diesem PC nicht installiert.", vms = new System.Collections.Generic.List<object>() });
            }
            return Results.Ok(new
            {
                ok = true,
                error = "",
                vms = vms.Select(v => new
                {
                    v.Id, v.Name, v.State, v.Running, v.Generation, v.SizeBytes,
                    disks = v.Disks.Count, v.Checkpoints, v.Version
                })
            });
        });

        app.MapGet("/api/storage/available", async () =>
        {
            try
            {
                var json = await TalriZa.Core.DalnozoStorage.CallAsync("list");
                json["connected"] = true;
                return Results.Text(json.ToJsonString(), "application/json");
            }
            catch (BackupException e)
            {
                return Results.Ok(new
                {
                    connected = false,
                    licenseError = e.Code != "NICHT-VERBUNDEN",
                    error = e.Reason,
                    fix = e.Fix,
                    code = e.Code
                });
            }
        });

        app.MapPost("/api/storage/redeem", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))?.AsObject();
            var json = await TalriZa.Core.DalnozoStorage.CallAsync("redeem", new { code = body?["code"]?.GetValue<string>() ?? "" });
            return Results.Text(json.ToJsonString(), "application/json");
        });

        app.MapPost("/api/storage/buy", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))?.AsObject();
            var json = await TalriZa.Core.DalnozoStorage.CallAsync("buy", new
            {
                gb = body?["gb"]?.GetValue<int>() ?? 0,
                period = body?["period"]?.GetValue<string>() ?? "month",
                name = body?["name"]?.GetValue<string>() ?? "",
                street = body?["street"]?.GetValue<string>() ?? "",
                city = body?["city"]?.GetValue<string>() ?? "",
                phone = body?["phone"]?.GetValue<string>() ?? "",
                email = body?["email"]?.GetValue<string>() ?? ""
            });
            return Results.Text(json.ToJsonString(), "application/json");
        });

        app.MapPost("/api/storage/change", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))?.AsObject();
            var json = await TalriZa.Core.DalnozoStorage.CallAsync("change", new
            {
                allocId = body?["allocId"]?.GetValue<int>() ?? 0,
                gb = body?["gb"]?.GetValue<int>() ?? 0,
                period = body?["period"]?.GetValue<string>() ?? "month",
                name = body?["name"]?.GetValue<string>() ?? "",
                street = body?["street"]?.GetValue<string>() ?? "",
                city = body?["city"]?.GetValue<string>() ?? "",
                phone = body?["phone"]?.GetValue<string>() ?? "",
                email = body?["email"]?.GetValue<string>() ?? ""
            });
            return Results.Text(json.ToJsonString(), "application/json");
        });

        // ---- Ziel-Laufwerke -------------------------------------------------
        app.MapGet("/api/mtdv-drives", () => Results.Ok(TargetResolver.ListDrives().Select(d => new
        {
            d.Root, d.Label, d.Type, d.TotalBytes, d.FreeBytes, mtdv = d.DiskId != null, diskId = d.DiskId,
            display = $"{d.Root.TrimEnd('\\')} {(string.IsNullOrEmpty(d.Label) ? "" : "„" + d.Label + "\"")} · {TalriZa.Core.Format.Bytes(d.TotalBytes)} ({TalriZa.Core.Format.Bytes(d.FreeBytes)} frei)"
        })));

        app.MapPost("/api/mtdv-register", (DriveDto dto) => {
            string did = TargetResolver.RegisterUsbDisk(dto.Root);
            return Results.Ok(new { diskId = did });
        });

        app.MapGet("/api/finder/scan", async () =>
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var found = await Task.Run(() => DataFinder.Find(DataFinder.Current(), cts.Token));
            return Results.Ok(found);
        });

        // Ordner wählen – ein leerer Weg nennt die Laufwerke; ein voller Ordner
        // listet die Unterordner und die Dateien mit den gewünschten
        // Erweiterungen

        app.MapGet("/api/browse", (string? path, string? ext) =>
        {
            if (string.IsNullOrWhiteSpace(path))
            {
                return Results.Ok(new
                {
                    path = "",
                    parent = (string?)null,
                    dirs = TargetResolver.ListDrives().Select(d => new { name = d.Root, path = d.Root, label = d.Label, type = d.Type, total = d.TotalBytes, free = d.FreeBytes })
                });
            }
            var dir = new DirectoryInfo(path);
            if (!dir.Exists) { return Results.BadRequest(new { error = "Ordner nicht gefunden." }); }
            var dirs = dir.EnumerateDirectories()
                .Where(d => (d.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0)
                .OrderBy(d => d.Name, StringComparer.OrdinalIgnoreCase)
                .Select(d => new { name = d.Name, path = d.FullName, blocked = IsBlocked(d) })
                .Take(1000).ToList();
            var files = string.IsNullOrEmpty(ext) ? new System.Collections.Generic.List<object>() : ext.Split('|', StringSplitOptions.RemoveEmptyEntries).SelectMany(e => dir.EnumerateFiles("*." + e.Trim('.')))
                .Where(f => ext.Split('|').Any(e => f.Name.EndsWith("." + e.Trim('.'), StringComparison.OrdinalIgnoreCase)))
                .DistinctBy(f => f.FullName).OrderByDescending(f => f.Name)
                .Select(f => (object)new { name = f.Name, path = f.FullName, size = f.Length }).Take(500).ToList();
            return Results.Ok(new { path = dir.FullName, parent = dir.Parent?.FullName ?? "", dirs, files });
        });

        // Neuer Ordner: Legen-Knopf des Ordnerbaums
        app.MapPost("/api/mkdir", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body);
            string parent = body?["parent"]?.GetValue<string>() ?? "";
            string name = (body?["name"]?.GetValue<string>() ?? "").Trim();
            if (name.Length == 0 || name.Length > 120 || name.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
                || name == "." || name == "..")
            {
                return Results.BadRequest(new { error = "Ungültiger Ordnername." });
            }
            if (!Directory.Exists(parent))
            {
                return Results.BadRequest(new { error = "Ordner nicht gefunden." });
            }
            string created = Path.Combine(parent, name);
            Directory.CreateDirectory(created);
            return Results.Ok(new { path = created });
        });

        app.MapGet("/api/browsers", () => Results.Ok(BrowserData.Find(null).Select(p => new
        {
            p.Id, p.Browser, p.User, p.ProfileName, p.Label, p.Kind,
            bookmarks = BrowserData.ReadBookmarks(p)?.CountUrls() ?? 0,
            passwords = p.Kind switch
            {
                "chromium" => File.Exists(Path.Combine(p.Path, "Login Data")),
                "firefox" => File.Exists(Path.Combine(p.Path, "logins.json")),
                _ => false
            },
            firefox = p.Kind == "firefox"
        })));
    }
}
