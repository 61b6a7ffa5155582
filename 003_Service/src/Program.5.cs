using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TalriZa.Core;
using TalriZa.Service;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;

public partial class Program
{
    /// <summary>
    /// Registers the tool endpoints on the api group; orch supplies config, tasks, logs and disk
    /// state, platform supplies the machine name, restore reads backup manifests.
    /// </summary>
    static void MapToolEndpoints(IEndpointRouteBuilder api, Orchestrator orch, IPlatform platform, RestoreService restore)
    {
        // ---------- TalriZa Speicher ----------
        api.MapPost("/dalnozo-storage/cancel", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))?.AsObject();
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
            result["jobsAffected"] = new JsonArray(affected.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());
            return Results.Text(result.ToJsonString(), "application/json");
        });

        api.MapGet("/dalnozo-storage/backups", async () =>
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
                                if (storage.FileExists(RelPath.Combine(new[] { pc, jf, "_biubackup/manifest.json" })))
                                {
                                    Manifest? m = null;
                                    try
                                    {
                                        using var v = storage.OpenRead(RelPath.Combine(new[] { pc, jf, "_biubackup/manifest.json" }));
                                        m = JsonSerializer.Deserialize<Manifest>(v, Json.Options);
                                    }
                                    catch { }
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
        });

        api.MapPost("/dalnozo-storage/import", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
            int id = body["allocId"]!.GetValue<int>();
            string pc = body["pcFolder"]!.GetValue<string>();
            string jf = body["jobFolder"]!.GetValue<string>();
            string pw = body["password"]?.GetValue<string>() ?? "";
            // Both names are single folder segments: "/" and ".." are rejected so they cannot
            // reach outside the allocation.
            if (pc.Contains("..") || jf.Contains("..") || pc.Contains('/') || jf.Contains('/'))
                throw new BackupException("PFAD", "Ungültiger Ordner.");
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
        });

        // ---------- Image aus dem TalriZa Speicher laden ----------
        api.MapPost("/image/fetch", async (HttpRequest req) =>
        {
            var body = (await JsonNode.ParseAsync(req.Body))?.AsObject();
            string image = body?["image"]?.GetValue<string>() ?? "";
            // Only values starting with "dalnozo:" are downloaded; any other value is a local path and
            // goes back unchanged without a task.
            if (!image.StartsWith("dalnozo:"))
                return Results.Ok(new { path = image });
            // "dalnozo:<jobId>/<name>" is split once, so the image name may itself contain "/"; with
            // no "/" the name is empty.
            var parts = image.Substring(4).Split('/', 2);
            var job = orch.Config.FindJob(parts[0]) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
            string name = parts.Length > 1 ? parts[1] : "";
            var r = orch.StartTask("Image laden: " + job.Name, async (t, ct) =>
            {
                t.Phase = "Image wird aus dem TalriZa Speicher geladen";
                t.Busy = true;
                var sw = Stopwatch.StartNew();
                string path = await Task.Run(() => orch.Runner.DownloadImage(job, name, (done, total) =>
                {
                    // Busy stays true until the first progress report, so the bar shows
                    // indeterminate until a byte total is known.
                    t.Busy = false;
                    t.Percent = total > 0 ? Math.Round(done * 100d / total, 1) : 0d;
                    // Speed is shown only after half a second, to avoid wild early values; e.g.
                    // 52428800 bytes in 5 s gives 10 MB/s.
                    double mbs = sw.Elapsed.TotalSeconds > 0.5 ? done / 1048576d / sw.Elapsed.TotalSeconds : 0d;
                    // ETA is remaining bytes over speed; e.g. 104857600 bytes left at 10 MB/s
                    // gives 10 seconds.
                    string eta = mbs > 0.01 && total > done ? Eta.Text((total - done) / (mbs * 1048576d)) : "";
                    t.Detail = Format.Bytes(done) + " von " + Format.Bytes(total)
                        + (mbs > 0.05 ? " · " + mbs.ToString(mbs < 10d ? "0.0" : "0", CultureInfo.GetCultureInfo("de-DE")) + " MB/s" : "")
                        + (eta.Length > 0 ? " · " + eta : "");
                }, ct), ct);
                t.Detail = path;
                return "Image heruntergeladen: " + path;
            }, true);
            return Results.Ok(new { taskId = r.Id });
        });

        // ---------- Überwachung ----------
        api.MapPost("/watchdog/test", async (HttpRequest req) =>
        {
            bool ok = await orch.Watchdog.SendAsync("test", null, null);
            return ok
                ? Results.Ok(new { ok = true, message = "Verbunden – dieser PC ist auf der Website als „" + orch.Watchdog.DisplayName + "“ eingetragen." })
                : Results.BadRequest(new { message = orch.Watchdog.LastError });
        });

        // ---------- Netzwerke ----------
        api.MapGet("/networks", () => Results.Ok(orch.CurrentNetworks(true).Select(n => new
        {
            kind = n.Kind,
            name = n.Name,
            id = n.Id,
            adapter = n.Adapter,
            text = (n.Kind == "Lan" ? "LAN" : "WLAN") + " „" + (n.Name.Length > 0 ? n.Name : "ohne Namen") + "“"
                + (n.Kind == "Lan" && n.Id.Length > 0 ? " · Router " + n.Id : "")
        })));

        // ---------- Laufwerks-Zustand ----------
        api.MapGet("/disks", async () =>
        {
            try
            {
                var health = orch.DiskHealth;
                // Disks are checked on the first request only; later calls reuse the stored result
                // until /disks/check runs again.
                if (!health.CheckedUtc.HasValue)
                    health = await orch.CheckDisksAsync();
                return Results.Ok(DiskHealthView(health));
            }
            catch (Exception ex)
            {
                // Errors come back with status 200 and failed = true, so the page can show the
                // message in place of the disk list.
                return Results.Json(new { error = ex.GetType().Name + ": " + ex.Message, disks = Array.Empty<object>(), failed = true });
            }
        });

        api.MapPost("/disks/check", async () =>
        {
            var health = await orch.CheckDisksAsync();
            return Results.Ok(DiskHealthView(health));
        });

        // ---------- Protokoll ----------
        api.MapGet("/protocol", (int? days, string job) =>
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
        });

        api.MapGet("/protocol/csv", (int? days) =>
        {
            // Semicolons and CRLF line ends match the CSV layout German spreadsheet programs
            // expect.
            var sb = new StringBuilder("Datum;Uhrzeit;Backup;Status;Ergebnis;Grund;Dateien;Bytes\r\n");
            foreach (var r in orch.Log.Recent(days ?? 365, null))
            {
                var t = r.StartUtc.ToLocalTime();
                sb.Append($"{t:dd.MM.yyyy};{t:HH:mm};{Csv(r.JobName)};{MailTemplates.StatusText(r.Status)};{Csv(r.Summary)};{Csv(r.Reason)};{r.FilesCopied};{r.BytesCopied}\r\n");
            }
            // The UTF-8 byte order mark is put in front so umlauts in job names open correctly in
            // spreadsheet programs.
            return Results.File(Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(sb.ToString())).ToArray(),
                "text/csv", $"DALNOZO-Backup-protokoll-{DateTime.Now:yyyy-MM-dd}.csv");
        });

        // ---------- Support: Diagnose-Paket (an Support weitergeben) ----------
        api.MapGet("/support/bundle", () =>
        {
            // leaveOpen is true so disposing the archive writes its end record into ms, which is
            // then still readable for ToArray.
            using var ms = new MemoryStream();
            using (var zip = new ZipArchive(ms, ZipArchiveMode.Create, true))
            {
                var cfgEntry = zip.CreateEntry("konfiguration.json");
                // Configuration goes in through ScrubConfig, not as stored.
                using (var sw = new StreamWriter(cfgEntry.Open())) sw.Write(ScrubConfig(orch.Config.Current).ToJsonString(Json.Options));
                var logDir = AppPaths.LogDir;
                // Only the three log files with the highest names are included, newest first as
                // long as file names sort by date.
                foreach (var f in Directory.EnumerateFiles(logDir, "*.jsonl").OrderByDescending(f => f).Take(3))
                    zip.CreateEntryFromFile(f, "protokoll/" + Path.GetFileName(f));
                var details = Path.Combine(logDir, "details");
                if (Directory.Exists(details))
                    foreach (var f in new DirectoryInfo(details).EnumerateFiles().OrderByDescending(f => f.LastWriteTime).Take(30))
                        zip.CreateEntryFromFile(f.FullName, "details/" + f.Name);
            }
            return Results.File(ms.ToArray(), "application/zip", $"DALNOZO-Backup-support-{platform.MachineName}-{DateTime.Now:yyyyMMdd-HHmm}.zip");
        });

        // ---------- Wiederherstellung: Inhalt eines Backups ----------
        api.MapGet("/restore/backups", (string id, string folder, string search, bool? refresh) =>
        {
            var job = orch.Config.FindJob(id) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
            // refresh=true skips the cached manifest; the file and version lists below always pass
            // true.
            var m = restore.LoadManifest(job, _ => { }, refresh != true);
            var stamps = m.Runs.OrderByDescending(r => r).Take(200)
                .Select(r => new { stamp = r, text = RestoreService.StampText(r) });
            return Results.Ok(new
            {
                items = RestoreService.Browse(m, folder ?? "", search ?? ""),
                stamps,
                lastChange = m.UpdatedUtc,
                archive = m.ArchiveMode
            });
        });
        api.MapGet("/restore/files", (string id, string folder, string stamp, string q) =>
        {
            var job = orch.Config.FindJob(id) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
            var m = restore.LoadManifest(job, _ => { }, true);
            var all = RestoreService.FilesAt(m, folder ?? "", string.IsNullOrEmpty(stamp) ? null : stamp);
            // The search text is trimmed and matched anywhere in the relative path, ignoring case;
            // totals are counted before filtering.
            var filtered = string.IsNullOrWhiteSpace(q) ? all : all.Where(x => x.Rel.Contains(q.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            return Results.Ok(new
            {
                total = all.Count,
                totalBytes = all.Sum(x => x.Size),
                olderVersions = all.Count(x => x.Older),
                shown = filtered.Count,
                items = filtered.Take(1000),
                tooMany = filtered.Count > 1000
            });
        });
        api.MapGet("/restore/versions", (string id, string key) =>
        {
            var job = orch.Config.FindJob(id) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
            var m = restore.LoadManifest(job, _ => { }, true);
            return Results.Ok(RestoreService.Versions(m, key));
        });
    }
}
