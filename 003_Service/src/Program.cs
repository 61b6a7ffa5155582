/*
 * Starts the backup agent and holds static helpers for its API. Main runs either under the Windows
 * service host or as a console program that stops on Ctrl+C or SIGTERM, and both paths end in
 * RunService, which logs a crash to a file and rethrows it. The helpers build JSON objects for
 * disk health, license and configuration, with every stored secret replaced by a flag. They also
 * copy restore progress onto a task and check and normalize jobs in place. Further helpers find
 * disk-image passwords, import a files backup found on a target as a disabled manual job, and work
 * out where a restored file is written.
 */
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using TalriZa.Core;
using TalriZa.Service;
using Microsoft.AspNetCore.Http;

public partial class Program
{
    /// Als Windows-Dienst (<c>--dienst</c> / <c>--service</c>) läuft der Agent ohne
    /// Konsole weiter; sonst startet er wie bisher als Konsolen-Programm.
    static async Task<int> Main(string[] args)
    {
        // Codepages (ANSI = Windows-1252) einmalig registrieren.
        System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        // Either flag selects service mode, but only on Windows; on any other system the flag is
        // ignored and the agent falls through to console mode.
        var asService = args.Contains("--dienst") || args.Contains("--service");
        if (asService && OperatingSystem.IsWindows())
            return TalriZa.Service.WindowsServiceHost.Run("DALNOZOBackup", ct => RunService(ct));

        using var consoleStop = new CancellationTokenSource();
        // Setting ev.Cancel keeps the process alive after Ctrl+C, so the token can end RunService
        // in an orderly way instead of the runtime ending the process at once.
        Console.CancelKeyPress += (_, ev) => { ev.Cancel = true; consoleStop.Cancel(); };   // Strg+C
        using PosixSignalRegistration? sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, c => { c.Cancel = true; consoleStop.Cancel(); });
        Console.WriteLine($"DALNOZO-Backup Dienst läuft im Konsolenmodus: http://127.0.0.1:{Port}/  (Strg+C beendet)");
        // Main returns 0 only when RunService finishes normally; an exception from it leaves Main
        // unhandled.
        await RunService(consoleStop.Token);
        return 0;
    }

    static Task RunCore(CancellationToken stop) => ServeAsync(stop);

    internal static async Task RunService(CancellationToken stop)
    {
        // Any exception from the server loop is appended with a timestamp to dienst-fehler.log in
        // the log folder before it is rethrown.
        try { await RunCore(stop); }
        catch (Exception ex)
        {
            // Errors while writing the log are swallowed so that the original exception, not a
            // logging failure, is the one rethrown.
            try
            {
                AppPaths.Ensure();
                File.AppendAllText(Path.Combine(AppPaths.LogDir, "dienst-fehler.log"),
                    $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {ex}{Environment.NewLine}");
            }
            catch { }
            Console.Error.WriteLine(ex.Message);
            // A bare throw keeps the original stack trace.
            throw;
        }
    }

    /// <summary>
    /// supported is true on Windows, or anywhere the DALNOZO_TEST_SMART environment variable is
    /// set.
    /// </summary>
    internal static object DiskStatusJson(DiskHealthState st) => new
    {
        checkedUtc = st.CheckedUtc,
        error = st.Error,
        supported = OperatingSystem.IsWindows() || Environment.GetEnvironmentVariable("DALNOZO_TEST_SMART") != null,
        disks = st.Disks.Select(d => new
        {
            key = d.Key, name = d.Name, kind = d.Kind, size = d.Size, drives = d.Drives,
            isSystem = d.IsSystem, isBackup = d.IsBackup, level = d.Level, text = d.Text, reasons = d.Reasons,
            temperature = d.Temperature, wear = d.Wear, powerOnHours = d.PowerOnHours,
            readErrors = d.ReadErrors, writeErrors = d.WriteErrors,
            checkedUtc = d.CheckedUtc, seenUtc = d.SeenUtc, present = d.Present
        }).ToList()
    };

    /// <summary>
    /// Detail follows three cases in this order: busy gives an empty text, file counting gives "x
    /// von y Dateien", and otherwise it shows bytes done and total plus optional speed and
    /// remaining time. Percent is rounded to one decimal.
    /// </summary>
    internal static void ApplyRestoreProgress(Orchestrator.TaskState task, RestoreService.Progress rp)
    {
        task.Phase = rp.Phase;
        task.Busy = rp.Busy;
        task.Percent = Math.Round(rp.Percent, 1);
        if (rp.Busy) { task.Detail = ""; return; }
        if (rp.CountsFiles) { task.Detail = $"{rp.FilesDone} von {rp.FilesTotal} Dateien"; return; }
        var eta = Eta.Text(rp.RemainingSeconds);
        // Speed is shown only above 0.05 MB/s, in German number format with one decimal below 10
        // and none from 10 upward: 3.456 becomes "3,5 MB/s", 12.7 becomes "13 MB/s".
        var speed = rp.MBps > 0.05
            ? " · " + rp.MBps.ToString(rp.MBps < 10 ? "0.0" : "0", CultureInfo.GetCultureInfo("de-DE")) + " MB/s"
            : "";
        // The remaining-time part is appended only when Eta.Text returns a non-empty text.
        task.Detail = Format.Bytes(rp.Done) + " von " + Format.Bytes(rp.Total) + speed + (eta.Length > 0 ? " · " + eta : "");
    }

    internal static async Task<string> RunWithProgress(Orchestrator.TaskState task, RestoreService.Progress rp, Func<string> work, CancellationToken ct)
    {
        // The token only keeps the work from starting if it is already cancelled; once running,
        // the work is not interrupted by it.
        var w = Task.Run(work, ct);
        // The same rp object is read on every pass, so the task shows only what has been written
        // into rp while the work runs.
        while (!w.IsCompleted)
        {
            ApplyRestoreProgress(task, rp);
            // Waits at most 300 ms per pass and wakes at once when the work finishes, so progress
            // refreshes about three times a second.
            await Task.WhenAny(w, Task.Delay(300));
        }
        // Awaiting the finished task returns its string or rethrows the exception the work raised.
        return await w;
    }

    internal static string LoadOrCreateToken()
    {
        AppPaths.Ensure();
        try
        {
            if (File.Exists(AppPaths.TokenFile))
            {
                var existing = File.ReadAllText(AppPaths.TokenFile).Trim();
                // A stored token is reused only if it has at least 32 characters after trimming; a
                // missing, short or unreadable file leads to a new token.
                if (existing.Length >= 32) return existing;
            }
        }
        catch { }
        // 24 random bytes give 48 lowercase hex characters, enough to pass the length check on the
        // next start. A failed write is not caught and reaches the caller.
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        File.WriteAllText(AppPaths.TokenFile, token);
        return token;
    }

    internal static string? NormalizePhone(string input)
    {
        // Keeps only digits and plus signs, so spaces, dashes and brackets vanish.
        var n = new string(input.Where(c => char.IsDigit(c) || c == '+').ToArray());
        // "0049 171 1234567" becomes "+491711234567", "0171 1234567" becomes "+49" plus
        // "1711234567", and "491711234567" just gets a leading plus.
        if (n.StartsWith("00")) n = "+" + n[2..];
        else if (n.StartsWith("0")) n = "+49" + n[1..];
        else if (!n.StartsWith("+")) n = "+" + n;
        // Accepts 10 to 16 characters including the leading plus; a plus anywhere after the first
        // character, as in "+49+171", returns null.
        if (n.Length < 10 || n.Length > 16 || !n.Skip(1).All(char.IsDigit)) return null;
        return n;
    }

    internal static string? FindKnownImagePassword(string path, Orchestrator orch)
    {
        // Tries the archive password of every encrypted disk-image job; a secret that cannot be
        // unprotected is skipped, and the first password that opens the image wins.
        foreach (var job in orch.Config.Current.Jobs.Where(j => j.Type == JobType.DiskImage && j.Archive.Encrypt && j.Archive.PasswordProtected.Length > 0))
        {
            string pw;
            try { pw = orch.Platform.UnprotectSecret(job.Archive.PasswordProtected); }
            catch { continue; }
            if (pw.Length > 0 && ImageCrypto.CheckPassword(path, pw)) return pw;
        }
        return null;
    }

    internal static string? ResolveImagePassword(string path, string? given, Orchestrator orch)
    {
        // An unencrypted image needs no password, so null is returned even when one was given.
        if (!ImageCrypto.IsEncrypted(path)) return null;
        // A given password must fit the image; only when none was given are the passwords stored
        // with image jobs tried, and failing both throws IMAGE-PASSWORT.
        if (!string.IsNullOrEmpty(given))
        {
            if (!ImageCrypto.CheckPassword(path, given))
                throw new BackupException("IMAGE-PASSWORT", "Das Passwort für das Festplatten-Image ist falsch.", "Das Passwort, das beim Einrichten des Backups festgelegt wurde.", null);
            return given;
        }
        return FindKnownImagePassword(path, orch)
            ?? throw new BackupException("IMAGE-PASSWORT", "Dieses Festplatten-Image ist verschlüsselt. Bitte das Passwort eingeben.", "Das Passwort, das beim Einrichten des Backups festgelegt wurde.", null);
    }

    internal static string CsvQuote(string? s)
        => "\"" + (s ?? "").Replace("\"", "\"\"").Replace("\r", " ").Replace("\n", " ") + "\"";

    internal static string ProtectIncoming(JsonNode? incoming, string existing, IPlatform platform)
    {
        // JsonObject returns null both for a missing key and for a JSON null, so either keeps the
        // stored protected value; any string, even an empty one, is protected and replaces it.
        if (incoming == null) return existing;
        var value = incoming.GetValue<string>();
        return value != null ? platform.ProtectSecret(value) : existing;
    }

    internal static void ApplySecrets(JsonObject node, BackupJob job, BackupJob? existing, IPlatform platform, Func<string, BackupJob?>? findJob = null)
    {
        var secrets = node["secrets"];
        // With no existing job the fallback is an empty string, so a new job without secrets ends
        // with empty protected values.
        job.Target.PasswordProtected = ProtectIncoming(secrets?["targetPassword"], existing?.Target.PasswordProtected ?? "", platform);
        // Copying another job's target password happens only when no targetPassword was sent.
        if (secrets?["targetPassword"] == null)
        {
            var copyFrom = secrets?["copyTargetFrom"]?.GetValue<string>();
            if (copyFrom != null && copyFrom.Length > 0)
            {
                var src = findJob?.Invoke(copyFrom);
                // The copied value is already protected and is taken as is, only from a job with
                // the same target kind; an empty id, a missing findJob or an unknown job changes
                // nothing.
                if (src != null && src.Target.Kind == job.Target.Kind) job.Target.PasswordProtected = src.Target.PasswordProtected;
            }
        }
        job.Archive.PasswordProtected = ProtectIncoming(secrets?["archivePassword"], existing?.Archive.PasswordProtected ?? "", platform);
        job.SourcePasswordProtected = ProtectIncoming(secrets?["sourcePassword"], existing?.SourcePasswordProtected ?? "", platform);
    }

    internal static bool HasVisibleSubfolders(DirectoryInfo d)
    {
        // True if at least one subfolder is neither hidden nor system; an error while listing,
        // such as denied access, gives false.
        try { return d.EnumerateDirectories().Any(x => (x.Attributes & (FileAttributes.Hidden | FileAttributes.System)) == 0); }
        catch { return false; }
    }

    internal static bool IsRestrictedAction(string method, string path)
        => path.StartsWith("/api/restore/") || path.StartsWith("/api/disk/") || path == "/api/import" || path == "/api/tray/run-all"
           || (!HttpMethods.IsGet(method) && Regex.IsMatch(path, "^/api/jobs/[^/]+/(run|duplicate)$"));

    internal static object LicenseJson(Orchestrator orch)
    {
        var lm = orch.License;
        var info = lm.Info;
        // hw shows the first eight characters of Hw as two upper-case groups, so "a1b2c3d4…"
        // becomes "A1B2-C3D4"; this needs Hw to have at least eight characters.
        return new
        {
            state = info.State.ToString(),
            canRun = info.CanRun,
            key = info.Key,
            seats = info.Seats,
            generation = info.Generation,
            daysLeft = info.DaysLeft,
            trialStartUtc = info.TrialStartUtc,
            trialEndUtc = info.TrialEndUtc,
            message = info.Message,
            blockedText = info.BlockedText,
            checkIntervalMinutes = 60,
            lastCheckUtc = lm.LastCheckUtc,
            lastError = lm.LastError,
            hw = lm.Hw.Substring(0, 4).ToUpperInvariant() + "-" + lm.Hw.Substring(4, 4).ToUpperInvariant(),
            watchdog = orch.Config.Current.Settings.Watchdog.ServerUrl.Length > 0,
            apiVersion = 1
        };
    }

    /// <summary>
    /// Changes the job in place: loose fields are quietly corrected first, then missing required
    /// input throws BackupException, then target-specific rules overwrite target fields.
    /// </summary>
    internal static void ValidateJob(BackupJob job)
    {
        // Icon may be empty or up to 30 lowercase letters, digits and hyphens; Color may be empty
        // or #RRGGBB. Anything else is cleared, not rejected.
        if (!Regex.IsMatch(job.Icon ?? "", "^[a-z0-9-]{0,30}$")) job.Icon = "";
        if (!Regex.IsMatch(job.Color ?? "", "^(#[0-9a-fA-F]{6})?$")) job.Color = "";
        job.VersionRetentionDays = Math.Clamp(job.VersionRetentionDays, 0, 36500);
        if (job.Schedule.AfterAction is not ("none" or "sleep" or "hibernate" or "shutdown")) job.Schedule.AfterAction = "none";
        // A monthly schedule keeps exactly one weekday: the first given one, or Monday when none
        // was given.
        if (job.Schedule.Kind == ScheduleKind.Monthly && job.Schedule.Days.Count != 1)
            job.Schedule.Days = new List<DayOfWeek> { job.Schedule.Days.Count > 0 ? job.Schedule.Days[0] : DayOfWeek.Monday };
        job.Schedule.MonthWeek = Math.Clamp(job.Schedule.MonthWeek, 0, 5);
        // A null startup-day list becomes empty, and duplicate days are removed.
        job.Schedule.StartupDays = (job.Schedule.StartupDays ?? new List<DayOfWeek>()).Distinct().ToList();
        if (job.Schedule.Kind == ScheduleKind.AfterJob && job.Schedule.Days.Count == 0)
            throw new BackupException("ZEITPLAN", "Bitte mindestens einen Wochentag wählen, an dem dieses Backup nach dem anderen starten soll.", "", null);
        if (string.IsNullOrWhiteSpace(job.Name))
            throw new BackupException("NAME", "Bitte einen Namen für das Backup eingeben.", "", null);
        if (job.Type == JobType.Files && job.Sources.Count == 0)
            throw new BackupException("QUELLE-LEER", "Bitte mindestens einen Ordner zum Sichern auswählen.", "", null);
        if (job.Archive.Encrypt && string.IsNullOrEmpty(job.Archive.PasswordProtected))
            throw new BackupException("PASSWORT-LEER", "Für die Verschlüsselung bitte ein Passwort eingeben.", "", null);
        // A split size below 1 MB, including zero or a negative value, is raised to 1.
        if (job.Archive.SplitSizeMB < 1) job.Archive.SplitSizeMB = 1;

        if (job.Target.Kind == TargetKind.DalnozoStorage)
        {
            if (job.Target.StorageId <= 0)
                throw new BackupException("ZIEL-LEER", "Bitte beim TalriZa Speicher einen Speicher auswählen, einen Code eingeben oder Speicher kaufen.", "", null);
            // An empty subfolder or the literal "DALNOZO-Backup" is replaced by a per-PC folder;
            // with no Identity function the first part is empty.
            if (string.IsNullOrWhiteSpace(job.Target.SubFolder) || job.Target.SubFolder == "DALNOZO-Backup")
                job.Target.SubFolder = DalnozoStorage.PcFolder(DalnozoStorage.Identity?.Invoke().Item2 ?? "", Environment.MachineName);
            // Safe is applied after the default, so both supplied and generated names pass through
            // it.
            job.Target.SubFolder = TargetResolver.Safe(job.Target.SubFolder);
            // Credentials, path and eject from the client are dropped for this target.
            job.Target.User = "";
            job.Target.Host = "";
            job.Target.PasswordProtected = "";
            job.Target.Path = "";
            job.Target.EjectAfterBackup = false;
            job.Archive.Encrypt = true;
            if (job.Type == JobType.Files) job.Archive.Enabled = job.Browser?.Enabled ?? false;
            // Without an archive, FullEachTime is not kept, and the job falls back to LiveWithVersions.
            if (job.Type == JobType.Files && !job.Archive.Enabled && job.Mode == BackupMode.FullEachTime) job.Mode = BackupMode.LiveWithVersions;
            // This check comes after Encrypt is forced on, so this target always needs an archive
            // password and gets its own message.
            if (string.IsNullOrEmpty(job.Archive.PasswordProtected))
                throw new BackupException("PASSWORT-LEER", "Im TalriZa Speicher wird immer verschlüsselt gesichert. Bitte unter „Verschlüsselung“ ein Passwort eingeben – und gut aufbewahren: Ohne Passwort kommt niemand an die Daten, auch TalriZa nicht.", "", null);
        }

        if (job.Target.Kind == TargetKind.StorageBox)
        {
            // The user is normalized first and the check runs on the result, so input that
            // normalizes to empty is rejected.
            var user = StorageBox.NormalizeUser(job.Target.User);
            if (user.Length == 0)
                throw new BackupException("ZIEL-LEER", "Bitte den Benutzer der H.Storagebox eintragen, z. B. u123456 oder für ein Unterkonto u123456-sub1.", "", null);
            if (string.IsNullOrEmpty(job.Target.PasswordProtected))
                throw new BackupException("PASSWORT-LEER", "Bitte das Passwort der H.Storagebox eingeben.", "", null);
            job.Target.User = user;
            job.Target.SubFolder = StorageBox.CleanSub(job.Target.SubFolder);
            // Path is always derived from the user and the cleaned subfolder, so any path sent by
            // the client is overwritten.
            job.Target.Path = StorageBox.Folder(user, job.Target.SubFolder);
            job.Target.ConnectOnlyDuringBackup = true;
            job.Target.EjectAfterBackup = false;
        }

        NetworkRule.Clean(job.Schedule);
        // Runs after NetworkRule.Clean, so the count check sees the cleaned list.
        if (job.Schedule.OnlyOnNetworks && job.Schedule.Networks.Count == 0)
            throw new BackupException("NETZWERK", "Bitte mindestens ein erlaubtes Netzwerk (WLAN oder LAN) hinzufügen – oder „Nur in bestimmten Netzwerken“ ausschalten.", "", null);
    }

    // Geheimnisse gehen nie an die Oberfläche, nur ob sie gesetzt sind.
    internal static JsonObject ConfigJson(TalriZa.Core.Configuration cfg)
    {
        // Property names read below, such as "settings", "smtp" and "passwordProtected", must
        // match what Json.Options writes; the null-forgiving operators expect those nodes to
        // exist.
        var root = JsonSerializer.SerializeToNode(cfg, Json.Options)!.AsObject();
        var settings = root["settings"]!.AsObject();
        settings["smtp"]!["hasPassword"] = cfg.Settings.Smtp.PasswordProtected.Length > 0;
        settings["smtp"]!["passwordProtected"] = "";
        settings["watchdog"]!["hasKey"] = cfg.Settings.Watchdog.KeyProtected.Length > 0;
        settings["watchdog"]!["keyProtected"] = "";
        // The hash itself never leaves; only "gesetzt" or an empty string shows whether one
        // exists.
        settings["adminPasswordHash"] = cfg.Settings.AdminPasswordHash.Length > 0 ? "gesetzt" : "";
        foreach (var jobNode in root["jobs"]!.AsArray())
        {
            var target = jobNode!["target"]!.AsObject();
            // Each flag is computed from the serialized value before that value is blanked, so the
            // two lines must stay in this order.
            target["hasPassword"] = (target["passwordProtected"]?.GetValue<string>() ?? "").Length > 0;
            target["passwordProtected"] = "";
            var archive = jobNode["archive"]!.AsObject();
            archive["hasPassword"] = (archive["passwordProtected"]?.GetValue<string>() ?? "").Length > 0;
            archive["passwordProtected"] = "";
            var job = jobNode.AsObject();
            job["hasSourcePassword"] = (job["sourcePasswordProtected"]?.GetValue<string>() ?? "").Length > 0;
            job["sourcePasswordProtected"] = "";
        }
        return root;
    }

    /// <summary>Übernommene Sicherung in die Konfiguration; eine frühere Übernahme desselben Ziels wird ersetzt.</summary>
    internal static void AddImportedJob(TalriZa.Core.Configuration cfg, BackupJob job)
    {
        // Only jobs marked Imported with the same target kind, storage id, path, subfolder and
        // folder name are removed, so a regular job on the same target is kept.
        cfg.Jobs.RemoveAll(j => j.Imported && j.Target.Kind == job.Target.Kind && j.Target.StorageId == job.Target.StorageId
            && j.Target.Path == job.Target.Path && j.Target.SubFolder == job.Target.SubFolder && j.FolderName == job.FolderName);
        cfg.Jobs.Add(job);
    }

    /// <summary>Datei-Sicherung auf dem Ziel als Auftrag übernehmen (aus, nur von Hand); liest dazu ihr Manifest – ein falsches Passwort scheitert hier.</summary>
    internal static BackupJob ImportFilesJob(RestoreService restore, TargetConfig target, string folder, string pw)
    {
        // Starts disabled and manual with the watchdog off; the password is protected only when
        // one was given, and encryption follows from that.
        var job = new BackupJob
        {
            Name = folder, TargetFolderName = folder, Target = target, Imported = true, Enabled = false,
            Schedule = new ScheduleConfig { Kind = ScheduleKind.Manual, WatchdogEnabled = false },
            Archive = new ArchiveConfig { Enabled = false, Encrypt = pw.Length > 0, PasswordProtected = pw.Length > 0 ? DalnozoStorage.Platform.ProtectSecret(pw) : "" }
        };
        // The manifest is read without the cache, and its mode, archive mode, name and machine
        // override the defaults above.
        var m = restore.LoadManifest(job, _ => { }, preferCache: false);
        job.Mode = m.Mode;
        job.Archive.Enabled = m.ArchiveMode;
        if (m.JobName.Length > 0) job.Name = m.JobName;
        // Job name "Büro" from machine "PC1" on TalriZa storage gives "Büro (von PC1, TalriZa
        // Speicher)".
        if (m.Machine.Length > 0) job.Name += " (von " + m.Machine + (target.Kind == TargetKind.DalnozoStorage ? ", TalriZa Speicher)" : ")");
        // The manifest is stored readable, so one stored item of an encrypted backup (its .biuenc
        // file, or the newest archive) is read with the password: a wrong one fails here.
        var probe = m.Files.Where(f => !f.Value.Deleted).OrderByDescending(f => f.Value.Stamp, StringComparer.Ordinal).Select(f => f.Key).FirstOrDefault();
        // The test read happens only for encrypted archives or encrypted storage; an unencrypted
        // backup, or one with no live file, is imported without it.
        if (probe != null && (m.Archives.Any(a => a.Encrypted) || EncryptedStorage.Applies(job)))
        {
            // The temporary file is deleted in finally whether the restore worked or threw; delete
            // errors are ignored so a password error still reaches the caller.
            var tmp = Path.Combine(AppPaths.TempDir, "import-" + Guid.NewGuid().ToString("N")[..8]);
            try { restore.RestoreFile(job, probe, null, tmp, true, _ => { }, CancellationToken.None); }
            finally { try { File.Delete(tmp); } catch { } }
        }
        return job;
    }

    internal static string RestoreTargetPath(BackupJob job, RestoreDto dto)
    {
        var fileName = dto.Key.Split('/').Last();
        // In folder mode only the file name is kept, so "Docs/a/b.txt" lands directly as b.txt in
        // the chosen folder.
        if (dto.Mode == "folder" && !string.IsNullOrWhiteSpace(dto.Folder))
            return RestoreService.SafeJoin(dto.Folder, fileName);
        var srcName = dto.Key.Split('/')[0];
        // The first key segment is matched to source names ignoring case.
        var src = Scanner.NameSources(job.Sources, job.SourceLabels)
            .FirstOrDefault(s => s.Item1.Equals(srcName, StringComparison.OrdinalIgnoreCase));
        // If no source matches, FirstOrDefault yields a default tuple whose Item2 is null, which
        // leads to this error.
        if (src.Item2 == null)
            throw new BackupException("ORT", "Der ursprüngliche Ordner ist nicht mehr bekannt.", "Bitte „Anderer Ordner\" wählen.", null);
        // Strips the leading source name and its slash from the key. For example, key
        // "Docs/a/b.txt" with source "Docs" gives "a/b.txt" under that source's path; the key
        // "Docs" alone is the source's own folder.
        return RestoreService.SafeJoin(src.Item2, dto.Key[Math.Min(srcName.Length + 1, dto.Key.Length)..]);
    }
}

internal record DriveDto(string Root);
internal record LoginDto(string Password);
internal record PasswordDto(string NewPassword);
