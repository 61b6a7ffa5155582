/*
 * Handles HTTP requests for backups, restores, imports, disk images, VM restore and export,
 * consistency checks, licence and alarm release. Each handler checks its input, reads or changes
 * the shared configuration through the orchestrator, and returns a JSON result. Long work is
 * started with orch.StartTask, which returns a task id at once. The task's phase, progress and log
 * lines are then read with TaskState and stopped with TaskCancel. Rejected input is either
 * returned as a BadRequest or thrown as a BackupException. Log lines are added and copied under a
 * lock on the same list so that readers never see it mid-change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TalriZa.Core;
using static Program;
using Vm = TalriZa.Core.VmExport;

namespace TalriZa.Service;

/// <summary>Handler: Backups, Wiederherstellung, Aufgaben, Images, Hyper-V, VM-Export, Prüfung, Lizenz.</summary>
internal sealed partial class Endpoints
{
    /// <summary>
    /// Throws an "AUFTRAG" error when no job has this id, so every caller can use the result
    /// without a null check.
    /// </summary>
    BackupJob Job(string id) => orch.Config.FindJob(id) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
    /// <summary>
    /// Treats an empty stamp like a missing one before it reaches the restore service.
    /// </summary>
    static string? Stamp(string? s) => string.IsNullOrEmpty(s) ? null : s;
    /// <summary>
    /// Locks the task's line list, the same lock TaskState takes when copying it, and prefixes each
    /// line with local time as HH:mm:ss.
    /// </summary>
    static Action<string> TaskLog(Orchestrator.TaskState t) => l => { lock (t.Lines) t.Lines.Add($"{DateTime.Now:HH:mm:ss} {l}"); };
    static Action<long, long> ByteProgress(Orchestrator.TaskState t) => (done, total) =>
    { t.Busy = false; t.Percent = total > 0 ? Math.Round(done * 100d / total, 1) : 0d; t.Detail = Format.Bytes(done) + " von " + Format.Bytes(total); };
    // Platte beschreiben, Image einhängen, in Hyper-V starten: nur unter Windows
    static void WindowsOnly(string what)
    { if (!OperatingSystem.IsWindows()) throw new BackupException("NUR-WINDOWS", what + " geht nur unter Windows."); }

    // ---------- Backups ----------
    internal IResult DuplicateJob(string id)
    {
        var job = Job(id);   // FindJob liefert schon eine Kopie
        // Gives the copy a new 12-character id from a GUID in hex.
        job.Id = Guid.NewGuid().ToString("N")[..12];
        job.Name += " (Kopie)";
        job.TargetFolderName = "";   // eigener Ordner auf dem Ziel
        job.CreatedUtc = DateTime.UtcNow;
        // The copy is a normal, runnable job and does not create another desktop shortcut.
        job.Imported = false;
        job.DesktopShortcut = false;
        // Validation and the chain check run with the copy added but before saving, so a failure
        // throws and leaves the configuration unchanged.
        ValidateJob(job);
        ConfigSync.CheckChains(orch.Config.Current.Jobs.Append(job));
        orch.Config.Update(c => c.Jobs.Add(job));
        return Results.Ok(new { id = job.Id });
    }

    internal IResult DeleteJob(string id)
    {
        // Hängt ein anderes Backup an diesem, meldet CheckChains das – dann wird nichts gelöscht.
        ConfigSync.CheckChains(orch.Config.Current.Jobs.Where(j => j.Id != id));
        // The chain check above throws first, so a refused delete does not cancel a running
        // backup.
        orch.Cancel(id);
        orch.Config.Update(c => c.Jobs.RemoveAll(j => j.Id == id));
        return Results.Ok(new { ok = true });
    }

    internal async Task<IResult> RunJob(string id, HttpRequest req)
    {
        JsonNode? n = null;
        try { n = await JsonNode.ParseAsync(req.Body); } catch (JsonException) { }   // ohne Inhalt: Vorgaben
        var job = Job(id);
        // Imported jobs only serve restores and are never started.
        if (job.Imported) return Results.BadRequest(new { error = "Übernommene Sicherungen können nicht gestartet werden." });
        // USB-Platte fehlt (oder das Backup wartet schon): Hinweis „Bitte anstecken“, Start sobald sie steckt
        if (job.Target.Kind == TargetKind.Usb && (TargetResolver.FindUsbDrive(job.Target) == null || orch.IsWaitingForDisk(id)))
        {
            // StartWithDisk returns the awaited disk or null; waitingForDisk is true only when one
            // is returned.
            var disk = orch.StartWithDisk(id);
            return Results.Ok(new { ok = true, waitingForDisk = disk != null, disk });
        }
        // speed and after are optional. When enqueuing fails, the error shows the licence block
        // text if the licence forbids runs and a general message otherwise.
        if (!orch.Enqueue(id, manual: true, speed: n?["speed"]?.GetValue<int>(), after: n?["after"]?.GetValue<string>()))
            return Results.BadRequest(new { error = orch.License.Info.CanRun ? "Konnte nicht gestartet werden." : orch.License.Info.BlockedText });
        orch.Watch(id);
        return Results.Ok(new { ok = true, waitingForDisk = false, disk = (string?)null });
    }

    internal IResult AckJob(string id)
    {
        orch.Acknowledge(id);
        if (orch.Alarm?.JobId == id) orch.ClearAlarm();
        return Results.Ok(new { ok = true });
    }

    internal IResult CancelJob(string id, HttpContext http)
    {
        if (orch.IsWaitingForDisk(id))
        {
            // The caller is looked up from this connection's client port and the service port, so
            // the cancel is recorded with a user name only when the socket owner is known.
            var caller = platform.Caller(http.Connection.RemotePort, Port);
            orch.DiskAnswer(id, "cancel", caller.Known ? caller.User : null);
            return Results.Ok(new { ok = true, message = "Das Backup wird nicht gestartet." });
        }
        var ok = orch.Cancel(id);
        // ok is false when the job was not running, which gives the "not running" message.
        return Results.Ok(new { ok, message = ok ? "Wird abgebrochen." : "Läuft gerade nicht." });
    }

    internal IResult LiveJob(string id)
    {
        var r = orch.LiveRecord(id);
        // BackupEngine adds lines under lock (rec.Lines), so the copy is taken under the same lock.
        string[] lines = [];
        if (r != null) lock (r.Lines) lines = r.Lines.ToArray();
        // p stays null when the job has no progress entry.
        orch.Progress.TryGetValue(id, out var p);
        return Results.Ok(new
        {
            running = orch.IsRunning(id), queued = orch.IsQueued(id),
            waitingForDisk = orch.IsWaitingForDisk(id), waitingForNetwork = orch.IsWaitingForNetwork(id),
            startUtc = r?.StartUtc, progress = p,
            lines = lines.TakeLast(200).ToList()
        });
    }

    internal IResult WelcomeDone()
    {
        orch.Config.Update(c => c.Settings.WelcomeDone = true);
        return Results.Ok(new { ok = true });
    }

    // Die Oberfläche schickt die Einstellungen wie aus ConfigJson; neue Geheimnisse nur unter „secrets“
    internal async Task<IResult> SaveSettings(HttpRequest req)
    {
        // The body must be a JSON object; the settings are read from it, and the secrets
        // sub-object is read separately.
        var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
        var s = body.Deserialize<AppSettings>(Json.Options)!;
        var old = orch.Config.Current.Settings;
        var secrets = body["secrets"];
        // New secrets come only from the secrets object, with the currently stored protected value
        // passed alongside.
        s.Smtp.PasswordProtected = ProtectIncoming(secrets?["smtpPassword"], old.Smtp.PasswordProtected, platform);
        s.Watchdog.KeyProtected = ProtectIncoming(secrets?["watchdogKey"], old.Watchdog.KeyProtected, platform);
        // Programm-Passwort, Konten und bestätigte Nummern ändern sich nur über ihre eigenen Wege
        s.AdminPasswordHash = old.AdminPasswordHash;
        s.Watchdog.Accounts = old.Watchdog.Accounts;
        s.Sms.Verified = old.Sms.Verified;
        // A phone keeps its verified flag only if the same number was verified before, so a new or
        // changed number starts unverified.
        foreach (var ph in s.Sms.Phones) ph.Verified = old.Sms.Phones.Any(o => o.Phone == ph.Phone && o.Verified);
        orch.Config.Update(c => c.Settings = s);
        // Answers with the stored configuration in the same format the interface sent.
        return Results.Text(ConfigJson(orch.Config.Current).ToJsonString(Json.Options), "application/json");
    }

    // ---------- Wiederherstellung und Aufgaben ----------
    internal IResult RestoreFile(string id, RestoreDto dto)
    {
        var job = Job(id);
        // The target path is resolved before the task starts, so an invalid target fails the
        // request itself.
        var dest = RestoreTargetPath(job, dto);
        // The title uses the last path part of the key: "docs/a.txt" gives "a.txt".
        var task = orch.StartTask("Wiederherstellen: " + dto.Key.Split('/').Last(), async (t, ct) =>
        {
            var rp = new RestoreService.Progress();
            // Only the mode "overwrite" overwrites existing files; any other value does not.
            var path = await RunWithProgress(t, rp, () => restore.RestoreFile(job, dto.Key, Stamp(dto.Stamp), dest, dto.Mode == "overwrite", TaskLog(t), ct, rp), ct);
            t.Detail = path;
            return "Wiederhergestellt: " + path;
        }, true);
        return Results.Ok(new { taskId = task.Id });
    }

    internal IResult RestoreTree(string id, RestoreDto dto)
    {
        var job = Job(id);
        var dest = RestoreTargetPath(job, dto);
        var task = orch.StartTask("Wiederherstellen: " + dto.Key.Split('/').Last(), (t, ct) =>
        {
            var rp = new RestoreService.Progress();
            return RunWithProgress(t, rp, () =>
            {
                var (ok, errors) = restore.RestoreTree(job, dto.Key, Stamp(dto.Stamp), dest, dto.Mode == "overwrite", TaskLog(t), null, ct, rp);
                t.Detail = dest;
                // 10 restored files and 2 errors give "10 Datei(en) wiederhergestellt, 2 Fehler
                // (siehe Protokoll): " followed by the target folder.
                return $"{ok} Datei(en) wiederhergestellt" + (errors > 0 ? $", {errors} Fehler (siehe Protokoll)" : "") + ": " + dest;
            }, ct);
        }, true);
        return Results.Ok(new { taskId = task.Id });
    }

    internal IResult TaskState(string id)
    {
        var t = orch.GetTask(id);
        if (t == null) return Results.NotFound(new { error = "Diese Aufgabe gibt es nicht mehr." });
        // Copies the lines under the lock that TaskLog writes under.
        List<string> lines; lock (t.Lines) lines = t.Lines.ToList();
        return Results.Ok(new
        {
            id = t.Id, title = t.Title, phase = t.Phase, detail = t.Detail, message = t.Message, percent = t.Percent,
            busy = t.Busy, done = t.Done, ok = t.Ok, cancelled = t.Cancelled, lines
        });
    }

    internal IResult TaskCancel(string id) => Results.Ok(new { ok = orch.CancelTask(id) });

    // Sicherung auf einem lokalen, USB- oder Netzwerk-Ziel als übernommenes Backup eintragen (wie StorageAdopt)
    internal async Task<IResult> Import(HttpRequest req)
    {
        var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
        var target = body["target"]!.Deserialize<TargetConfig>(Json.Options)!;
        string jf = body["folder"]!.GetValue<string>();
        string pw = body["password"]?.GetValue<string>() ?? "";
        // Only local, USB and network targets can be imported here; other kinds throw.
        if (target.Kind is not (TargetKind.Local or TargetKind.Usb or TargetKind.Network))
            throw new BackupException("ZIEL", "Übernehmen geht hier nur von einem Ordner, einer USB-Festplatte oder einem Netzwerk-Ziel.");
        // The folder must be a single name, with no "..", slash or backslash, so it stays directly
        // inside the target; "a/b" is rejected.
        if (jf.Length == 0 || jf.Contains("..") || jf.Contains('/') || jf.Contains('\\'))
            throw new BackupException("PFAD", "Ungültiger Ordner.");
        target.PasswordProtected = ProtectIncoming(body["targetPassword"], "", platform);
        // An imported target is never ejected after a backup.
        target.EjectAfterBackup = false;
        // kind defaults to "files". An image import only records a disabled, manual job with no
        // watchdog and no archive, without reading the target.
        if ((body["kind"]?.GetValue<string>() ?? "files") == "image")
        {
            var imageJob = new BackupJob
            {
                Name = (body["jobName"]?.GetValue<string>() ?? jf) + " (von " + (body["machine"]?.GetValue<string>() ?? target.Describe()) + ")",
                TargetFolderName = jf,
                Target = target,
                Imported = true,
                Enabled = false,
                Type = JobType.DiskImage,
                Schedule = new ScheduleConfig { Kind = ScheduleKind.Manual, WatchdogEnabled = false },
                Archive = new ArchiveConfig { Enabled = false }
            };
            orch.Config.Update(c => AddImportedJob(c, imageJob));
            return Results.Ok(new { ok = true, jobId = imageJob.Id, message = "„" + imageJob.Name + "“ übernommen – Image auswählen und zurückschreiben, starten oder öffnen." });
        }
        // Reads the target on a worker thread to build the file job before it is saved to the
        // configuration.
        var job = await Task.Run(() => ImportFilesJob(restore, target, jf, pw));
        orch.Config.Update(c => AddImportedJob(c, job));
        return Results.Ok(new { ok = true, jobId = job.Id, message = "„" + job.Name + "“ übernommen – Sie können jetzt wiederherstellen." });
    }

    // Der Tray öffnet den Explorer mit der Datei markiert
    internal async Task<IResult> OpenInSystem(HttpRequest req)
    {
        var n = await JsonNode.ParseAsync(req.Body);
        // A missing path is sent as an empty string.
        orch.PushTrayAction("open", n?["path"]?.GetValue<string>() ?? "");
        return Results.Ok(new { ok = true });
    }

    // ---------- Images ----------
    internal IResult Disks() => Results.Ok(platform.ListDisks().Select(d => new
    {
        number = d.Number, text = d.Text, model = d.Model, size = d.Size, style = d.Style, bus = d.Bus,
        isSystem = d.IsSystem, isBoot = d.IsBoot,
        partitions = d.Partitions.Select(p => new { number = p.Number, size = p.Size, letter = p.Letter, fileSystem = p.FileSystem, label = p.Label })
    }));

    internal async Task<IResult> Image(string id)
    {
        var job = Job(id);
        // Lists the images on a worker thread because it reads the backup target.
        return Results.Ok(await Task.Run(() => orch.Runner.ListImages(job)));
    }

    internal IResult ImageInfo(string path)
    {
        var encrypted = ImageCrypto.IsEncrypted(path);
        return Results.Ok(new
        {
            info = Json.Read<DiskImageInfo>(ImageCrypto.InfoPath(path)), encrypted,
            passwordKnown = encrypted && FindKnownImagePassword(path, orch) != null
        });
    }

    internal IResult DiskRestore(DiskRestoreDto dto)
    {
        WindowsOnly("Das Zurückschreiben auf eine Festplatte");
        // Zur Bestätigung wird die Nummer des Datenträgers noch einmal eingetippt
        if (dto.Confirm?.Trim() != dto.Disk.ToString())
            return Results.BadRequest(new { error = $"Zur Bestätigung bitte die Nummer des Datenträgers ({dto.Disk}) eingeben. Alle Daten darauf werden gelöscht." });
        // The image password is resolved before the task starts, so a wrong or missing one fails
        // the request.
        var pw = ResolveImagePassword(dto.Image, dto.Password, orch);
        var task = orch.StartTask($"Image auf Datenträger {dto.Disk} zurückschreiben", async (t, ct) =>
        {
            t.Phase = "Image wird auf die Platte geschrieben";
            await WindowsDisk.RestoreAsync(dto.Image, dto.Disk, ByteProgress(t), TaskLog(t), ct, pw);
            return $"Das Image wurde auf Datenträger {dto.Disk} zurückgeschrieben.";
        }, true);
        return Results.Ok(new { taskId = task.Id });
    }

    // Der Tray startet „Wiederherstellungslaufwerk erstellen“ von Windows
    internal IResult DiskRescue()
    {
        // The action needs the tray program connected, because the tray performs it.
        if (!orch.TrayConnected)
            return Results.BadRequest(new { error = "Das DALNOZO-Backup-Symbol in der Taskleiste läuft gerade nicht. Bitte am PC anmelden und erneut versuchen." });
        orch.PushTrayAction("recoverydrive");
        return Results.Ok(new { ok = true });
    }

    internal IResult DiskMount(MountDto dto)
    {
        WindowsOnly("Das Öffnen von Images als Laufwerk");
        return Results.Ok(new { ok = true, drives = WindowsDisk.Mount(dto.Image, dto.Mount) });
    }

    internal IResult DiskHyperV(HyperVDto dto)
    {
        WindowsOnly("Das Starten eines Images in Hyper-V");
        var pw = ResolveImagePassword(dto.Image, dto.Password, orch);
        var task = orch.StartTask("In Hyper-V starten: " + dto.Name, (t, ct) =>
        {
            t.Phase = "Virtuelle Maschine wird angelegt";
            return WindowsDisk.StartInHyperVAsync(dto.Image, dto.Name, TaskLog(t), ct, pw);
        }, true);
        return Results.Ok(new { taskId = task.Id });
    }

    // ---------- Hyper-V ----------
    // Stände, zu denen die VM gesichert war (ihre Beschreibung liegt in der Sicherung)
    internal IResult HyperVPoints(string id)
    {
        var job = Job(id);
        // Loads the manifest to find the runs at which each VM was saved.
        var m = restore.LoadManifest(job, _ => { }, true);
        return Results.Ok(new
        {
            vms = job.HyperV.VmNames.Select(vm => new
            {
                name = vm,
                points = m.Runs.OrderByDescending(r => r).Where(r => RestoreService.FilesAt(m, HyperV.InfoLabel(vm), r).Count > 0)
                    .Take(200).Select(r => new { stamp = r, text = RestoreService.StampText(r) }).ToList()
            })
        });
    }

    internal IResult HyperVRestore(string id, HyperVRestoreDto dto)
    {
        var job = Job(id);
        // An empty or blank folder is refused before any task starts.
        if (string.IsNullOrWhiteSpace(dto.Folder))
            throw new BackupException("ZIEL-LEER", "Für die Wiederherstellung ist kein Ordner eingetragen.", "Zielordner eintragen.");
        var task = orch.StartTask("Hyper-V wiederherstellen: " + dto.Vm, async (t, ct) =>
        {
            var rp = new RestoreService.Progress();
            var log = TaskLog(t);
            var msg = await RunWithProgress(t, rp, () =>
            {
                var m = restore.LoadManifest(job, log, false);
                int ok = 0, errors = 0;
                // Jede Quelle der VM (Platten, Konfiguration, Beschreibung) in ihren eigenen Unterordner
                foreach (var src in m.Files.Keys.Select(k => k.Split('/')[0]).Distinct(StringComparer.OrdinalIgnoreCase).Where(s => HyperV.IsVmSource(s, dto.Vm)))
                {
                    // Each source goes into its own subfolder of the target, and existing files
                    // are not overwritten.
                    var (o, e) = restore.RestoreTree(job, src, Stamp(dto.Stamp), Path.Combine(dto.Folder, src), false, log, null, ct, rp);
                    ok += o; errors += e;
                }
                return $"{ok} Datei(en) von „{dto.Vm}“ wiederhergestellt" + (errors > 0 ? $", {errors} Fehler (siehe Protokoll)" : "") + ".";
            }, ct);
            // Without the import option, the task ends after the files are restored.
            if (!dto.Import) return msg;
            t.Phase = "VM wird in Hyper-V angelegt"; t.Busy = true; t.Detail = "";
            // The VM description is read from the folder just restored, so it exists only if that
            // stand contains it; otherwise the task throws.
            var manifest = Json.Read<HyperVManifest>(Path.Combine(dto.Folder, HyperV.InfoLabel(dto.Vm), HyperV.InfoFile))
                ?? throw new BackupException("HYPERV-INFO", "Die Beschreibung der VM („" + HyperV.InfoFile + "“) fehlt in der Sicherung.", "Einen anderen Stand wählen.");
            // A blank new name keeps the original VM name.
            var name = string.IsNullOrWhiteSpace(dto.NewName) ? dto.Vm : dto.NewName;
            return msg + " " + await Task.Run(() => HyperV.Host.ImportVm(dto.Folder, manifest, name, log, ct), ct);
        }, true);
        return Results.Ok(new { taskId = task.Id });
    }

    // ---------- VM-Export ----------
    internal IResult VmExportInfo()
    {
        List<HyperVVm>? vms = null;
        // Any failure while listing VMs is reported only as hyperV = false instead of failing the
        // request.
        try { vms = HyperV.Host.ListVms(); } catch { }
        return Results.Ok(new
        {
            active = Addons.IsActive(Vm.Addon), hyperV = vms != null,
            machine = platform.MachineName, name = Vm.SafeName(platform.MachineName),
            disks = platform.ListDisks().Select(d => new
            {
                number = d.Number, text = d.Text, size = d.Size, style = d.Style, bus = d.Bus, isSystem = d.IsSystem,
                generation = Vm.GenerationFor(d), estimate = Vm.EstimateBytes(d, DiskSpace.Capacity)
            })
        });
    }

    internal IResult VmExport(VmExportDto dto)
    {
        // Export is refused unless the add-on is active.
        if (!Addons.IsActive(Vm.Addon))
            throw new BackupException("VMEXPORT-ZUSATZ", "Der Zusatz für den Export als virtuelle Maschine ist auf diesem PC nicht freigeschaltet.", "Im Programm freischalten oder bei TalriZa melden.");
        var d = platform.ListDisks().FirstOrDefault(x => x.Number == dto.Disk)
            ?? throw new BackupException("PLATTE-404", $"Datenträger {dto.Disk} wurde nicht gefunden.", "Platte anstecken und die Liste aktualisieren.");
        // Refuses a target folder on the disk being exported.
        if (Vm.TargetOnDisk(d, dto.Folder))
            throw new BackupException("GLEICHE-PLATTE", "Der Zielordner liegt auf der Festplatte, die exportiert wird.", "Einen Ordner auf einer anderen Platte wählen, z. B. auf einer USB-Festplatte.");
        // A blank name falls back to the machine name, passed through SafeName like a given name.
        var r = new Vm.Request(dto.Disk, dto.Folder, Vm.SafeName(string.IsNullOrWhiteSpace(dto.Name) ? platform.MachineName : dto.Name), dto.CreateInHyperV, dto.MemoryMb, dto.Cpus);
        var task = orch.StartTask("Als VM exportieren: " + r.VmName, async (t, ct) =>
        {
            var log = TaskLog(t);
            var dir = Path.Combine(r.TargetFolder, r.VmName);
            var file = r.VmName + ".vhdx";
            int gen = Vm.GenerationFor(d);
            Directory.CreateDirectory(dir);
            t.Phase = "Festplatte wird als VHDX gespeichert";
            await Task.Run(() =>
            {
                // The imaging session is disposed after the VHDX is built, which closes the disk
                // readers it owns.
                using var s = platform.OpenDiskForImaging(r.DiskNumber, log);
                DiskImageBuilder.Build(s, Path.Combine(dir, file), ByteProgress(t), ct);
            }, ct);
            // Mit BOM, damit Windows PowerShell die Umlaute richtig liest
            File.WriteAllText(Path.Combine(dir, "In-Hyper-V-anlegen.ps1"), Vm.Script(r.VmName, file, gen, r.MemoryMb, r.Cpus), System.Text.Encoding.UTF8);
            File.WriteAllText(Path.Combine(dir, "LIESMICH.txt"), Vm.Readme(r.VmName, file, d, gen, platform.MachineName, DateTime.Now), System.Text.Encoding.UTF8);
            t.Detail = dir;
            // Without the create option, the task ends with the folder holding the VHDX, script
            // and readme.
            if (!r.CreateInHyperV) return "Die virtuelle Festplatte liegt in " + dir + ".";
            t.Phase = "VM wird in Hyper-V angelegt"; t.Busy = true;
            return await Task.Run(() => HyperV.Host.CreateVmFromVhdx(dir, Path.Combine(dir, file), r.VmName, gen, r.MemoryMb, r.Cpus, log, ct), ct);
        }, true);
        return Results.Ok(new { taskId = task.Id });
    }

    // ---------- Konsistenz-Prüfung ----------
    internal IResult Consistency()
    {
        // Only the check running at the moment, if any, is returned in current.
        var c = orch.CurrentCheck;
        return Results.Ok(new
        {
            jobs = orch.Config.Current.Jobs.Select(j =>
            {
                var st = orch.State.Get(j.Id);
                return new
                {
                    id = j.Id, name = j.Name, enabled = j.Consistency.Enabled, interval = j.Consistency.Interval,
                    full = j.Consistency.Full, text = j.Consistency.Describe(), lastUtc = st.CheckLastUtc, status = st.CheckStatus,
                    summary = st.CheckSummary, problems = st.CheckProblems, resumes = st.CheckCursor.Length > 0, due = orch.CheckDue(j)
                };
            }).ToList(),
            current = c == null ? null : new { jobId = c.JobId, jobName = c.JobName, phase = c.Phase, done = c.Done, total = c.Total, manual = c.Manual, startedUtc = c.StartedUtc }
        });
    }

    internal IResult ConfigureConsistency(string id, CheckCfgDto dto)
    {
        // Only daily, weekly and monthly are accepted.
        if (dto.Interval is not ("daily" or "weekly" or "monthly"))
            return Results.BadRequest(new { error = "Bitte täglich, wöchentlich oder monatlich wählen." });
        var cc = new ConsistencyConfig { Enabled = dto.Enabled, Interval = dto.Interval, Full = dto.Full };
        // The job is looked up inside the update, so an unknown id throws there.
        orch.Config.Update(c => (c.Jobs.FirstOrDefault(j => j.Id == id) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.")).Consistency = cc);
        return Results.Ok(new { ok = true, text = cc.Describe() });
    }

    /// <summary>
    /// StartCheck returns false when a check or backup is already running.
    /// </summary>
    internal IResult RunConsistency(string id) => orch.StartCheck(Job(id), manual: true)
        ? Results.Ok(new { ok = true })
        : Results.BadRequest(new { error = "Gerade läuft schon eine Prüfung oder ein Backup. Bitte später erneut starten." });

    // Die Stelle bleibt gemerkt, die Prüfung setzt später dort fort
    internal IResult StopConsistency()
    {
        orch.PauseCheck("von Hand angehalten");
        return Results.Ok(new { ok = true });
    }

    // ---------- Lizenz und Alarm ----------
    internal IResult License() => Results.Ok(LicenseJson(orch));

    internal async Task<IResult> LicenseCheck()
    {
        var (ok, err) = await orch.License.CheckAsync();
        return ok ? Results.Ok(LicenseJson(orch)) : Results.BadRequest(new { error = err });
    }

    // Ransomware-Alarm freigeben: der nächste Lauf übergeht die Erkennung einmal
    internal IResult ReleaseRansomware(ReleaseDto dto)
    {
        orch.ClearAlarm();
        // Sets the one-time detection skip and acknowledges the job together in one state update.
        orch.State.Update(dto.JobId, s => { s.SkipDetectionOnce = true; s.Acknowledged = true; });
        // Sends the heartbeat without awaiting it, so the response does not wait for it.
        _ = orch.Watchdog.SendAsync("heartbeat", orch.Runner.Plans(orch.Config.Current));
        return Results.Ok(new { ok = true, message = "Freigegeben – beim nächsten Lauf wird die Erkennung einmal übersprungen." });
    }
}
