/*
 * Runs one backup job from start to finish and records the result. RunAsync prepares the run
 * (pre-log lines, browser data, Hyper-V snapshots, the BeforeFiles hook, the bandwidth limit),
 * then runs the file engine or the disk-image path inside WithRetries. It turns the outcome or
 * exception into a RunRecord status, sends mail, writes the log, and stores storage and run
 * history in the job state. RunImageAsync chooses between a full image and a differential one,
 * checks and frees space, writes under a partial name, verifies, optionally uploads, and removes
 * old images. The image list it leaves in _lastImages and _lastImageStamps is used up once by
 * MeasureStorage and the usage report, so it must finish before those steps. ListImages and
 * DownloadImage serve restore and management outside a run.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Compression;

namespace TalriZa.Core;

/// <summary>
/// One instance serves all jobs. Per-job data in the two dictionaries is keyed by job id, and the
/// settable hooks are invoked during each RunAsync, so replacing them affects later runs.
/// </summary>
public sealed class JobRunner
{
    private readonly ConfigStore _config;
    private readonly StateStore _state;
    private readonly RunLog _log;
    private readonly IPlatform _platform;
    /// <summary>
    /// Receives start and finish events, the job plans and run mails. The start and finish sends
    /// are not awaited.
    /// </summary>
    private readonly WatchdogClient _watchdog;

    /// <summary>
    /// Within RunAsync this is read only once, as the last argument to Bandwidth.Limit when the
    /// start limit is set. A change in user activity during a run does not change that run's limit
    /// here.
    /// </summary>
    public Func<bool> UserActive { get; set; } = () => false; // wird von der GUI gesetzt
    /// <summary>
    /// Lines returned here open the run's log and are counted in PreLines. Null or an empty list
    /// adds nothing.
    /// </summary>
    public Func<string, List<string>?> PreLog { get; set; } = _ => null; // Vorab-Protokoll für diesen Job
    /// <summary>Geschwindigkeitsstufe, die beim Start gewählt wurde (MB/s, 0 = Vollgas) – null = kein Hinweis.</summary>
    public Func<string, int?> SpeedOverride { get; set; } = _ => null;

    /// <summary>
    /// Raised from the pool thread that runs the engine or the image build, and once per second
    /// while waiting for a retry, so handlers may run off the calling thread.
    /// </summary>
    public event Action<ProgressInfo>? Progress;
    /// <summary>
    /// Raised at the very end of RunAsync, after the record, the job state and the watchdog message
    /// are done.
    /// </summary>
    public event Action<RunRecord>? Finished;
    /// <summary>
    /// Raised after preparation even when preparation failed, so the run is announced before its
    /// stored error ends it.
    /// </summary>
    public event Action<RunRecord>? Started;

    /// <summary>Merkt sich den letzten Image-Stand pro Job, damit nach dem Lauf der Speicherstand bekannt ist.</summary>
    private readonly ConcurrentDictionary<string, List<DiskImageInfo>> _lastImages = new();
    /// <summary>
    /// Creation stamps of the images left after the last image run, formatted with
    /// BackupEngine.StampFormat. RunAsync removes them when it reports usage, so they are sent only
    /// once.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<string>> _lastImageStamps = new();

    /// <summary>
    /// Only stores the collaborators; nothing is opened or started here.
    /// </summary>
    public JobRunner(ConfigStore config, StateStore state, RunLog log, IPlatform platform, WatchdogClient watchdog)
    {
        _config = config;
        _state = state;
        _log = log;
        _platform = platform;
        _watchdog = watchdog;
    }

    /// <summary>
    /// Returns the finished record. Exceptions from preparation and from the run itself become an
    /// Alarm, Cancelled or Error status instead of being thrown to the caller.
    /// </summary>
    public async Task<RunRecord> RunAsync(BackupJob job, bool manual, bool catchUp, CancellationToken ct)
    {
        // The configuration is read once here. The job_finished message near the end reads
        // _config.Current again and may see a newer configuration.
        var cfg = _config.Current;
        var settings = cfg.Settings;
        // Nach einer Freigabe läuft dieser eine Lauf ohne Ransomware-Prüfung
        if (_state.Get(job.Id).SkipDetectionOnce)
        {
            // cfg is this run's own copy (ConfigStore.Current hands out a deep copy), so detection
            // stays off for this run only.
            settings.Ransomware.DetectionEnabled = false;
            // The flag is cleared before the run starts, so a failed or cancelled run also uses up
            // the one-time release.
            _state.Update(job.Id, s => s.SkipDetectionOnce = false);
        }
        // Manual and CatchUp are only recorded here. The catch-up note is added to the log later,
        // after the preparation lines.
        var rec = new RunRecord { JobId = job.Id, JobName = job.Name, Manual = manual, CatchUp = catchUp };
        var pre = PreLog(job.Id);
        if (pre is { Count: > 0 })
        {
            rec.Lines.AddRange(pre);
            // PreLines tells how many leading lines came from outside this run. For example, 3
            // pre-log lines give PreLines = 3, and the run's own lines start at index 3.
            rec.PreLines = pre.Count;
        }

        // Browser-Daten für den Lauf vorbereiten
        if (job.Browser.Enabled && job.Type == JobType.Files)
            BrowserData.PrepareRun(job, settings, l => rec.Lines.Add($"{DateTime.Now:HH:mm:ss} {l}"));

        // Hyper-V-Maschinen für den Lauf vorbereiten
        var prepWarnings = new List<string>();
        // Stays null unless Hyper-V preparation returned snapshots. Only a non-null list is passed
        // to HyperV.FinishRun.
        List<string>? hyperVSnapshots = null;
        // Holds the failure that ends the run: a Hyper-V preparation exception, or a cancellation
        // raised inside BeforeFiles.
        Exception? prepError = null;
        // Preparation errors (Hyper-V, a cancel in BeforeFiles) are kept here rather than thrown,
        // so Started still fires and the run is recorded; the error is thrown again inside the try
        // below and becomes a normal failed run.
        if (job.HyperV.Enabled && job.Type == JobType.Files)
        {
            // Also on this run's own copy of the settings only.
            settings.Ransomware.DetectionEnabled = false; // Sicherungs-Dateien sehen ungewohnt aus
            try
            {
                // Both callbacks write into rec.Lines. Warnings are also kept in prepWarnings, so
                // a successful run is later downgraded to Warning.
                hyperVSnapshots = HyperV.PrepareRun(job, _platform,
                    l => rec.Lines.Add($"{DateTime.Now:HH:mm:ss} {l}"), w => { prepWarnings.Add(w); rec.Lines.Add($"{DateTime.Now:HH:mm:ss} WARNUNG {w}"); });
            }
            catch (Exception ex) { prepError = ex; }
        }

        // BeforeFiles is skipped once Hyper-V preparation has failed, because the run will stop
        // anyway. Its own errors are only logged; a cancellation releases the snapshots made so
        // far and ends the run below like a preparation error, so it is still recorded.
        if (BeforeFiles != null && job.Type == JobType.Files && prepError == null)
        {
            // The hook gets the same log and warning callbacks as Hyper-V preparation, so its
            // warnings also count toward the Warning downgrade.
            try { await BeforeFiles(job, l => rec.Lines.Add($"{DateTime.Now:HH:mm:ss} {l}"), w => { prepWarnings.Add(w); rec.Lines.Add($"{DateTime.Now:HH:mm:ss} WARNUNG {w}"); }, ct); }
            catch (OperationCanceledException ex)
            {
                // The snapshots are released here because the rethrow inside the try comes before
                // the engine's finally block, which would otherwise release them. Setting the
                // variable to null keeps them from being released twice.
                if (hyperVSnapshots != null) HyperV.FinishRun(hyperVSnapshots, l => rec.Lines.Add($"{DateTime.Now:HH:mm:ss} {l}"));
                hyperVSnapshots = null;
                prepError = ex;
            }
            catch (Exception ex)
            { rec.Lines.Add($"{DateTime.Now:HH:mm:ss} Vorbereitung: {ex.Message}"); }
        }

        // Added after the preparation lines, so the note sits directly before the run's own
        // output.
        if (catchUp) rec.Lines.Add($"{DateTime.Now:HH:mm:ss} Verpasstes Backup wird nachgeholt.");
        // Fires before the bandwidth limit is set and before a stored preparation error is thrown.
        Started?.Invoke(rec);

        // Arbeitstempo für diesen Lauf festlegen (in Stufen schaltbar, je Lauf frei; Vollgas = unbegrenzt)
        var speedWhenStarted = SpeedOverride(job.Id);
        // The limit is a static setting on StreamUtil, so it is shared and not kept per job. A
        // start choice of 5 MB/s gives 5 * 1024 * 1024 = 5,242,880 bytes/s. A choice of 0 stays 0,
        // which SpeedOverride's summary describes as full speed.
        StreamUtil.BandwidthLimitBytesPerSec =
            (long)(speedWhenStarted ?? Bandwidth.Limit(settings, job.Schedule.BandwidthLimitMBps, DateTime.Now, UserActive())) * 1024L * 1024L;
        // Only a speed chosen at start is logged; the scheduled limit is applied without a log
        // line.
        if (speedWhenStarted.HasValue)
            rec.Lines.Add($"{DateTime.Now:HH:mm:ss} Geschwindigkeit beim Start gewählt: {(speedWhenStarted == 0 ? "Vollgas (unbegrenzt)" : $"höchstens {speedWhenStarted} MB/s")}.");

        // The task is discarded, so the run neither waits for this message nor fails because of
        // it.
        _ = _watchdog.SendAsync("job_started", Plans(cfg), new { jobId = job.Id, jobName = job.Name });

        try
        {
            // A cancellation from BeforeFiles ends in the generic catch as Cancelled. A Hyper-V
            // exception becomes Error or Cancelled depending on its type.
            if (prepError != null)
                throw prepError;
            // On a retried connection failure WithRetries calls RunImageAsync again, so the image
            // is built from the start each time.
            if (job.Type == JobType.DiskImage)
                await WithRetries(job, rec, () => RunImageAsync(job, rec, ct), ct);
            else
                try
                {
                    // The synchronous engine runs on a pool thread. A new BackupEngine is created
                    // for each attempt, so no engine state carries over between retries.
                    await WithRetries(job, rec, () => Task.Run(() =>
                    {
                        var engine = new BackupEngine(_platform, settings, p => Progress?.Invoke(p));
                        engine.Run(job, rec, ct);
                    }, ct), ct);
                }
                finally
                {
                    // Snapshots are released after all retries, whether the engine finished or
                    // threw.
                    if (hyperVSnapshots != null) HyperV.FinishRun(hyperVSnapshots, l => rec.Lines.Add($"{DateTime.Now:HH:mm:ss} {l}"));
                }

            // Preparation warnings (Hyper-V, DALNOZO-Transfer) only downgrade a successful run to
            // Warning; errors and alarms keep their own status and text. At most the first three
            // warnings go into Reason.
            if (prepWarnings.Count > 0 && rec.Status == RunStatus.Success)
            {
                rec.Status = RunStatus.Warning;
                rec.Reason = string.Join(" ", prepWarnings.Take(3));
                rec.Fix = "Details siehe Protokoll.";
                // The summary is built again so it reflects the Warning status that was just set.
                rec.Summary = BackupEngine.BuildSummary(rec);
            }
        }
        catch (RansomwareSuspectedException rsEx)
        {
            // Alarm is set only for this exception type. NotifyAsync mails an Alarm whatever the
            // job's notification switches say.
            rec.Status = RunStatus.Alarm;
            rec.ErrorCode = "RANSOMWARE";
            rec.Reason = rsEx.Finding.Summary + ". Das Backup wurde gestoppt, damit die vorhandene Sicherung nicht mit verschlüsselten Dateien überschrieben wird.";
            rec.Fix = "Sofort prüfen, ob Dateien auf diesem PC verschlüsselt wurden. PC im Zweifel vom Netz trennen und den IT-Betreuer anrufen. Die bisherigen Sicherungen sind unverändert. Fehlalarm? Dann im Programm unter Ransomware-Schutz „Freigeben\" wählen.";
            rec.Summary = "Gestoppt – Verdacht auf Ransomware";
            // At most the first ten suspicious file names are logged.
            foreach (var f in rsEx.Finding.SuspiciousFiles.Take(10)) rec.Lines.Add($"  verdächtig: {f}");
            // Alarm is written to the job state at once. The state update after the catch blocks
            // writes it again together with the other fields.
            _state.Update(job.Id, s => s.LastStatus = RunStatus.Alarm);
        }
        catch (Exception ex)
        {
            // Turns any exception into an error code, a readable reason and a suggested fix.
            var (code, reason, fix) = ErrorExplainer.Explain(ex);
            // Cancellation is told apart only by exception type, so a cancellation thrown by any
            // step, including preparation, ends as Cancelled.
            rec.Status = ex is OperationCanceledException ? RunStatus.Cancelled : RunStatus.Error;
            rec.ErrorCode = code;
            rec.Reason = reason;
            rec.Fix = fix;
            // Error summaries carry the reason cut to 90 characters plus an ellipsis by Short.
            rec.Summary = rec.Status == RunStatus.Cancelled ? "Abgebrochen" : "Fehlgeschlagen: " + Short(reason);
            rec.Lines.Add($"{DateTime.Now:HH:mm:ss} FEHLER [{code}] {reason}");
            // The full exception text with stack trace is logged only for exceptions that are
            // neither BackupException nor a cancellation, because those two already carry a
            // readable reason.
            if (ex is not BackupException and not OperationCanceledException) rec.Lines.Add(ex.ToString());
        }

        // EndUtc is set before notification, logging and history, so all of them use the same end
        // time.
        rec.EndUtc = DateTime.UtcNow;
        // A summary already set by the engine, the image path or a catch block is kept; only an
        // empty one is built from the record.
        if (string.IsNullOrEmpty(rec.Summary)) rec.Summary = BackupEngine.BuildSummary(rec);
        // Cancelled runs get no closing phase message. NotifyAsync also sends no mail for them.
        if (rec.Status != RunStatus.Cancelled)
            Progress?.Invoke(new ProgressInfo { JobId = job.Id, JobName = job.Name, Phase = "Abschluss: Benachrichtigung wird verschickt", Busy = true });
        await NotifyAsync(job, rec, settings);
        // Failures while appending to the run log are ignored, so they cannot stop the state and
        // watchdog updates that follow.
        try { _log.Append(rec); } catch { /* Protokoll darf nie aufhalten */ }

        // Speicherverbrauch messen und für die Übersicht merken
        var storage = MeasureStorage(job);
        // Usage is reported to the online storage only for that target with a valid storage id.
        // File jobs report from the cached manifest; image jobs report the image stamps stored by
        // RunImageAsync, and TryRemove uses them up so they are sent only once.
        if (storage != null && job.Target.Kind == TargetKind.DalnozoStorage && job.Target.StorageId > 0)
        {
            // The manifest cache is loaded only for file jobs; image jobs pass null and use their
            // stored image stamps.
            Manifest? m = job.Type == JobType.DiskImage ? null : Manifest.LoadCache(job.Id);
            // Run stamps come from the manifest for file jobs and from the image stamps for image
            // jobs, which TryRemove takes out of the dictionary. If neither exists, runs is null.
            var runs = m?.Runs
                ?? (job.Type == JobType.DiskImage && _lastImageStamps.TryRemove(job.Id, out var i) ? i : null);
            // The file count is the number of manifest entries not marked deleted. Image jobs send
            // their image count instead.
            DalnozoStorage.ReportUsageAsync(job.Target.StorageId, job.Id, job.Name,
                storage.Total, m != null ? m.Files.Count(f => !f.Value.Deleted) : storage.ImageCount, runs);
        }
        // All job-state fields for this run are changed inside one Update call.
        _state.Update(job.Id, s =>
        {
            if (storage != null)
            {
                s.Storage = storage;
                s.StorageHistory.Add(new StoragePoint(DateTime.UtcNow, storage.Total, storage.Current));
                // Only the newest 120 storage points are kept; at 125 entries the oldest 5 are
                // removed from the front.
                if (s.StorageHistory.Count > 120) s.StorageHistory.RemoveRange(0, s.StorageHistory.Count - 120);
            }
            // Arbeitstempo und Platzbild mitschreiben
            if (rec.Status != RunStatus.Cancelled)
            {
                // The duration is clamped at zero, so a clock change between start and end cannot
                // store a negative value.
                s.RunHistory.Add(new RunPoint(rec.StartUtc, rec.BytesCopied,
                    Math.Max(0, ((rec.EndUtc ?? DateTime.UtcNow) - rec.StartUtc).TotalSeconds),
                    rec.FilesCopied, rec.Status.ToString()));
                // Run history keeps the newest 60 non-cancelled runs.
                if (s.RunHistory.Count > 60) s.RunHistory.RemoveRange(0, s.RunHistory.Count - 60);
            }
            // A capacity reading is used only if it was taken no earlier than one minute before
            // this run's start, so readings from older runs are left out.
            if (Capacity.Seen.TryGetValue(job.FolderName, out var cap) && cap.Utc >= rec.StartUtc.AddMinutes(-1))
            {
                Capacity.Add(s.CapacityHistory, new CapacityPoint(cap.Utc, cap.DiskId, cap.Total, cap.Free));
                // USB rotation is recorded only for a USB target with a non-empty disk id and a
                // run that ended in Success or Warning.
                if (job.Target.Kind == TargetKind.Usb && cap.DiskId.Length > 0
                    && rec.Status is RunStatus.Success or RunStatus.Warning)
                    UsbRotation.Record(s, cap.DiskId, rec.EndUtc ?? DateTime.UtcNow);
            }
            // LastRunUtc uses the start time, while LastSuccessUtc below uses the end time.
            s.LastRunUtc = rec.StartUtc;
            s.LastStatus = rec.Status;
            // Every new run clears the acknowledgement, so its status has to be acknowledged
            // again.
            s.Acknowledged = false;
            s.LastSummary = rec.Summary;
            s.LastErrorCode = rec.ErrorCode;
            if (rec.Status is RunStatus.Success or RunStatus.Warning)
                s.LastSuccessUtc = rec.EndUtc;
        });
        // Plans come from the current configuration rather than from cfg, so changes made during
        // the run are included.
        _ = _watchdog.SendAsync("job_finished", Plans(_config.Current), new
        {
            jobId = job.Id,
            jobName = job.Name,
            status = rec.Status.ToString(),
            summary = rec.Summary,
            reason = rec.Reason,
            startedUtc = rec.StartUtc.ToString("o"),
            finishedUtc = rec.EndUtc?.ToString("o")
        });
        // Listeners get the record only after the log, the job state and the watchdog message are
        // done.
        Finished?.Invoke(rec);
        return rec;
    }

    /// <summary>Speicherverbrauch des Jobs – Festplatten-Images kennt der Lauf schon</summary>
    private StorageStats? MeasureStorage(BackupJob job)
    {
        // Any failure while measuring returns null. The job state then keeps its old storage
        // figures and no usage is reported.
        try
        {
            if (job.Type == JobType.DiskImage)
            {
                // TryRemove uses up the list, so a second call without a new image run returns
                // null. Current is the first entry, and RunImageAsync stores the list sorted by
                // name in descending order.
                if (_lastImages.TryRemove(job.Id, out var imgs))
                    return new StorageStats
                    {
                        Images = imgs.Sum(i => i.StoredBytes),
                        ImageCount = imgs.Count,
                        Current = imgs.FirstOrDefault()?.StoredBytes ?? 0,
                        MeasuredUtc = DateTime.UtcNow, Runs = imgs.Count
                    };
                // An image job that stored no list, for example one that failed before the end,
                // reports nothing.
                return null;
            }
            // Stand vom Lauf nutzen (kein Speicher-Zugriff)
            var m = Manifest.LoadCache(job.Id);
            // File jobs use the manifest cache left by the engine, so no storage access happens
            // here.
            return m == null ? null : StorageStats.FromManifest(m);
        }
        catch { return null; }
    }

    /// <summary>Wird vor einem Dateien-Backup einmal aufgerufen (nicht bei Festplatten-Images)</summary>
    public Func<BackupJob, Action<string>, Action<string>, CancellationToken, Task>? BeforeFiles { get; set; }

    /// <summary>Wartezeiten zwischen den Versuchen — leere Liste schaltet das aus (für Tests)</summary>
    public static int[] RetryWaits { get; set; } = [10, 20, 30];

    /// <summary>Wiederholt den Lauf bei Verbindungsabbrüchen (im Protokoll steht der Lauf nur einmal).</summary>
    private async Task WithRetries(BackupJob job, RunRecord rec, Func<Task> run, CancellationToken ct)
    {
        // attempt counts the failures so far. With RetryWaits [10, 20, 30] a run is tried up to
        // four times, with waits of 10, 20 and 30 seconds in between; the fourth failure is
        // thrown.
        int attempt = 0;
        while (true)
        {
            try
            {
                await run();
                // Logged only when a retry succeeded; attempt + 1 is the number of the try that
                // worked.
                if (attempt > 0) rec.Lines.Add($"{DateTime.Now:HH:mm:ss} Verbindung wieder da – das Backup hat beim {attempt + 1}. Versuch geklappt.");
                break;
            }
            catch (Exception ex) when (attempt < RetryWaits.Length && !ct.IsCancellationRequested
                                       && ErrorExplainer.IsConnectionProblem(ex))
            {
                // Only connection problems are caught, and only while tries are left and no
                // cancellation is requested. Any other exception goes straight to RunAsync's catch
                // blocks.
                var (code, reason, _) = ErrorExplainer.Explain(ex);
                int wait = RetryWaits[attempt];
                rec.Lines.Add($"{DateTime.Now:HH:mm:ss} VERBINDUNGSFEHLER [{code}] {reason}");
                rec.Lines.Add($"{DateTime.Now:HH:mm:ss} Neuer Versuch in {wait} Sekunden ({attempt + 1}. von {RetryWaits.Length} Wiederholungen) …");
                // The wait runs in one-second steps so the countdown can be shown. Cancelling the
                // token makes Task.Delay throw, which ends the wait early.
                for (int left = wait; left > 0; left--)
                {
                    Progress?.Invoke(new ProgressInfo { JobId = job.Id, JobName = job.Name, Busy = true,
                        Phase = $"Verbindung unterbrochen – neuer Versuch in {left} s ({attempt + 1}. von {RetryWaits.Length})" });
                    await Task.Delay(1000, ct);
                }
                // Counters and texts from the failed try are reset so the next try starts from a
                // clean record. Log lines are kept, so the record shows every try.
                rec.Status = RunStatus.Running;
                rec.FilesScanned = rec.FilesCopied = rec.FilesNew = rec.FilesChanged = rec.FilesDeleted = rec.FilesSkipped = rec.ArchiveParts = 0;
                rec.BytesCopied = 0;
                rec.Reason = rec.Fix = rec.ErrorCode = rec.Summary = "";
                // attempt + 2 is the number of the coming try, because attempt is incremented only
                // after this block.
                rec.Lines.Add($"{DateTime.Now:HH:mm:ss} {attempt + 2}. Versuch startet.");
            }
            attempt++;
        }
    }

    /// <summary>Protokolliert einen Lauf, der nicht stattfinden konnte (z.B. keine Schreibberechtigung auf der Systemplatte)</summary>
    public void RecordSkipped(BackupJob job, List<string> lines, string summary, bool report)
    {
        // The record is marked Cancelled with its end time set at once, and all given lines count
        // as pre-log lines.
        var rec = new RunRecord
        {
            JobId = job.Id, JobName = job.Name,
            Status = RunStatus.Cancelled,
            Summary = summary, Reason = summary,
            EndUtc = DateTime.UtcNow,
        };
        rec.Lines.AddRange(lines);
        rec.PreLines = lines.Count;
        // Log failures are ignored. The job state is not touched, so the job's last status stays
        // as it was.
        try { _log.Append(rec); } catch { }
        // The watchdog gets the same job_finished fields as after a real run, but only when report
        // is true.
        if (report)
            _ = _watchdog.SendAsync("job_finished", Plans(_config.Current),
                new { jobId = job.Id, jobName = job.Name, status = rec.Status.ToString(), summary = rec.Summary, reason = rec.Reason, startedUtc = rec.StartUtc.ToString("o"), finishedUtc = rec.EndUtc?.ToString("o") });
    }

    // ----- Festplatten-Image -----

    private async Task RunImageAsync(BackupJob job, RunRecord rec, CancellationToken ct)
    {
        // FTP is refused before any work, so no sleep blocker, storage or temp folder is set up.
        if (job.Target.Kind == TargetKind.Ftp)
            throw new BackupException("IMAGE-ZIEL", "Festplatten-Images können nicht per FTP gespeichert werden.", "Als Ziel USB-Festplatte, Netzwerklaufwerk, H.Storagebox (SMB), TalriZa Speicher oder einen Ordner wählen.");

        var progress = new ProgressInfo { JobId = job.Id, JobName = job.Name, Phase = "Festplatte wird vorbereitet" };
        Progress?.Invoke(progress);
        // Sleep stays blocked until this method returns, which happens only after the awaited
        // image task below has finished.
        using var sleep = _platform.PreventSleep();

        await Task.Run(() =>
        {
            // A negative disk number means the system disk: the first listed disk flagged as boot
            // or system.
            var diskNumber = job.Image.DiskNumber;
            if (diskNumber < 0)
            {
                var sys = _platform.ListDisks().FirstOrDefault(d => d.IsBoot || d.IsSystem)
                    ?? throw new BackupException("PLATTE-404", "Die Systemplatte wurde nicht gefunden.", "Unter „Welche Festplatte?“ die Platte auswählen.");
                diskNumber = sys.Number;
            }

            using var storage = new TargetResolver(_platform).Open(job.Target, job.FolderName, s => Log(rec, s));
            // A storage without LocalRoot is treated as remote: the image is built in a temp
            // folder and uploaded afterwards.
            var remote = storage.LocalRoot == null; // Images gehen per Upload rüber
            // Arbeitsort: direkt im Ordner „Images“ (lokal) — sonst zuerst im Zwischenordner
            var workDir = remote ? Path.Combine(string.IsNullOrWhiteSpace(_config.Current.Settings.TempFolder) ? AppPaths.TempDir : _config.Current.Settings.TempFolder!, "image-" + job.Id)
                                 : Path.Combine(storage.LocalRoot!, "Images");
            Directory.CreateDirectory(workDir);
            // Files left in the remote work folder by an earlier interrupted run are deleted
            // first; errors while deleting are ignored.
            if (remote)
                foreach (var rest in Directory.GetFiles(workDir)) { try { File.Delete(rest); } catch { } }

            using var src = _platform.OpenDiskForImaging(diskNumber, s => Log(rec, s));
            // Free space is read before any cleanup, and read again if old images are removed to
            // make room.
            long? freeBefore = storage.FreeSpace;
            Log(rec, "Quelle: " + src.Description);

            // Alte Images lesen (nur VHDX zählt, auch als ZIP oder verschlüsselt)
            List<DiskImageInfo> existing = remote ? RemoteImages(storage) : LocalImages(workDir);

            // Änderungen-seit-Start: prüfen, ob zur letzten vollen Sicherung eine Änderungsdatei angelegt werden kann
            var key = job.Archive.Encrypt ? _platform.UnprotectSecret(job.Archive.PasswordProtected) : null;
            // An encrypted job with an empty password stops here, before any image is written.
            if (job.Archive.Encrypt && string.IsNullOrEmpty(key))
                throw new BackupException("PASSWORT-LEER", "Für die Verschlüsselung des Images fehlt das Passwort.", "Backup bearbeiten und unter „Verschlüsselung“ das Passwort neu eingeben.");

            // The disk size is rounded down to whole sectors. For example, 1,000,000,000 bytes
            // with 4,096-byte sectors give 999,997,440.
            long diskSize = src.DiskSize - (src.DiskSize % src.SectorSize);
            string chainPath = ImageChain.StatePath(job.Id);
            string mapPath = ImageChain.MapPath(job.Id);
            ImageChain? chain = null;
            BlockMap? baseMap = null;
            // Stays empty when a differential image is possible. Otherwise it holds the reason
            // that is logged for the full image.
            string notIncremental = "";
            if (job.Image.ChangesOnly)
            {
                // The full-image interval is clamped to 1 to 12 weeks and becomes due 12 hours
                // early. For example, 2 weeks gives 2*7*24 - 12 = 324 hours.
                int weeks = Math.Clamp(job.Image.FullEveryWeeks, 1, 12);
                // A missing chain file means no full image has been made with this setting yet.
                chain = Json.Read<ImageChain>(chainPath);
                string sig = ImageChain.TargetSigFor(job);
                if (chain == null) notIncremental = "erste Sicherung mit „Nur Änderungen“";
                else if ((DateTime.UtcNow - chain.FullCreatedUtc).TotalHours >= weeks * 7 * 24 - 12)
                    notIncremental = $"{weeks} Woche{(weeks == 1 ? "" : "n")} seit der letzten Komplett-Sicherung vorbei";
                else if (chain.DiskSize != diskSize || chain.SectorSize != src.SectorSize || chain.BlockSize != 4194304)
                    notIncremental = "die Festplatte hat sich geändert";
                else if (chain.Encrypted != (key != null) || chain.Zip != job.Image.Zip || chain.PasswordTag != ImageChain.PasswordTagFor(chain.DataWriteGuid, key))
                    notIncremental = "Verschlüsselung, Passwort oder „als ZIP packen“ wurde geändert";
                else if (chain.TargetSig != sig)
                    notIncremental = "das Ziel wurde geändert";
                else
                {
                    // The full image is matched by file name, ignoring case. lastDifferential is
                    // the first differential with that parent in the name-sorted list.
                    var fullImage = existing.FirstOrDefault(i => i.File.Equals(chain.FullFile, StringComparison.OrdinalIgnoreCase));
                    var lastDifferential = existing.FirstOrDefault(i => i.IsDifferential
                        && i.Parent.Equals(chain.FullFile, StringComparison.OrdinalIgnoreCase));
                    // FullStored is compared only when it was recorded (greater than zero). The
                    // half-size rule means that with a 40 GB full image, a differential of 20 GB
                    // or more forces a new full image.
                    if (fullImage == null) notIncremental = "die Komplett-Sicherung liegt nicht mehr auf dem Ziel";
                    else if (chain.FullStored > 0 && fullImage.StoredBytes != chain.FullStored)
                        notIncremental = "die Komplett-Sicherung auf dem Ziel wurde verändert";
                    else if (lastDifferential != null && fullImage.StoredBytes > 0
                             && lastDifferential.StoredBytes * 2 >= fullImage.StoredBytes)
                        notIncremental = "die Änderungen schon halb so groß sind wie die Komplett-Sicherung";
                    else
                    {
                        // The map must cover the disk in 4,194,304-byte blocks, rounded up. A disk
                        // of 10,000,000 bytes needs (10,000,000 + 4,194,303) / 4,194,304 = 3
                        // blocks.
                        var map = BlockMap.Load(mapPath);
                        if (map == null || map.BlockCount != (diskSize + 4194304 - 1) / 4194304)
                            notIncremental = "die Prüfsummen der Komplett-Sicherung fehlen auf diesem PC";
                        else baseMap = map;
                    }
                }
            }
            // A differential needs every check to pass and both the chain and the base map to be
            // loaded; any other case writes a full image.
            bool differential = job.Image.ChangesOnly && notIncremental.Length == 0 && baseMap != null && chain != null;
            if (job.Image.ChangesOnly)
                Log(rec, differential ? $"Nur Änderungen: Vergleich mit der Komplett-Sicherung vom {chain!.FullCreatedUtc.ToLocalTime():dd.MM.yyyy HH:mm}."
                                      : $"Komplett-Sicherung, weil {notIncremental}.");

            // Platzbedarf schätzen: bei „Nur Änderungen“ aus der letzten Änderungsdatei bzw. einem Teil der Komplett-Sicherung
            var firstFull    = existing.FirstOrDefault(i => !i.IsDifferential);
            // existing is sorted by name in descending order, so these pick the first full and the
            // first differential image in that order.
            var lastDiff     = existing.FirstOrDefault(i => i.IsDifferential);
            // For a differential, a last differential of 2 GB and a full image of 40 GB give max(3
            // GB, 6 GB) = 6 GB. A full image is estimated at the size of the first full image
            // found.
            long? estimatedSize = differential
                ? Math.Max(lastDiff is { } d ? (long)(d.StoredBytes * 1.5) : 0L, (long)((firstFull?.StoredBytes ?? 0) * 0.15))
                : firstFull?.StoredBytes;
            // An estimate of zero, for example when there are no earlier images, is treated as
            // unknown, and the space checks that need it are skipped.
            if (estimatedSize == 0) estimatedSize = null;
            // Beim Hochladen entsteht das Image zuerst im Zwischenordner — dort muss genug Platz frei sein
            if (remote && DiskSpace.Free(workDir) is { } tempFree && estimatedSize is { } ls && (long)(ls * 1.1) is var tempNeed && tempFree < tempNeed)
                throw new BackupException("TEMP-VOLL", $"Im Zwischenordner {workDir} ist zu wenig Platz frei: {Format.Bytes(tempFree)} frei, gebraucht etwa {Format.Bytes(tempNeed)}.", "Unter Einstellungen › Erweitert einen temporären Ordner auf einer Platte mit mehr Platz wählen.");
            // Speicher nach „Höchstens so viel Platz reservieren“ aufräumen, bevor das neue Image geschrieben wird
            if (job.Image.MaxBytes > 0 && freeBefore is { } freeMin && estimatedSize is { } lsImg
                && freeMin < (long)(lsImg * 1.1) + 200_000_000L)
            {
                // keepSet starts with every existing image. Each image that TrimTo leaves out of
                // the set is deleted in the loop that follows.
                var keepSet = new HashSet<string>(existing.Select(i => i.File), StringComparer.OrdinalIgnoreCase);
                // need is the shortfall. With an estimate of 10,000,000,000 bytes and
                // 8,000,000,000 free, it is 11,000,000,000 + 200,000,000 - 8,000,000,000 =
                // 3,200,000,000, and the images are trimmed toward their total minus that amount.
                long need = (long)(lsImg * 1.1) + 200_000_000L - freeMin;
                ImageRetention.TrimTo(existing, keepSet, Math.Max(0, existing.Sum(i => i.StoredBytes) - need));
                foreach (var old in existing.Where(i => !keepSet.Contains(i.File)))
                {
                    try
                    {
                        // Each image is deleted together with its info file. A failure is logged
                        // and the loop continues with the next image.
                        if (remote)
                        {
                            storage.Delete("Images/" + old.File);
                            storage.Delete("Images/" + Path.GetFileName(ImageCrypto.InfoPath(old.File)));
                        }
                        else
                        {
                            File.Delete(Path.Combine(workDir, old.File));
                            File.Delete(ImageCrypto.InfoPath(Path.Combine(workDir, old.File)));
                        }
                        Log(rec, "Platz für das neue Image: altes Image entfernt: " + old.File);
                    }
                    catch (Exception ex) { Log(rec, "Altes Image " + old.File + " konnte nicht entfernt werden: " + ex.Message); }
                }
                // The image list and free space are read again, so the checks that follow see the
                // state after cleanup.
                existing = remote ? RemoteImages(storage) : LocalImages(workDir);
                freeBefore = storage.FreeSpace;
            }
            // Platz prüfen — lieber vorher stoppen als mit defektem Image
            if (freeBefore is { } freeNow && estimatedSize is { } last)
            {
                // A margin of 10% plus 200,000,000 bytes is required: an estimate of
                // 10,000,000,000 bytes needs at least 11,200,000,000 bytes free.
                long needed = (long)(last * 1.1);
                if (freeNow < needed + 200_000_000L)
                    throw new BackupException("VOLL", $"Auf dem Ziel ist zu wenig Platz frei: {Format.Bytes(freeNow)} frei, das neue Image braucht etwa {Format.Bytes(needed)}"
                        + (differential ? " (geschätzt)." : " (so groß wie das letzte)."),
                        "Platz auf dem Ziel schaffen, weniger Images aufheben („Images aufheben“) oder ein größeres Ziel verwenden. Das Backup wurde nicht begonnen.");
                // Without a free-space figure or an estimate, both this check and this log line
                // are skipped.
                Log(rec, $"Platz geprüft: {Format.Bytes(freeNow)} frei, gebraucht etwa {Format.Bytes(needed)}.");
            }

            string stamp = BackupEngine.NewStamp(DateTime.Now);
            // Differential images get _Aenderungen before .vhdx; the ZIP and encryption extensions
            // are added after it.
            string baseName = TargetResolver.Safe(job.Name) + "_" + stamp + (differential ? "_Aenderungen" : "") + ".vhdx";
            string fileName = baseName + (job.Image.Zip ? ".zip" : "") + (key != null ? ImageCrypto.Extension : "");
            // The image is written under a .dalnozo-partial name and only renamed after the write and
            // check succeed, so a broken run leaves no half image under a real name.
            string tmp = Path.Combine(workDir, fileName + ".dalnozo-partial");
            string final = Path.Combine(workDir, fileName);
            // Set while an unpacked differential exists in the temp folder, so the catch block can
            // delete it.
            string? bevorGepackt = null;
            var sw = Stopwatch.StartNew();
            progress.Phase = differential ? "Änderungen werden gesucht und geschrieben" : "Festplatten-Image wird geschrieben";
            try
            {
                // Speed is reported as 0 during the first second and as bytes per elapsed second,
                // converted to MB/s, after that.
                void Report(long done, long total) { progress.BytesDone = done; progress.BytesTotal = total; progress.MBps = sw.Elapsed.TotalSeconds > 1 ? done / 1048576.0 / sw.Elapsed.TotalSeconds : 0; Progress?.Invoke(progress); }
                // Compression None is mapped to Fast when the archive level is chosen.
                var level = ArchiveNames.Level(job.Archive.Compression == CompressionKind.None ? CompressionKind.Fast : job.Archive.Compression);
                // A new block map is recorded only for a full image of a ChangesOnly job; it
                // becomes the base for later differentials.
                var newMap = job.Image.ChangesOnly && !differential ? new BlockMap(diskSize, 4194304) : null;
                ImageBuildResult result;
                if (differential)
                {
                    // The differential is linked to the full image through the full image's
                    // data-write GUID and its plain file name.
                    var link = new VhdxParentLink(Guid.Parse(chain!.DataWriteGuid), ImageFile.PlainName(chain.FullFile));
                    if (job.Image.Zip)
                    {
                        // Änderungs-VHDX zuerst im Zwischenordner schreiben, danach packen
                        string zwischen = Path.Combine(string.IsNullOrWhiteSpace(_config.Current.Settings.TempFolder) ? AppPaths.TempDir : _config.Current.Settings.TempFolder!, "aenderung-" + job.Id + ".vhdx.tmp");
                        Directory.CreateDirectory(Path.GetDirectoryName(zwischen)!);
                        bevorGepackt = zwischen;
                        // The intermediate build gets no key; the key is applied when packing into
                        // the ZIP.
                        result = DiskImageBuilder.BuildEx(src, zwischen, Report, ct, 4194304, null, null, link, baseMap);
                        src.Dispose();
                        progress.Phase = "Änderungs-Image wird gepackt";
                        long size = DiskImageBuilder.PackZip(zwischen, tmp, baseName, level, key, Report, ct);
                        // Stored is replaced by the size of the packed file, so the record and the
                        // info file report what is stored on the target.
                        result = result with { Stored = size };
                        try { File.Delete(zwischen); } catch { }
                        bevorGepackt = null;
                    }
                    else result = DiskImageBuilder.BuildEx(src, tmp, Report, ct, 4194304, key, null, link, baseMap);
                }
                else
                {
                    if (job.Image.Zip) progress.Phase = "Festplatten-Image wird geschrieben und gepackt";
                    // Full images are either built and zipped in one pass or written as a plain
                    // VHDX, each with the optional key and the new block map.
                    result = job.Image.Zip
                        ? DiskImageBuilder.BuildZipEx(src, tmp, baseName, level, Report, ct, 4194304, key, newMap)
                        : DiskImageBuilder.BuildEx(src, tmp, Report, ct, 4194304, key, newMap, null, null);
                }
                string sha = result.Sha256;
                long image = result.Stored;
                src.Dispose();

                // ok stays false when verification is off, and it is stored as Verified in the
                // info file.
                bool ok = false;
                if (job.Image.VerifyAfter)
                {
                    progress.Phase = differential ? "Änderungs-Image wird geprüft" : "Image wird geprüft";
                    progress.BytesDone = 0;
                    // The temp file is read back and compared with the hash from the build. The
                    // key is passed so an encrypted image can be read.
                    ok = DiskImageBuilder.Verify(tmp, sha, (vd, vt) => { progress.BytesDone = vd; progress.BytesTotal = vt; Progress?.Invoke(progress); }, ct, key);
                    if (!ok) throw new BackupException("IMAGE-PRUEFUNG", "Das geschriebene Image stimmt nicht mit den gelesenen Daten überein.", "Das Ziel-Laufwerk ist möglicherweise defekt. Bitte prüfen und erneut sichern.");
                    Log(rec, "Image geprüft – in Ordnung.");
                }

                // Only a built image, verified if that was requested, gets its real name; an
                // existing file with the same name is overwritten.
                File.Move(tmp, final, true);

                var info = new DiskImageInfo
                {
                    File = fileName,
                    Parent = differential ? chain!.FullFile : "",
                    JobName = job.Name, Machine = _platform.MachineName,
                    DiskSize = src.DiskSize, SectorSize = src.SectorSize, Disk = src.Description,
                    StoredBytes = image, Sha256 = sha, Verified = ok, Partitions = src.Partitions,
                    DataWriteGuid = result.DataWriteGuid.ToString(), ChangedBlocks = result.ChangedBlocks, TotalBlocks = result.TotalBlocks
                };
                // The info file is written next to the final image, so the listing methods can
                // read its metadata.
                Json.WriteAtomic(ImageCrypto.InfoPath(final), info);
                // finalSize is the size of the finished file on disk. It drives upload progress
                // and is stored as FullStored in the chain.
                long finalSize = new FileInfo(final).Length;

                if (remote)
                {
                    progress.Phase = differential ? "Änderungs-Image wird in den TalriZa Speicher hochgeladen" : "Image wird in den TalriZa Speicher hochgeladen";
                    progress.Stage = "Hochladen";
                    progress.BytesDone = 0;
                    progress.BytesTotal = finalSize;
                    progress.MBps = 0;
                    Progress?.Invoke(progress);
                    long sent = 0, lastRep = 0; var up = Stopwatch.StartNew();
                    // A progress event is raised once at least 4,194,304 bytes (1 << 22) have been
                    // sent since the last report, and again when sent reaches the total.
                    void UpCb(long n)
                    {
                        sent += n;
                        progress.BytesDone = sent;
                        if (sent - lastRep >= (1 << 22) || sent >= progress.BytesTotal)
                        {
                            lastRep = sent;
                            progress.MBps = up.Elapsed.TotalSeconds > 1 ? sent / 1048576.0 / up.Elapsed.TotalSeconds : 0;
                            Progress?.Invoke(progress);
                        }
                    }
                    // The image is uploaded first and its info file second.
                    using (var fs = File.OpenRead(final)) storage.Upload(fs, "Images/" + fileName, UpCb, ct);
                    progress.Stage = "";
                    using (var fs = File.OpenRead(ImageCrypto.InfoPath(final))) storage.Upload(fs, "Images/" + Path.GetFileName(ImageCrypto.InfoPath(final)), null, ct);
                    Log(rec, "Image hochgeladen in den TalriZa Speicher.");
                    // Local copies are deleted after the upload. Failures are ignored, because the
                    // whole work folder is removed later.
                    try { File.Delete(final); File.Delete(ImageCrypto.InfoPath(final)); } catch { }
                }

                // „Nur Änderungen“: Prüfsummen der Komplett-Sicherung merken; ohne „Nur Änderungen“ alte Kettendaten entfernen
                if (newMap != null)
                {
                    // Map and chain are saved only after the image is final, and after the upload
                    // for remote targets, so a failed full run leaves the old chain in place.
                    newMap.Save(mapPath);
                    Json.WriteAtomic(chainPath, new ImageChain
                    {
                        FullFile = fileName, FullCreatedUtc = DateTime.UtcNow,
                        DataWriteGuid = result.DataWriteGuid.ToString(),
                        DiskSize = diskSize, SectorSize = src.SectorSize, BlockSize = 4194304,
                        Encrypted = key != null, Zip = job.Image.Zip, PasswordTag = ImageChain.PasswordTagFor(result.DataWriteGuid.ToString(), key),
                        FullStored = finalSize, TargetSig = ImageChain.TargetSigFor(job)
                    });
                }
                else if (!job.Image.ChangesOnly)
                {
                    // Without ChangesOnly, old chain and map files are removed. A differential run
                    // reaches neither branch, so its chain stays unchanged.
                    try { File.Delete(chainPath); File.Delete(mapPath); } catch { }
                }
                rec.BytesCopied = image;
                rec.Status = RunStatus.Success;
                if (differential)
                {
                    // For example, 120 changed blocks out of 4,000 give 3 %; with no blocks at all
                    // the share is 0.
                    var prozent = result.TotalBlocks > 0 ? result.ChangedBlocks * 100.0 / result.TotalBlocks : 0;
                    // German culture formatting is used for the percentage and block counts in
                    // both the summary and the log line.
                    var de = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
                    rec.Summary = $"Änderungs-Image erstellt · {Format.Bytes(image)} · {prozent.ToString("0.#", de)} % der Platte geändert · {Format.Duration(rec.Duration)}";
                    Log(rec, $"Geändert seit der Komplett-Sicherung: {result.ChangedBlocks.ToString("N0", de)} von {result.TotalBlocks.ToString("N0", de)} Blöcken ({prozent.ToString("0.#", de)} %).");
                }
                else
                {
                    rec.Summary = $"Festplatten-Image erstellt{(job.Image.ChangesOnly ? " (Komplett-Sicherung)" : "")} · {Format.Bytes(image)} (Platte {Format.Bytes(src.DiskSize)}) · {Format.Duration(rec.Duration)}";
                }
                Log(rec, "Image gespeichert: " + final + (key != null ? " (verschlüsselt)" : ""));
            }
            catch
            {
                // Cleanup errors are ignored, so the exception that is rethrown is the one that
                // stopped the image.
                try { File.Delete(tmp); } catch { }
                if (bevorGepackt is not null) { try { File.Delete(bevorGepackt); } catch { } }
                // Ein abgebrochener Lauf hinterlässt kein halbes Image im Ordner.
                throw;
            }

            // Alte Images entfernen (nach Anzahl; bei „Nur Änderungen“ je Änderungskette)
            if (remote)
            {
                // Retention runs only after a successful image. Deletion failures are ignored, and
                // such an image stays in the list read afterwards.
                foreach (var old in ImageRetention.ToDelete(RemoteImages(storage), job.Image.KeepVersions, job.Image.ChangesOnly, job.Image.MaxBytes))
                    try { storage.Delete("Images/" + old.File); storage.Delete("Images/" + Path.GetFileName(ImageCrypto.InfoPath(old.File))); Log(rec, "Altes Image entfernt: " + old.File); }
                    catch { }
                // The list that is left is stored for MeasureStorage and the usage report after
                // the run; the stamps use local time in yyyy-MM-dd_HHmmss form.
                _lastImages[job.Id] = RemoteImages(storage);
                _lastImageStamps[job.Id] = _lastImages[job.Id].Select(v => v.CreatedUtc.ToLocalTime().ToString(BackupEngine.StampFormat)).ToList();
                // May downgrade the Success that was just set to Warning.
                LimitWarning(job, rec, _lastImages[job.Id], s => Log(rec, s));
                // The remote work folder is removed completely once the upload is done.
                try { Directory.Delete(workDir, true); } catch { }
            }
            else
            {
                foreach (var old in ImageRetention.ToDelete(LocalImages(workDir), job.Image.KeepVersions, job.Image.ChangesOnly, job.Image.MaxBytes))
                    try { File.Delete(Path.Combine(workDir, old.File)); File.Delete(ImageCrypto.InfoPath(Path.Combine(workDir, old.File))); Log(rec, "Altes Image entfernt: " + old.File); }
                    catch { }
                // The remaining local list is used both for the stored figures and for the limit
                // check.
                var restImages = LocalImages(workDir);
                _lastImages[job.Id] = restImages;
                _lastImageStamps[job.Id] = restImages.Select(v => v.CreatedUtc.ToLocalTime().ToString(BackupEngine.StampFormat)).ToList();
                LimitWarning(job, rec, restImages, s => Log(rec, s));
            }
        }, ct);
    }

    /// <summary>Warnt, wenn die Images mehr Platz belegen als eingestellt — die Reserve „höchstens so viel Platz“ ist dann zu knapp bemessen</summary>
    private static void LimitWarning(BackupJob job, RunRecord rec, List<DiskImageInfo> kept, Action<string> log)
    {
        // No limit (0 or less) means no log line and no warning.
        if (job.Image.MaxBytes <= 0) return;
        long used = kept.Sum(i => i.StoredBytes);
        log($"Images auf dem Ziel: {Format.Bytes(used)} von höchstens {job.Image.MaxGB} GB.");
        // Going over the limit only produces a warning; nothing more is deleted here.
        if (used <= job.Image.MaxBytes) return;
        rec.Status = RunStatus.Warning;
        rec.Reason = $"Die Images belegen {Format.Bytes(used)} – mehr als die eingestellte Grenze von {job.Image.MaxGB} GB. Ältere Images wurden schon gelöscht; der neueste Stand muss aber vollständig wiederherstellbar bleiben.";
        // The suggested limit is 30% above current use, rounded up to whole GiB: 100 GiB used
        // suggests 130 GB.
        rec.Fix = $"Grenze beim Backup unter „Höchstens so viel Platz“ auf mindestens {Math.Ceiling(used * 1.3 / (1024.0 * 1024 * 1024)):0} GB erhöhen.";
        log("WARNUNG " + rec.Reason);
    }

    /// <summary>
    /// Lists image files in a folder sorted by name in descending order. Metadata comes from each
    /// image's info file when it can be read; otherwise only the file time is known. File name,
    /// size and the encryption flag are always taken from the file itself.
    /// </summary>
    private static List<DiskImageInfo> LocalImages(string dir)
    {
        if (!Directory.Exists(dir)) return [];
        return ImageCrypto.List(dir).OrderByDescending(f => f.Name).Select(f =>
        {
            DiskImageInfo? v = null;
            try { v = Json.Read<DiskImageInfo>(ImageCrypto.InfoPath(f.FullName)); } catch { }
            v ??= new DiskImageInfo { CreatedUtc = f.LastWriteTimeUtc };
            v.File = f.Name; v.StoredBytes = f.Length; v.Encrypted = f.Name.EndsWith(ImageCrypto.Extension, StringComparison.OrdinalIgnoreCase);
            return v;
        }).ToList();
    }

    /// <summary>Alle vorhandenen Images des Ziels (Wiederherstellung / Verwaltung)</summary>
    public List<DiskImageInfo> ListImages(BackupJob job)
    {
        // The target is deep-copied through a JSON round trip, so turning off EjectAfterBackup
        // does not change the job's own settings.
        var t = System.Text.Json.JsonSerializer.Deserialize<TargetConfig>(System.Text.Json.JsonSerializer.Serialize(job.Target, Json.Options), Json.Options)!;
        t.EjectAfterBackup = false;
        using var storage = new TargetResolver(_platform).Open(t, job.FolderName, _ => { });
        if (storage.LocalRoot == null)
            return RemoteImages(storage).Select(i => { i.File = "dalnozo:" + job.Id + "/" + i.File; return i; }).ToList();
        var dir = Path.Combine(storage.LocalRoot, "Images");
        if (!Directory.Exists(dir)) return [];
        return ImageCrypto.List(dir).OrderByDescending(f => f.Name).Select(f =>
        {
            DiskImageInfo? v = null;
            try { v = Json.Read<DiskImageInfo>(ImageCrypto.InfoPath(f.FullName)); } catch { }
            v ??= new DiskImageInfo { File = f.Name, CreatedUtc = f.LastWriteTimeUtc };
            v.File = f.FullName; // für Download und Wiederherstellung den vollen Pfad
            v.StoredBytes = f.Length; v.Encrypted = f.Name.EndsWith(ImageCrypto.Extension, StringComparison.OrdinalIgnoreCase);
            return v;
        }).ToList();
    }

    /// <summary>Gültiger Image-Dateiname?</summary>
    public static bool IsImageName(string n) => new[] { ".vhdx", ".vhdx.biuenc", ".vhdx.zip", ".vhdx.zip.biuenc" }.Any(e => n.EndsWith(e, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Lists image files under Images on the storage, sorted by name in descending order. An info
    /// file is opened only if it appears in the listing. Read errors leave an entry with just the
    /// name, size and encryption flag.
    /// </summary>
    private static List<DiskImageInfo> RemoteImages(IStorage storage)
    {
        var all = storage.ListFiles("Images").ToList();
        return all.Where(IsImageName).OrderByDescending(n => n).Select(n =>
        {
            DiskImageInfo? v = null;
            var info = Path.GetFileName(ImageCrypto.InfoPath(n));
            if (all.Contains(info))
                try { using var s = storage.OpenRead("Images/" + info); v = System.Text.Json.JsonSerializer.Deserialize<DiskImageInfo>(s, Json.Options); } catch { }
            v ??= new DiskImageInfo { File = n };
            v.File = n; v.StoredBytes = storage.GetSize("Images/" + n); v.Encrypted = n.EndsWith(ImageCrypto.Extension, StringComparison.OrdinalIgnoreCase);
            return v;
        }).ToList();
    }

    /// <summary>Image vom Ziel holen <b>unverändert</b> (ZIP und ggf. verschlüsselt) — Wiederherstellung funktioniert ohne die Backup-Einstellungen</summary>
    public string DownloadImage(BackupJob job, string name, Action<long, long>? progress, CancellationToken ct)
    {
        // Names with path separators or without an image suffix are refused, so only a plain image
        // file name is used for both the storage path and the local path.
        if (!IsImageName(name) || name.Contains('/') || name.Contains('\\')) throw new BackupException("IMAGE", "Ungültiger Image-Name.", "");
        // Copied the same way as in ListImages; this copy is not changed afterwards.
        var t = System.Text.Json.JsonSerializer.Deserialize<TargetConfig>(System.Text.Json.JsonSerializer.Serialize(job.Target, Json.Options), Json.Options)!;
        using var storage = new TargetResolver(_platform).Open(t, job.FolderName, _ => { });
        // Downloads go into a per-job folder under the configured temp folder, or under
        // AppPaths.TempDir when none is set.
        var tmp = Path.Combine(string.IsNullOrWhiteSpace(_config.Current.Settings.TempFolder) ? AppPaths.TempDir : _config.Current.Settings.TempFolder!, "download-" + job.Id);
        Directory.CreateDirectory(tmp);
        var target = Path.Combine(tmp, name);
        long size = storage.GetSize("Images/" + name);
        {
            // Bereits vollständig geladene Datei nicht erneut holen — dann ist auch keine Platzprüfung nötig
            bool needDownload = !File.Exists(target) || new FileInfo(target).Length != size;
            // A download needs the image size plus 100,000,000 bytes free: a 30,000,000,000-byte
            // image needs 30,100,000,000 bytes.
            long? freeTmp = DiskSpace.Free(tmp);
            if (needDownload && freeTmp is { } fr && fr < size + 100_000_000L)
                throw new BackupException("TEMP-VOLL", $"Zum Herunterladen ist zu wenig Platz frei ({Format.Bytes(fr)} frei, {Format.Bytes(size)} gebraucht).", "Unter Einstellungen › Erweitert einen temporären Ordner mit mehr Platz wählen.");
            long done = 0;
            if (needDownload)
            {
                try
                {
                    // Data goes to a .part file, which is deleted on failure and renamed only when
                    // complete, so only a full copy ever carries the final name.
                    using (var inp = storage.OpenRead("Images/" + name))
                    using (var outp = File.Create(target + ".part"))
                        StreamUtil.Copy(inp, outp, n => { done += n; progress?.Invoke(done, size); }, ct);
                }
                catch { try { File.Delete(target + ".part"); } catch { } throw; }
                File.Move(target + ".part", target, true);
            }
            var infoName = Path.GetFileName(ImageCrypto.InfoPath(name));
            // The info file is optional. If it cannot be fetched, meta stays null and no parent
            // image is downloaded.
            try { using (var s = storage.OpenRead("Images/" + infoName)) using (var f = File.Create(Path.Combine(tmp, infoName))) s.CopyTo(f); } catch { }
            // Änderungs-Image: zur Wiederherstellung gehört das zugehörige Komplett-Image
            DiskImageInfo? meta = null;
            try { meta = Json.Read<DiskImageInfo>(Path.Combine(tmp, infoName)); } catch { }
            // A differential image also needs its full image. A parent name equal to this image's
            // own name is skipped so the method does not call itself.
            if (meta is { IsDifferential: true } && !meta.Parent.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                if (!storage.FileExists("Images/" + meta.Parent))
                    throw new BackupException("VHDX-ELTERN", "Zu diesem Änderungs-Image fehlt im TalriZa Speicher die Komplett-Sicherung „" + meta.Parent + "“.", "Ein anderes Image wählen.");
                long ownSize = size;
                // The parent is fetched by a recursive call, and its progress is shifted by this
                // image's size: own 2 GB plus 1 GB of the parent done shows 3 GB.
                DownloadImage(job, meta.Parent, (d0, t0) => progress?.Invoke(ownSize + d0, ownSize + t0), ct);
            }
            // Only this image's path is returned; the parent is placed in the same per-job folder.
            return target;
        }
    }

    // ----- Hilfen -----

    private static string Short(string s) => s.Length <= 90 ? s : s[..90] + "…";

    private static void Log(RunRecord rec, string s)
    {
        // Adds a timestamped line while holding a lock on the list, so Log calls from several
        // callbacks cannot add to it at the same moment.
        lock (rec.Lines) rec.Lines.Add($"{DateTime.Now:HH:mm:ss} {s}");
    }

    private async Task NotifyAsync(BackupJob job, RunRecord rec, AppSettings settings)
    {
        // Alarm always sends mail. Error and Warning follow the job's switches, Success sends only
        // when set to Always, and Cancelled or any other status never sends.
        bool send = rec.Status switch
        {
            RunStatus.Error => job.Notify.OnError,
            RunStatus.Alarm => true,
            RunStatus.Warning => job.Notify.OnWarning,
            RunStatus.Success => job.Notify.OnSuccess == SuccessMail.Always,
            _ => false
        };
        // MailInfo is always set, either to the no-mail text or to the watchdog's answer.
        if (!send) { rec.MailInfo = "Keine E-Mail."; return; }
        var extra = RunMail(job, rec);
        var (ok, info) = await _watchdog.SendMailAsync(extra);
        rec.MailInfo = info;
        // A failed send only adds a log line and does not change the status. The line still
        // appears in the stored log, because the log is written after notification.
        if (!ok) rec.Lines.Add($"{DateTime.Now:HH:mm:ss} {info}");
    }

    /// <summary>
    /// Builds the mail payload for the watchdog: status, time, target, the result texts and the
    /// last 15 log lines.
    /// </summary>
    public static Dictionary<string, object?> RunMail(BackupJob job, RunRecord rec)
    {
        var extra = new Dictionary<string, object?>
        {
            ["kind"] = "run",
            ["status"] = rec.Status.ToString(),
            ["jobName"] = job.Name,
            ["time"] = rec.StartUtc.ToLocalTime().ToString("dd.MM.yyyy HH:mm"),
            ["target"] = job.Target.Describe(),
            ["summary"] = rec.Summary,
            ["reason"] = rec.Reason,
            ["fix"] = rec.Fix,
            ["code"] = rec.ErrorCode,
            ["lines"] = rec.Lines.TakeLast(15).ToList()
        };
        var rcpt = WatchdogClient.SplitMails(job.Notify.Recipients);
        // With explicit recipients the mail goes only to them; with none, no address fields are
        // set.
        if (rcpt.Count > 0) { extra["to"] = rcpt; extra["onlyTo"] = true; }
        return extra;
    }

    /// <summary>Auftragsliste für den Wächter (Termin-Vorschau).</summary>
    public List<WatchdogClient.JobPlan> Plans(Configuration cfg) => _watchdog.Plans(cfg);
}
