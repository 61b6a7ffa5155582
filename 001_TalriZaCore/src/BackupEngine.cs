/*
 * Runs one backup job from start to finish. It signs in to network sources, can take one shadow
 * copy per volume, scans the sources and compares the result with the manifest stored at the
 * target to find new, changed and deleted files. It checks for ransomware signs and free space,
 * then writes ZIP archives, a full copy folder per run, or a live tree with replaced versions. Run
 * orders these steps, and RunArchive, RunFull and RunLive change the shared Manifest in place.
 * Afterwards Run applies retention, saves the manifest, writes a readme and, in its finally block,
 * releases snapshots and share connections. Progress goes through one mutable ProgressInfo object
 * passed to the optional callback.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO.Compression;
using System.Security.Cryptography;

namespace TalriZa.Core;

/// <summary>
/// Führt eine Sicherung durch. Zwei Verfahren:
///
///  (A) ARCHIV-Betrieb – ZIP-Dateien:
///       Komplett_&lt;Datum&gt;.zip[.biuenc]    alle Dateien zu diesem Zeitpunkt, für sich allein vollständig
///       Aenderung_&lt;Datum&gt;.zip[.biuenc]   NUR die Änderungen seit dem vorherigen Lauf
///      Neu/geändert gepackt; gelöschte notiert. Bei Splitting `.zip.001`, `.zip.002` …
///      Passwort → verschlüsselt.
///
///  (B) LIVE-Betrieb – einzelne Dateien:
///       Live\…                         der aktuelle Stand
///       Versionen\&lt;Datum&gt;\…              optional – Fassungen, die beim Änderungslauf ersetzt oder gelöscht wurden
///       Voll\&lt;Datum&gt;\…                   nur beim Dateien-Betrieb "Jedes Mal komplett"
///
/// Unverschlüsselte Sicherungen bleiben ohne Archivprogramm wiederherstellbar
/// (jüngste Komplett-Sicherung + alle Änderungs-Sicherungen danach entpacken,
/// oder Live + Versionen\&lt;Datum&gt; verschmelzen).
/// </summary>
public sealed class BackupEngine
{
    /// <summary>
    /// Fields run from the largest unit to the smallest, so ordinal string order of two stamps
    /// matches their time order. ParseStamp, retention and the readme's chain sorting depend on
    /// this, as do archive and folder names built from the stamp.
    /// </summary>
    public const string StampFormat = "yyyy-MM-dd_HHmmss";

    /// <summary>
    /// Supplies secrets, shares, shadow copies, sleep prevention and the machine name. It is also
    /// handed to the TargetResolver built in the constructor.
    /// </summary>
    private readonly IPlatform _platform;
    private readonly TargetResolver _resolver;
    private readonly AppSettings _settings;
    /// <summary>
    /// Optional progress callback. Every call site uses ?.Invoke, so null simply means no progress
    /// reports.
    /// </summary>
    private readonly Action<ProgressInfo>? _progress;

    /// <summary>
    /// The resolver is built here from the same platform, so opening targets uses the same platform
    /// services as the rest of the run.
    /// </summary>
    public BackupEngine(IPlatform platform, AppSettings settings, Action<ProgressInfo>? progress = null)
    {
        _platform = platform;
        _resolver = new TargetResolver(platform);
        _settings = settings;
        _progress = progress;
    }

    /// <summary>
    /// Uses the invariant culture, so digits and separators do not depend on the user's locale.
    /// Callers pass local time, and the age checks elsewhere compare against DateTime.Now, not UTC.
    /// </summary>
    public static string NewStamp(DateTime local) => local.ToString(StampFormat, CultureInfo.InvariantCulture);

    /// <summary>
    /// Returns null for any text that does not match the format exactly. Retention uses this to
    /// skip folder names in Versionen or Voll that are not stamps.
    /// </summary>
    public static DateTime? ParseStamp(string s) =>
        DateTime.TryParseExact(s, StampFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Fatal problems leave as exceptions, such as BackupException or RansomwareSuspectedException.
    /// rec.Status, Reason and Summary are set only when the run gets through to its end. The
    /// finally block still frees snapshots and share connections in both cases.
    /// </summary>
    public void Run(BackupJob job, RunRecord rec, CancellationToken ct)
    {
        void Log(string s)
        {
            // The append happens under a lock on rec.Lines, so other code that uses the same lock
            // never sees the list half-changed. Each line gets the local time of day in front.
            lock (rec.Lines) rec.Lines.Add($"{DateTime.Now:HH:mm:ss} {s}");
        }

        // Taken once per run. The same value names the archive, the Versionen or Voll subfolder
        // and the entry added to manifest.Runs, so all of them belong together.
        string stamp = NewStamp(DateTime.Now);
        var warnings = new List<string>();
        var snapshots = new List<IShadowCopy>();     // temporäre Schnappschüsse, nach dem Lauf freigeben
        var connections = new List<string>();        // Windows-Verbindungen mit Passwort → danach trennen
        // The same instance is changed and re-sent for the whole run. RunArchive saves and
        // restores some of its fields around each upload.
        var progress = new ProgressInfo { JobId = job.Id, JobName = job.Name, Phase = "Vorbereitung" };
        var sw = Stopwatch.StartNew();
        void Report()
        {
            // The rate stays 0 during the first half second, so a tiny elapsed time cannot give a
            // huge figure. Example: 104857600 bytes done after 10 s gives 100 MB / 10 s = 10 MB/s.
            progress.MBps = sw.Elapsed.TotalSeconds > .5 ? progress.BytesDone / 1048576.0 / sw.Elapsed.TotalSeconds : 0;
            _progress?.Invoke(progress);
        }

        // Switches the display to a busy state with only a phase text. Byte counters, stage and
        // current file are cleared, and Busy stays true until something sets it back.
        void Busy(string text)
        {
            progress.Busy = true;
            progress.Stage = "";
            progress.CurrentFile = "";
            progress.BytesDone = 0;
            progress.BytesTotal = 0;
            progress.MBps = 0;
            progress.Phase = text;
            _progress?.Invoke(progress);
        }

        // Null when the schedule does not ask for it; a using declaration accepts null. The sleep
        // block lasts until Run returns or throws.
        using var inhibit = job.Schedule.PreventSleep ? _platform.PreventSleep() : null;
        try
        {
            Log($"Start: {job.Name} → {job.Target.Describe()}");
            // Runs before the source check, so the command runs even when the job then aborts for
            // having no sources. Its failure or timeout only adds a warning.
            RunCommand(_settings.PreBackupCommand, "vor dem Backup", Log, warnings);

            // An empty source list aborts before any target is touched or any connection is made.
            if (job.Sources.Count == 0)
                throw new BackupException("QUELLE-LEER", "Es ist kein Ordner zum Sichern ausgewählt.",
                    "Unter „Was wird gesichert?\" mindestens einen Ordner hinzufügen.");

            // Netzwerk-Quellen (\\PC\Freigabe) mit den hinterlegten Zugangsdaten anmelden,
            // falls für die Quellen ein Benutzer gesetzt ist.
            if (!string.IsNullOrEmpty(job.SourceUser))
            {
                // The stored source password is unprotected once and reused for every share below.
                string srcPass = _platform.UnprotectSecret(job.SourcePasswordProtected);
                // Only UNC sources take part. ShareRoot reduces each one to its share root, and
                // the case-insensitive Distinct makes several folders on one share lead to a
                // single connection.
                foreach (var share in job.Sources.Where(s => s.StartsWith(@"\\"))
                             .Select(TargetResolver.ShareRoot).Distinct(StringComparer.OrdinalIgnoreCase))
                {
                    try
                    {
                        _platform.ConnectShare(share, job.SourceUser, srcPass);
                        // A share is recorded only after ConnectShare succeeded, so the finally
                        // block disconnects exactly the shares that were opened.
                        connections.Add(share);
                        Log("Verbunden mit Quelle " + share);
                    }
                    catch (Exception ex)
                    {
                        // One failed share aborts the whole run. Shares connected before it are
                        // still disconnected in the finally block.
                        throw new BackupException("QUELLE-ANMELDUNG",
                            $"Anmeldung an der Netzwerk-Quelle {share} fehlgeschlagen: {ex.Message}",
                            "Benutzer und Passwort unter „Quellen – Optionen\" prüfen. Ist der Server eingeschaltet?", ex);
                    }
                }
            }

            // Köderdateien prüfen, BEVOR die Ordner gescannt werden.
            var selectedFolders = job.Sources.Where(Directory.Exists).ToList();
            // Stays empty when honeypot detection is off. The result is fed into the ransomware
            // evaluation and also decides at the end whether bait files are recreated.
            var tripped = new List<string>();
            if (_settings.Ransomware.DetectionEnabled && _settings.Ransomware.HoneypotFiles)
                tripped = Honeypots.Check(selectedFolders);

            // The identity by default: files are read from their real paths unless a snapshot
            // mapping replaces this below.
            Func<string, string> map = p => p;

            if (job.UseShadowCopy)
            {
                // Je Laufwerk einen Schnappschuss → konsistenter Zustand, auch wenn Programme
                // gerade in die Dateien schreiben (Datenbanken, Outlook, Excel …).
                var roots = new Dictionary<string, IShadowCopy>(StringComparer.OrdinalIgnoreCase);
                foreach (var f in selectedFolders)
                {
                    // Snapshots are made per volume root. Paths without a root, UNC paths and
                    // volumes that already have a snapshot are skipped, so each local volume gets
                    // at most one.
                    string volume = Path.GetPathRoot(Path.GetFullPath(f)) ?? "";
                    if (volume.Length == 0 || volume.StartsWith(@"\\") || roots.ContainsKey(volume)) continue;
                    // CreateShadowCopy may return null. Files on that volume are then read from
                    // the live file system, because map leaves their paths unchanged.
                    var snap = _platform.CreateShadowCopy(f, Log);
                    if (snap != null) { roots[volume] = snap; snapshots.Add(snap); Log($"Schattenkopie für {volume} erstellt."); }
                }
                if (roots.Count > 0)
                    map = p =>
                    {
                        // For each path the volume is looked up again. Only paths on a volume with
                        // a snapshot are translated; all others pass through unchanged.
                        string volume = Path.GetPathRoot(Path.GetFullPath(p)) ?? "";
                        return roots.TryGetValue(volume, out var snap) ? snap.Translate(p) : p;
                    };
            }

            progress.Phase = "Dateien werden gesucht";
            Report();
            var scanner = new Scanner(job);
            // The scanner gets the mapping, so the SourceFile ReadPath values may point into a
            // snapshot while Key and OriginalPath name the real file.
            var files = scanner.Scan(job, map, ct);
            rec.FilesScanned = files.Count;
            // Scanner problems become warnings, and any warning later turns the run status into
            // Warning instead of Success.
            foreach (var p in scanner.Problems) { warnings.Add(p); Log("WARNUNG " + p); }
            if (scanner.SkippedTooLarge > 0)
                Log($"{scanner.SkippedTooLarge} Dateien wegen Größe übersprungen.");
            Log($"{files.Count} Dateien gefunden.");

            // Ziel
            progress.Phase = "Ziel wird verbunden";
            Report();
            // The raw target is disposed when Run ends. It stays reachable separately because the
            // old archive folder is deleted through it, not through the encrypting wrapper.
            using var rawTarget = _resolver.Open(job.Target, job.FolderName, Log, false);
            IStorage target = rawTarget;
            // When per-file encryption applies, every later upload, listing and manifest access
            // goes through the wrapper. The wrapper gets the job's archive password.
            if (EncryptedStorage.Applies(job))
            {
                target = EncryptedStorage.Wrap(rawTarget,
                    _platform.UnprotectSecret(job.Archive.PasswordProtected), true);
                Log("Jede Datei wird einzeln verschlüsselt (AES-256) hochgeladen.");
            }

            // Lokales Ziel einmalig gegen Bearbeiten und Löschen durch normale Benutzer sperren;
            // die Markierungsdatei zeigt, dass das bereits geschehen ist.
            if (_settings.Ransomware.DedicatedServiceAccount)
            {
                // Only local, non-UNC roots are hardened. The existence of the marker file makes
                // this happen once per target rather than on every run.
                var root = target.LocalRoot;
                if (root != null && !root.StartsWith(@"\\") && !target.FileExists("_biubackup/gesperrt.txt"))
                {
                    _platform.HardenTargetFolder(root, Log);
                    // A failed marker upload is ignored. The hardening is then simply repeated on
                    // the next run.
                    try { using var marker = new MemoryStream(System.Text.Encoding.UTF8.GetBytes("Schreibschutz für normale Benutzer gesetzt.")); target.Upload(marker, "_biubackup/gesperrt.txt", null, ct); } catch { }
                }
            }

            // A missing or unreadable manifest gives an empty one. Every scanned file then counts
            // as new and is backed up again.
            var manifest = SafeLoadManifest(target, Log) ?? new Manifest();
            // Wechsel der Sicherungsart (ZIP ↔ Einzeldateien): es wird neu komplett gesichert.
            bool removeOldArchives = false;
            // Entries from the other layout point at files that would not exist under the new one,
            // so the file list starts empty and everything is written again. Runs is kept unless
            // the old archives are about to be removed.
            if (manifest.Files.Count > 0 && manifest.ArchiveMode != job.Archive.Enabled)
            {
                Log("Sicherungsart wurde geändert (ZIP an/aus) – es wird neu komplett gesichert.");
                // Old archives are removed only when leaving archive mode on the DalnozoStorage
                // target kind; the deletion happens near the end of Run.
                removeOldArchives = manifest.ArchiveMode && job.Target.Kind == TargetKind.DalnozoStorage;
                manifest = new Manifest { Runs = removeOldArchives ? new() : manifest.Runs };
            }
            // Job and machine details are overwritten on every run, so the manifest always
            // describes the latest settings.
            manifest.JobId = job.Id;
            manifest.JobName = job.Name;
            manifest.Machine = _platform.MachineName;
            manifest.Mode = job.Mode;
            manifest.ArchiveMode = job.Archive.Enabled;

            // Änderungen ermitteln
            progress.Phase = "Änderungen werden ermittelt";
            Report();
            // Copies the entries into a case-insensitive dictionary, so a scanned key matches a
            // stored key that differs only in letter case.
            var existing = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
            foreach (var kv in manifest.Files) existing[kv.Key] = kv.Value;

            var changes = new List<RansomwareGuard.Change>();
            var current = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var f in files)
            {
                ct.ThrowIfCancellationRequested();
                // Records every scanned key; any live manifest entry missing from this set counts
                // as deleted below.
                current.Add(f.Key);
                existing.TryGetValue(f.Key, out var prev);
                // A file that was marked deleted and now reappears is treated as new: Previous
                // stays null, so no version is made from the deleted state.
                if (prev is { Deleted: true }) prev = null;
                // A file counts as changed when it is new, its size differs, or its modification
                // time differs by more than 2 seconds. Example: same size and 1.5 s difference
                // means unchanged, to allow for coarse file system timestamps.
                bool changed = prev == null || prev.Size != f.Size || Math.Abs((prev.MtimeUtc - f.MtimeUtc).TotalSeconds) > 2;
                // Checksum mode also hashes files that look unchanged. prev is not null here,
                // because a null prev would already have set changed.
                if (!changed && job.Detection == ChangeDetection.Checksum)
                {
                    // If reading or hashing fails, changed stays false and the file is treated as
                    // unchanged.
                    try { changed = !string.Equals(RansomwareGuard.Sha256(f.ReadPath), prev!.Hash, StringComparison.OrdinalIgnoreCase); }
                    catch { }
                }
                // Entropy is sampled only for changed files and handed on to the ransomware
                // evaluation and to the manifest entry.
                if (changed) changes.Add(new(f, prev, RansomwareGuard.SampleEntropy(f.ReadPath)));
            }
            // Deleted means an entry not already marked deleted whose key was not seen in this
            // scan. A source folder that no longer exists therefore makes all its files count as
            // deleted.
            var deleted = existing.Where(kv => !kv.Value.Deleted && !current.Contains(kv.Key)).Select(kv => kv.Key).ToList();
            rec.FilesNew = changes.Count(c => c.Previous == null);
            // Changes that have a previous entry are counted as changed; the rest are new.
            rec.FilesChanged = changes.Count - rec.FilesNew;
            rec.FilesDeleted = deleted.Count;
            Log($"Neu: {rec.FilesNew}, geändert: {rec.FilesChanged}, gelöscht: {rec.FilesDeleted}.");

            // Anzeichen für Erpressungssoftware feststellen, BEVOR etwas gesichert wird.
            if (_settings.Ransomware.DetectionEnabled)
            {
                // The evaluation weighs the changes and deletions against the number of live
                // entries, the tripped honeypots and the configured sensitivity.
                var result = RansomwareGuard.Evaluate(changes, deleted.Count, existing.Count(k => !k.Value.Deleted),
                    tripped, _settings.Ransomware.Sensitivity);
                // Thrown before any file is written, so the backup at the target stays as it was.
                if (result.Triggered) throw new RansomwareSuspectedException(result);
            }

            // Live-Betrieb: prüfen, ob bereits gesicherte Dateien am Ziel fehlen; vorhandene
            // Quelldateien dazu werden in diesem Lauf erneut gesichert.
            if (!job.Archive.Enabled && job.Mode != BackupMode.FullEachTime && manifest.Files.Count > 0)
            {
                // Runs only in live mode with at least one earlier entry, because only there are
                // files stored one by one under Live.
                progress.Phase = "Sicherung am Ziel wird auf Vollständigkeit geprüft"; Report();
                var missing = LiveMissing(target, manifest, ct);
                if (missing.Count > 0)
                {
                    // A missing file is re-added only if it is not already in the change list,
                    // still exists at the source and has a manifest entry. It is given that entry
                    // as Previous and keeps the old entropy.
                    var already = new HashSet<string>(changes.Select(c => c.File.Key), StringComparer.OrdinalIgnoreCase);
                    var present = new Dictionary<string, SourceFile>(StringComparer.OrdinalIgnoreCase);
                    foreach (var file in files) present[file.Key] = file;
                    int added = 0;
                    foreach (var k in missing)
                        if (!already.Contains(k) && present.TryGetValue(k, out var f) && existing.TryGetValue(k, out var e))
                        { changes.Add(new(f, e, e.Entropy)); added++; }
                    // The count includes missing files whose source is gone. Those cannot be
                    // re-added, which is why the message reports both numbers.
                    string msg = $"Am Ziel fehlten {missing.Count} gesicherte Datei(en) – {added} davon werden jetzt neu gesichert, damit sie wiederherstellbar sind.";
                    warnings.Add(msg);
                    Log("WARNUNG " + msg);
                }
            }

            // Genug Platz da? Sonst bricht der Lauf erst ab, nachdem lange gepackt wurde.
            CheckSpace(job, target, manifest, files, changes, Log);

            // The archive setting takes priority over the mode. Full-each-time and live modes are
            // used only when archiving is off.
            if (job.Archive.Enabled)
                RunArchive(job, target, manifest, files, changes, deleted, stamp, rec, progress, Report, Log, warnings, ct);
            else if (job.Mode == BackupMode.FullEachTime)
                RunFull(job, target, manifest, files, stamp, rec, progress, Report, Log, warnings, ct);
            else
                RunLive(job, target, manifest, changes, deleted, stamp, rec, progress, Report, Log, warnings, ct);

            // Inhaltsverzeichnis & Aufräumen
            Busy("Abschluss: Ergebnis wird zusammengestellt");
            // A run stamp is recorded when something was copied or deleted, on the very first run,
            // or always in full mode. Runs without changes leave Runs unchanged.
            if (rec.FilesCopied > 0 || rec.FilesDeleted > 0 || manifest.Runs.Count == 0 || job.Mode == BackupMode.FullEachTime)
                manifest.Runs.Add(stamp);
            manifest.UpdatedUtc = DateTime.UtcNow;

            Busy("Abschluss: alte Versionen werden aufgeräumt");
            // A retention failure does not fail the run; it only adds a warning.
            try { ApplyRetention(job, target, manifest, Log); }
            catch (Exception ex) { warnings.Add("Alte Versionen konnten nicht aufgeräumt werden: " + ex.Message); }

            Busy("Abschluss: Inhaltsverzeichnis wird gespeichert");
            // Saved after retention, so removed archives and versions are already gone from the
            // stored manifest. An exception here still fails the run.
            manifest.SaveTo(target);

            // Nach dem Wechsel von ZIP auf Einzeldateien die alten Archive am Speicher-Ziel
            // entfernen – nur wenn keine Datei übersprungen wurde.
            if (removeOldArchives && rec.FilesSkipped == 0)
            {
                // Only when no file was skipped; otherwise the old archives stay as a fallback.
                Busy("Abschluss: alte ZIP-Archive werden entfernt");
                // Goes through rawTarget, so the folder is removed directly at the storage and not
                // through the encrypting wrapper.
                try { rawTarget.DeleteDirectory("Archive"); Log("Alte ZIP-Archive entfernt – ab jetzt liegt jede Datei einzeln verschlüsselt im Speicher."); }
                catch (Exception ex) { warnings.Add("Alte ZIP-Archive konnten nicht entfernt werden: " + ex.Message); }
            }

            // Erklärung für den Ordner – für Menschen gedacht, die ihn im Explorer öffnen.
            try { WriteReadme(job, target, manifest); }
            catch (Exception ex) { Log("LIESMICH.txt konnte nicht geschrieben werden: " + ex.Message); }

            // Only shows the message; the snapshots themselves are disposed in the finally block.
            if (snapshots.Count > 0) Busy("Abschluss: Schattenkopie wird entfernt");
            manifest.SaveCache();

            // Bait files are recreated only when none were tripped in this run.
            if (_settings.Ransomware.DetectionEnabled && _settings.Ransomware.HoneypotFiles
                && tripped.Count == 0)
                Honeypots.Ensure(selectedFolders, Log);

            RunCommand(_settings.PostBackupCommand, "nach dem Backup", Log, warnings);

            // Any warning or skipped file makes the status Warning. Otherwise the run counts as
            // Success.
            rec.Status = warnings.Count > 0 || rec.FilesSkipped > 0 ? RunStatus.Warning : RunStatus.Success;
            if (rec.Status == RunStatus.Warning)
            {
                // Names the skipped count first, if any, followed by at most the first three
                // warnings.
                rec.Reason = (rec.FilesSkipped > 0 ? $"{rec.FilesSkipped} Datei(en) konnten nicht gesichert werden. " : "")
                             + string.Join(" ", warnings.Take(3));
                rec.Fix = rec.FilesSkipped > 0
                    ? "Meist sind die Dateien gerade geöffnet. Programm schließen oder „Geöffnete Dateien mitsichern\" einschalten."
                    : "Details siehe Protokoll.";
            }
            rec.Summary = BuildSummary(rec);
            Log("Fertig: " + rec.Summary);
        }
        finally
        {
            // Each release is wrapped in its own try, so one failing snapshot or share does not
            // stop the others. It also cannot replace an exception already leaving Run.
            foreach (var s in snapshots) { try { s.Dispose(); } catch { } }
            foreach (var share in connections) { try { _platform.DisconnectShare(share); } catch { } }
        }
    }

    // ------------------------------------------------------------------ Archiv-Betrieb

    /// <summary>Zielplatz, den ein Lauf braucht: (im Ziel, im temporären Ordner).</summary>
    public static (long Target, long Temp) SpaceNeeded(BackupJob job, Manifest? manifest,
        List<SourceFile> files, List<RansomwareGuard.Change> changes, bool forceFull = false)
    {
        // Sizes are uncompressed source sizes, so the estimate errs on the high side for
        // compressible data.
        long changedBytes = changes.Sum(c => c.File.Size);
        long allBytes = files.Sum(f => f.Size);
        if (job.Archive.Enabled)
        {
            // Vollarchiv komplett; Änderungsarchiv nur die Änderungen (ohne Kompression gerechnet)
            var last = manifest?.Archives.LastOrDefault(a => a.Full);
            // Uses the same full-archive rule as RunArchive, so the estimate matches the archive
            // the run will actually build.
            DateTime? lastAt = last == null ? null : ParseStamp(last.Stamp);
            // FullEveryDays is raised to at least 1. Example: a setting of 0 with the last full
            // archive 30 hours old gives 1.25 days >= 1, so a full archive is due.
            bool full = forceFull || last == null || lastAt == null
                        || (DateTime.Now - lastAt.Value).TotalDays >= Math.Max(1, job.Archive.FullEveryDays);
            // A full archive needs all file bytes; a change archive needs only the bytes of
            // changed files.
            long archiveSize = full ? allBytes : changedBytes;
            // Im temporären Ordner liegt bei Aufteilung höchstens ein Teil, sonst das ganze Archiv.
            long tempSize = job.Archive.Split
                ? Math.Min(archiveSize, Math.Max(1, job.Archive.SplitSizeMB) * 1024L * 1024L)
                : archiveSize;
            // Example: a 5000 MB archive with split parts of 1024 MB needs 5000 MB at the target
            // but only 1024 MB in the temporary folder.
            return (archiveSize, tempSize);
        }
        // Einzeldateien, direkter Speicher: Vollsicherung = alles, Änderung = Neu/geändert.
        return (job.Mode == BackupMode.FullEachTime ? allBytes : changedBytes, 0);
    }

    private void CheckSpace(BackupJob job, IStorage storage, Manifest manifest,
        List<SourceFile> files, List<RansomwareGuard.Change> changes, Action<string> log)
    {
        // Turns true when the archive chain at the target has a gap, because RunArchive then
        // builds a full archive and needs room for all files.
        bool forceFull = false;
        if (job.Archive.Enabled)
        {
            // Ordner „Komplett/“ + „Aenderungen/“ anlegen und bestehende Archive dorthin räumen,
            // BEVOR Ziel / temporärer Ordner prüfen, damit die Pfade stimmen.
            MigrateArchiveFolders(storage, manifest, log);
            // Fehlt ein Archiv der Kette, wird ein Komplett-Archiv fällig.
            forceFull = ArchiveChain.Missing(manifest, storage).Count > 0;
        }
        var needs = SpaceNeeded(job, manifest, files, changes, forceFull);

        // ── am Ziel ──────────────────────────────────────────────────────────
        long? freeTarget = storage.FreeSpace;
        // Skipped when the storage cannot report free space or nothing is needed. The check
        // requires 2 % plus 50 MB of headroom: for 1 GB needed, about 1.07 GB must be free.
        if (freeTarget.HasValue && needs.Target > 0 && freeTarget.Value < needs.Target * 1.02 + 50e6)
            throw new BackupException("VOLL",
                $"Auf dem Ziel ist zu wenig Platz frei: {Format.Bytes(freeTarget.Value)} frei, "
                + $"das Backup braucht etwa {Format.Bytes(needs.Target)}.",
                "Platz auf dem Ziel schaffen (z. B. alte Versionen kürzer aufheben) oder ein größeres Ziel verwenden. Das Backup wurde nicht begonnen.");

        // ── temporärer Ordner ───────────────────────────────────────────────
        if (needs.Temp > 0)
        {
            // An empty or whitespace setting falls back to the default temp directory, the same
            // rule RunArchive uses for its working folder.
            string temp = string.IsNullOrWhiteSpace(_settings.TempFolder) ? AppPaths.TempDir : _settings.TempFolder;
            long? freeTemp = DiskSpace.Free(temp);
            // Requires 5 % plus 100 MB of headroom. A null free value, when the drive size is
            // unknown, skips the check.
            if (freeTemp.HasValue && freeTemp.Value < needs.Temp * 1.05 + 100e6)
                throw new BackupException("TEMP-VOLL",
                    $"Im temporären Ordner ({DiskSpace.Label(temp)}) ist zu wenig Platz frei: {Format.Bytes(freeTemp.Value)} frei, " +
                    $"für das ZIP-Archiv werden etwa {Format.Bytes(needs.Temp)} gebraucht.",
                    "Auf dem Laufwerk Platz schaffen, unter Einstellungen › Erweitert einen anderen temporären Ordner wählen oder beim Backup „In Teile aufteilen“ mit kleineren Teilen einschalten.");

            log($"Platz geprüft: Ziel {(freeTarget.HasValue ? Format.Bytes(freeTarget.Value) : "unbekannt")} frei, " +
                $"temporärer Ordner {(freeTemp.HasValue ? Format.Bytes(freeTemp.Value) : "unbekannt")} frei.");
        }
        else if (freeTarget.HasValue)
        {
            log($"Platz geprüft: Ziel {Format.Bytes(freeTarget.Value)} frei, gebraucht etwa {Format.Bytes(needs.Target)}.");
        }
    }

    /// <summary>
    /// Welche Dateien des Live-Bestands fehlen am Ziel? Bei entfernten Zielen zuerst eine
    /// Stichprobe von bis zu 50 Dateien; sind alle da, gilt der Bestand als vollständig.
    /// Sonst wird je Ordner einmal aufgelistet.
    /// </summary>
    internal static List<string> LiveMissing(IStorage storage, Manifest m, CancellationToken ct)
    {
        // Only live entries count: not deleted and not stored inside an archive.
        var live = m.Files.Where(kv => !kv.Value.Deleted && kv.Value.Archive == null).Select(kv => kv.Key).ToList();
        if (live.Count == 0) return new();
        // Remote storages get a spot check first. If up to 50 randomly chosen files all exist, the
        // whole set is taken as complete without listing, so a gap outside the sample stays unseen
        // until a later run.
        if (storage.LocalRoot == null)
        {
            var rnd = new Random();
            if (live.OrderBy(_ => rnd.Next()).Take(50).All(k => storage.FileExists(RelPath.Combine("Live", k))))
                return new();
        }
        var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Lists each distinct parent folder once instead of checking every file separately. Keys
        // are normalized to forward slashes, so they compare with the listed names.
        foreach (var d in live.Select(k => RelPath.Parent(NormalizeKey(k))).Distinct(StringComparer.OrdinalIgnoreCase))
        {
            ct.ThrowIfCancellationRequested();
            // A file at the Live root has an empty folder part and is stored under its bare name.
            foreach (var f in storage.ListFiles(RelPath.Combine("Live", d))) present.Add(d.Length == 0 ? f : d + "/" + f);
        }
        return live.Where(k => !present.Contains(NormalizeKey(k))).ToList();
    }

    private static Manifest? SafeLoadManifest(IStorage s, Action<string> log)
    {
        // Any read or parse error is logged, and null tells Run to start with an empty manifest.
        try { return Manifest.LoadFrom(s); }
        catch (Exception ex)
        {
            log("Inhaltsverzeichnis auf dem Ziel unlesbar, es wird neu aufgebaut: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Moves pre-existing "Archive/Sicherung_&lt;stamp&gt;[.biuenc].zip" into the new, two-folder layout
    /// (Archive/Komplett/… and Archive/Aenderungen/… resp. the encrypted equivalents) and refreshes the manifest.
    /// Files are matched by exact name or as numbered split parts.
    /// </summary>
    private static void MigrateArchiveFolders(IStorage storage, Manifest m, Action<string> log)
    {
        // Pending are archives still recorded in the old flat Archive folder under the old
        // Sicherung_ name.
        var pending = m.Archives.Where(a => a.Folder == "Archive" && a.Name.StartsWith("Sicherung_", StringComparison.Ordinal)).ToList();
        if (pending.Count == 0) return;
        List<string> flat;
        // If the old folder cannot be listed, nothing is moved; the next run tries again.
        try { flat = storage.ListFiles("Archive").ToList(); } catch { return; }

        var renamed = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var a in pending)
        {
            string newName = ArchiveNames.For(a.Stamp, a.Encrypted, a.Full);
            string folder = ArchiveNames.Folder(a.Full);
            // Matches the single file and numbered split parts. Example: for archive name N, the
            // files N, N.001 and N.002 match, but N.txt does not, because the suffix must parse as
            // an integer.
            var parts = flat.Where(f => f == a.Name || (f.StartsWith(a.Name + ".", StringComparison.Ordinal)
                                                        && int.TryParse(f[(a.Name.Length + 1)..], out _))).ToList();
            if (parts.Count == 0) continue;
            try
            {
                storage.EnsureDirectory(folder);
                foreach (var p in parts)
                    storage.Move(RelPath.Combine("Archive", p), RelPath.Combine(folder, newName + p[a.Name.Length..]));
                // Only archives whose parts were all moved are remembered, and only those get
                // their references rewritten below.
                renamed[a.Name] = newName;
                a.Name = newName; a.Folder = folder;
            }
            catch (Exception ex)
            {
                log("Archiv " + a.Name + " konnte nicht in den neuen Ordner verschoben werden: " + ex.Message);
                break;                           // beim nächsten Lauf weiter
            }
        }
        if (renamed.Count == 0) return;

        // Querverweise der LIVE-Dateien / Versionen auf die umbenannten Archive nachziehen
        foreach (var e in m.Files.Values)
        {
            // The file entry and every version that pointed to the old name now point to the new
            // one, so restores can still find them.
            if (e.Archive != null && renamed.TryGetValue(e.Archive, out var nn)) e.Archive = nn;
            foreach (var v in e.Versions) if (v.Archive != null && renamed.TryGetValue(v.Archive, out var nn2)) v.Archive = nn2;
        }
        // Saved at once, so the moves are not lost if the later run fails before Run saves the
        // manifest.
        m.SaveTo(storage);
        log($"{renamed.Count} Archiv(e) in die Ordner „Komplett“ und „Aenderungen“ einsortiert.");
    }

    // ------------------------------------------------------------------ LIVE-Betrieb

    private void RunLive(BackupJob job, IStorage storage, Manifest manifest,
        List<RansomwareGuard.Change> changes, List<string> deleted, string stamp, RunRecord rec,
        ProgressInfo progress, Action report, Action<string> log, List<string> warnings, CancellationToken ct)
    {
        // Only LiveWithVersions keeps the replaced and deleted copies; plain live mode overwrites
        // and deletes in place.
        bool keepVersions = job.Mode == BackupMode.LiveWithVersions;
        // Null for any storage that is not a LocalStorage, in which case the read-only marking
        // below is skipped.
        var local = storage as LocalStorage;     // für SetReadOnly
        progress.Phase = "Dateien werden gesichert";
        // Totals cover only the changes, so the progress bar measures this run's work, not the
        // whole backup.
        progress.FilesTotal = changes.Count;
        progress.BytesTotal = changes.Sum(c => c.File.Size);

        foreach (var ch in changes)
        {
            ct.ThrowIfCancellationRequested();
            var f = ch.File;
            progress.CurrentFile = f.OriginalPath; report();

            string rel = RelPath.Combine("Live", f.Key);
            string? oldMoved = null;
            var entry = FindEntry(manifest, f.Key);
            try
            {
                // alte Fassung retten
                if (ch.Previous != null && keepVersions && storage.FileExists(rel))
                {
                    oldMoved = RelPath.Combine("Versionen", stamp, f.Key);
                    storage.Move(rel, oldMoved);
                    local?.SetReadOnly(oldMoved);
                }

                // Throws on read, upload or verification errors. A verification mismatch raises
                // BackupException, which the IO-only catch below lets pass, so it aborts the run.
                string hash = CopyFile(f, storage, rel, job.VerifyAfterCopy, progress, report, ct);

                // Manifest aktualisieren
                entry ??= new FileEntry();
                // A version is recorded only when an old copy was actually moved aside, so every
                // version entry has a file under Versionen.
                if (oldMoved != null && ch.Previous != null)
                    AddVersion(job, storage, entry, new VersionRef { Stamp = stamp, FromStamp = ch.Previous.Stamp,
                        Size = ch.Previous.Size, MtimeUtc = ch.Previous.MtimeUtc });
                entry.Size = f.Size; entry.MtimeUtc = f.MtimeUtc;
                entry.Entropy = ch.NewEntropy; entry.Hash = hash; entry.Stamp = stamp; entry.Deleted = false;
                // Clears Archive, because this file now lives as a plain file under Live rather
                // than inside a ZIP.
                entry.DeletedStamp = null; entry.Archive = null;
                SetEntry(manifest, f.Key, entry);

                rec.FilesCopied++; rec.BytesCopied += f.Size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Errors that mean the target itself failed abort the whole run instead of
                // skipping every remaining file one by one.
                if (IsTargetProblem(ex, storage)) throw;          // Ziel voll/weg → Lauf abbrechen, nicht jede Datei einzeln
                // alte Fassung zurückholen, damit der Ziel-Bestand stimmt
                if (oldMoved != null) { try { storage.Move(oldMoved, rel); } catch { } }
                rec.FilesSkipped++;
                string msg = $"Übersprungen: {f.OriginalPath} ({ex.Message})";
                warnings.Add(msg); log("WARNUNG " + msg);
            }
            // Counts skipped files too, so FilesDone reaches FilesTotal at the end of the loop.
            progress.FilesDone++;
        }

        // Gelöschte Dateien: mit Versionen nach Versionen\ verschieben, sonst am Ziel löschen.
        foreach (var key in deleted)
        {
            ct.ThrowIfCancellationRequested();
            string rel = RelPath.Combine("Live", key);
            // Never null: every deleted key came from the manifest's own entries.
            var entry = FindEntry(manifest, key)!;
            try
            {
                // With versions and KeepDeleted the file is moved into the Versionen folder of
                // this stamp and marked deleted with a BeforeDelete version. If it is already gone
                // from Live, only the manifest changes.
                if (keepVersions && job.KeepDeleted)
                {
                    string target = RelPath.Combine("Versionen", stamp, key);
                    if (storage.FileExists(rel)) { storage.Move(rel, target); local?.SetReadOnly(target); }
                    entry.Versions.Add(new VersionRef { Stamp = stamp, FromStamp = entry.Stamp,
                        Size = entry.Size, MtimeUtc = entry.MtimeUtc, BeforeDelete = true });
                    entry.Deleted = true; entry.DeletedStamp = stamp;
                }
                else
                {
                    // Otherwise the stored copy and its manifest entry are both removed, so the
                    // file is gone from the backup.
                    storage.Delete(rel);
                    RemoveEntry(manifest, key);
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // A failed deletion is only a warning and does not count as a skipped file; the
                // entry stays as it was and is retried next run.
                warnings.Add($"Gelöschte Datei konnte nicht verschoben werden: {key} ({ex.Message})");
            }
        }
    }

    /// <summary>
    /// Each run copies every file into a new Voll/stamp folder. Afterwards the manifest's file list
    /// holds only the files copied in this run, so skipped files drop out of it.
    /// </summary>
    private void RunFull(BackupJob job, IStorage storage, Manifest manifest, List<SourceFile> files,
        string stamp, RunRecord rec, ProgressInfo progress, Action report, Action<string> log, List<string> warnings, CancellationToken ct)
    {
        // "Jedes Mal komplett": jeder Lauf vollständig, ohne Versionen
        progress.Phase = "Vollsicherung läuft";
        progress.FilesTotal = files.Count;
        progress.BytesTotal = files.Sum(f => f.Size);
        var newFiles = new Dictionary<string, FileEntry>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in files)
        {
            ct.ThrowIfCancellationRequested();
            progress.CurrentFile = f.OriginalPath; report();
            try
            {
                string hash = CopyFile(f, storage, RelPath.Combine("Voll", stamp, f.Key), job.VerifyAfterCopy, progress, report, ct);
                // Entropy is sampled here for every file, because this mode does not use the
                // change list.
                newFiles[f.Key] = new FileEntry { Size = f.Size, MtimeUtc = f.MtimeUtc, Hash = hash, Stamp = stamp, Entropy = RansomwareGuard.SampleEntropy(f.ReadPath) };
                rec.FilesCopied++; rec.BytesCopied += f.Size;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                // Target errors abort the run; per-file read errors only skip the file.
                if (IsTargetProblem(ex, storage)) throw;
                rec.FilesSkipped++; warnings.Add($"Übersprungen: {f.OriginalPath} ({ex.Message})");
            }
            progress.FilesDone++;
        }
        // Replaces the whole file list. Old full folders are deleted later by retention, not here.
        manifest.Files = newFiles;
    }

    // ------------------------------------------------------------------ Archiv-Betrieb

    private void RunArchive(BackupJob job, IStorage storage, Manifest manifest,
        List<SourceFile> files, List<RansomwareGuard.Change> changes, List<string> deleted, string stamp, RunRecord rec,
        ProgressInfo progress, Action report, Action<string> log, List<string> warnings, CancellationToken ct)
    {
        // Bestehende Archive in den neuen Ordner verlagern, bevor gelesen/gebaut wird.
        MigrateArchiveFolders(storage, manifest, log);
        // Checked after the migration, so the chain is searched in the folders it now lives in.
        var missing = ArchiveChain.Missing(manifest, storage);
        // Fehlende Archive der Kette vergessen – es folgt ein neues Komplett-Archiv.
        if (missing.Count > 0)
        {
            string msg = $"Auf dem Ziel fehlt " + (missing.Count == 1 ? "ein Archiv" : missing.Count + " Archive")
                         + $" der aktuellen Sicherung ({string.Join(", ", missing.Take(5))}" + (missing.Count > 5 ? ", …" : "") + "). "
                         + "Damit wäre keine vollständige Wiederherstellung möglich – es wird jetzt automatisch ein neues Komplett-Archiv erstellt.";
            warnings.Add(msg); log("WARNUNG " + msg);
            // The missing archives are dropped from the manifest, and the forced full archive
            // below starts a new chain.
            ArchiveChain.Forget(manifest, missing);
        }

        // Komplett-Archiv, wenn die Kette unvollständig ist, es noch keines gibt oder das letzte zu alt ist
        var last = manifest.Archives.LastOrDefault(a => a.Full);
        DateTime? lastAt = last == null ? null : ParseStamp(last.Stamp);
        // A full archive is due when the chain had a gap, no full archive exists, its stamp cannot
        // be parsed, or it is at least FullEveryDays old (at least 1 day).
        bool full = missing.Count > 0 || last == null || lastAt == null
                    || (DateTime.Now - lastAt.Value).TotalDays >= Math.Max(1, job.Archive.FullEveryDays);

        var changedKeys = new HashSet<string>(changes.Select(c => c.File.Key), StringComparer.OrdinalIgnoreCase);
        // A full archive packs every scanned file. A change archive packs only the files in the
        // change list.
        var toArchive = full ? files : files.Where(f => changedKeys.Contains(f.Key)).ToList();

        // With nothing changed and nothing deleted no archive is built. FilesCopied stays 0, so
        // Run adds no run stamp.
        if (!full && toArchive.Count == 0 && deleted.Count == 0)
        {
            log("Keine Änderungen – es wird kein neues Archiv angelegt.");
            return;          // RunRecord.FilesCopied = 0
        }

        // With encryption on, an empty password aborts before any temp file or upload is created.
        string password = job.Archive.Encrypt ? _platform.UnprotectSecret(job.Archive.PasswordProtected) : "";
        if (job.Archive.Encrypt && string.IsNullOrEmpty(password))
            throw new BackupException("PASSWORT-LEER", "Verschlüsselung ist eingeschaltet, aber es ist kein Passwort hinterlegt.",
                "Passwort beim Backup unter „ZIP, Aufteilen und Verschlüsselung\" eintragen.");

        // The name depends on stamp, encryption and full/change, and the folder on full/change.
        // The folder is created at the target before parts are uploaded into it.
        string name = ArchiveNames.For(stamp, job.Archive.Encrypt, full);
        string folder = ArchiveNames.Folder(full);
        storage.EnsureDirectory(folder);
        // Kette = Stempel der zugehörigen Komplett-Sicherung
        string chain = full ? stamp : last!.ChainId;

        // Each job gets its own subfolder of the temp directory, so parts of different jobs do not
        // collide.
        string tempDir = Path.Combine(string.IsNullOrWhiteSpace(_settings.TempFolder) ? AppPaths.TempDir : _settings.TempFolder, job.Id);
        Directory.CreateDirectory(tempDir);
        string tempPath = Path.Combine(tempDir, name);

        // The part size is at least 1 MB. Example: SplitSizeMB of 0 gives 1 MB parts, and 100
        // gives 104857600 bytes.
        long splitBytes = Math.Max(1, job.Archive.SplitSizeMB) * 1024L * 1024L;
        var level = ArchiveNames.Level(job.Archive.Compression);

        progress.Phase = (full ? "Komplettes Archiv wird gepackt" : "Änderungen werden gepackt")
                         + (job.Archive.Encrypt ? " und verschlüsselt" : "");
        progress.FilesTotal = toArchive.Count;
        progress.BytesTotal = toArchive.Sum(f => f.Size);
        log($"{(full ? "Komplettes " : "Änderungs-")}Archiv {name}: {toArchive.Count} Dateien.");

        var final = new List<SourceFile>();
        int parts = 0;
        long archiveBytes = 0;
        // Remote storages have no local root; only they get upload progress and a size check on
        // each part.
        bool remote = storage.LocalRoot == null;   // dann Upload-Fortschritt melden und Größe prüfen
        // Jeder fertige Teil wird ans Ziel übertragen und danach aus dem temporären Ordner gelöscht.
        var split = new SplitWriteStream(tempPath, splitBytes, job.Archive.Split, (path, idx) =>
        {
            // Called once per finished part with its temp path and its 1-based index. Each part is
            // uploaded, checked and deleted before the next one is written.
            long len = new FileInfo(path).Length;
            // Saves the packing display, so the upload can take it over and then restore it.
            var paused = (progress.Phase, progress.Stage, progress.BytesDone, progress.BytesTotal, progress.MBps, progress.CurrentFile);
            var uploadSw = Stopwatch.StartNew();
            long sent = 0, lastRep = 0;
            if (remote)
            {
                // The part number is shown only when splitting is on and the part is either not
                // the first or a full-sized one. A single small archive is shown as one upload.
                progress.Phase = job.Archive.Split && (idx > 1 || len >= splitBytes) ? $"Teil {idx} wird hochgeladen" : "Archiv wird hochgeladen";
                progress.Stage = "Hochladen"; progress.BytesDone = 0; progress.BytesTotal = len; progress.MBps = 0;
                progress.CurrentFile = Path.GetFileName(path); _progress?.Invoke(progress);
            }
            try
            {
                using var stream = File.OpenRead(path);
                storage.Upload(stream, RelPath.Combine(folder, Path.GetFileName(path)), !remote ? null : n =>
                {
                    // sent accumulates per part, so BytesDone starts at 0 again for each part.
                    sent += n; progress.BytesDone = sent;
                    // Fortschritt höchstens alle 2 MB melden
                    if (sent - lastRep >= 2097152 || sent >= len)
                    {
                        lastRep = sent;
                        progress.MBps = uploadSw.Elapsed.TotalSeconds > .5 ? sent / 1048576.0 / uploadSw.Elapsed.TotalSeconds : 0;
                        _progress?.Invoke(progress);
                    }
                }, ct);
            }
            finally
            {
                if (remote)
                {
                    (progress.Phase, progress.Stage, progress.BytesDone, progress.BytesTotal, progress.MBps, progress.CurrentFile) = paused;
                    _progress?.Invoke(progress);
                }
            }
            // Größe des Teils am Ziel prüfen, damit ein unvollständiger Upload auffällt.
            if (remote)
            {
                string uploaded = RelPath.Combine(folder, Path.GetFileName(path));
                var before = (progress.Phase, progress.Busy);
                progress.Phase = $"Teil {idx} wird geprüft"; progress.Busy = true; _progress?.Invoke(progress);
                long onStorage;
                try { onStorage = storage.GetSize(uploaded); }
                finally { (progress.Phase, progress.Busy) = before; _progress?.Invoke(progress); }
                // A size mismatch between local part and stored part aborts the run. The catch
                // below then removes this archive's parts from temp and target.
                if (onStorage != len)
                    throw new BackupException("UPLOAD-UNVOLLSTAENDIG",
                        $"Teil {idx} ist nicht vollständig im Speicher angekommen ({Format.Bytes(onStorage)} von {Format.Bytes(len)}).",
                        "Internetverbindung prüfen. Beim nächsten Lauf wird das Archiv neu erstellt.");
                log($"Teil {idx} geprüft: {Format.Bytes(len)} vollständig angekommen.");
            }
            // The temp file is deleted only after a successful upload. parts ends up as the last
            // index seen, which is the number of parts.
            archiveBytes += len; File.Delete(path); parts = idx;
            log($"Teil {idx} hochgeladen: {Path.GetFileName(path)}");
        });

        try
        {
            // With encryption, the ZIP writes into the encryptor, which writes into the split
            // stream. Because leaveOpen is false, disposing the ZipArchive closes the streams
            // beneath it.
            using (var zip = new ZipArchive(
                       job.Archive.Encrypt ? ArchiveCrypto.CreateEncryptor(split, password) : split,
                       ZipArchiveMode.Create, leaveOpen: false))
            {
                foreach (var f in toArchive)
                {
                    ct.ThrowIfCancellationRequested();
                    progress.CurrentFile = f.OriginalPath; report();
                    try
                    {
                        // Opened with wide sharing, so files another program holds open can still
                        // be read.
                        using var src = OpenSource(f.ReadPath);
                        var entry = zip.CreateEntry(f.Key, level);
                        // Clamped through ZipTime, because ZIP cannot store times outside its date
                        // range.
                        entry.LastWriteTime = ZipTime(f.MtimeUtc);
                        using (var dest = entry.Open())
                        {
                            // BytesDone grows with each copied block, and the rate is recomputed
                            // on each report.
                            StreamUtil.Copy(src, dest, n => progress.BytesDone += n, ct);
                            // A file joins final only after its data was copied, and only files in
                            // final are written to the manifest below.
                            final.Add(f); rec.FilesCopied++; rec.BytesCopied += f.Size;
                        }
                    }
                    catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
                    {
                        // Target errors abort; per-file read errors skip the file and keep packing
                        // the rest.
                        if (IsTargetProblem(ex, storage)) throw;
                        rec.FilesSkipped++; warnings.Add($"Übersprungen: {f.OriginalPath} ({ex.Message})");
                    }
                    progress.FilesDone++;
                }

                // Protokoll im Archiv
                using (var writer = new StreamWriter(zip.CreateEntry("_biubackup/inhalt.txt").Open()))
                {
                    // Every archive carries a text entry naming it, the job, the machine and the
                    // stamp, followed by the keys deleted since the last run. Deletions are not
                    // stored in the ZIP in any other form.
                    writer.WriteLine("DALNOZO-Backup Archiv " + name);
                    writer.WriteLine($"Auftrag: {job.Name}  PC: {_platform.MachineName}  Stand: {stamp}  {(full ? "KOMPLETT" : "NUR ÄNDERUNGEN")}");
                    writer.WriteLine(); writer.WriteLine("Seit dem letzten Lauf gelöscht:");
                    foreach (var d in deleted) writer.WriteLine("  " + d);
                }
            }
        }
        catch
        {
            // Begonnene Archivteile im temporären Ordner und am Ziel entfernen.
            try { foreach (var p in Directory.EnumerateFiles(tempDir, Path.GetFileName(tempPath) + "*")) File.Delete(p); } catch { }
            // Removes every target file in the archive folder whose name starts with this
            // archive's name, so a broken archive leaves no partial parts. The original exception
            // is then rethrown.
            try { foreach (var n in storage.ListFiles(folder).Where(n => n.StartsWith(name))) storage.Delete(RelPath.Combine(folder, n)); } catch { }
            throw;
        }

        // Recorded before the manifest update; BuildSummary mentions parts only when there is more
        // than one.
        rec.ArchiveParts = parts;

        // Manifest verbuchen
        foreach (var f in final)
        {
            // Null for a file that is packed only because this is a full archive and it did not
            // change.
            var ch = changes.FirstOrDefault(x => string.Equals(x.File.Key, f.Key, StringComparison.OrdinalIgnoreCase));
            var entry = FindEntry(manifest, f.Key) ?? new FileEntry();
            bool wasInArchive = entry.Archive != null && !entry.Deleted;
            // For a changed file that lived in an earlier archive, a version records the older
            // archive and its stamp before the entry is pointed at the new archive.
            if (ch?.Previous != null && wasInArchive)
                AddVersion(job, storage, entry, new VersionRef { Stamp = stamp, FromStamp = entry.Stamp, Size = entry.Size,
                    MtimeUtc = entry.MtimeUtc, Archive = entry.Archive });
            // Changed files, files not yet in any archive and every file in a full run point at
            // the new archive. Only changed or stamp-less entries get the new stamp, so unchanged
            // files keep the stamp of their last change.
            if (ch != null || entry.Archive == null || full) { entry.Stamp = ch != null || entry.Stamp == "" ? stamp : entry.Stamp; entry.Archive = name; }
            entry.Size = f.Size; entry.MtimeUtc = f.MtimeUtc; entry.Deleted = false; entry.DeletedStamp = null;
            if (ch != null) entry.Entropy = ch.NewEntropy;
            SetEntry(manifest, f.Key, entry);
        }
        foreach (var d in deleted)
        {
            // Never null: deleted keys come from the manifest.
            var entry = FindEntry(manifest, d)!;
            // With KeepDeleted the entry stays, marked deleted, with a BeforeDelete version
            // pointing at the archive that still holds it. Otherwise the entry is dropped.
            if (job.KeepDeleted)
            {
                entry.Versions.Add(new VersionRef { Stamp = stamp, FromStamp = entry.Stamp, Size = entry.Size,
                    MtimeUtc = entry.MtimeUtc, Archive = entry.Archive, BeforeDelete = true });
                entry.Deleted = true; entry.DeletedStamp = stamp;
            }
            else RemoveEntry(manifest, d);
        }

        // Appended last. Later runs use the last full entry in this list to decide on full
        // archives and to continue its chain.
        manifest.Archives.Add(new ArchiveInfo { Name = name, Stamp = stamp, Full = full, ChainId = chain,
            Parts = parts, Bytes = archiveBytes, Files = final.Count, Encrypted = job.Archive.Encrypt, Folder = folder });

        log($"Archiv fertig: {parts} Teil(e), {Format.Bytes(archiveBytes)}.");
    }

    // ------------------------------------------------------------------ Dateioperationen

    /// <summary>Quelldatei lesen, auch wenn ein anderes Programm sie gerade geöffnet hat.</summary>
    private static FileStream OpenSource(string path) =>
        new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024);

    /// <summary>
    /// Datei kopieren; der SHA-256-Hash entsteht beim Lesen der Quelle. Prüfung: bei lokalen Zielen
    /// wird die Kopie zurückgelesen und verglichen, bei entfernten Zielen die Größe geprüft.
    /// </summary>
    private static string CopyFile(SourceFile f, IStorage storage, string rel, bool verify,
        ProgressInfo progress, Action report, CancellationToken ct)
    {
        // The hash is computed from the bytes that flow through the wrapper during upload, so the
        // source is read only once.
        using var src = OpenSource(f.ReadPath);
        using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        using var stream = new HashingReadStream(src, hash);

        long last = 0;
        storage.Upload(stream, rel, n =>
        {
            progress.BytesDone += n;
            // Reports at most every 8 MB within one copy; BytesDone itself keeps growing across
            // files.
            if (progress.BytesDone - last > 8 * 1048576) { last = progress.BytesDone; report(); }
        }, ct);

        // This is the SHA-256 of the source bytes as read, in upper-case hex, and is stored as the
        // entry's Hash.
        string resultHash = Convert.ToHexString(hash.GetHashAndReset());

        if (verify)
        {
            // Local targets read the whole copy back and compare hashes. Remote targets only
            // compare the stored size with the bytes sent, or with EncryptedStorage.StoredLength
            // when the wrapper encrypts.
            if (storage.LocalRoot != null)
            {
                using var copy = storage.OpenRead(rel);
                if (!string.Equals(Convert.ToHexString(SHA256.HashData(copy)), resultHash, StringComparison.OrdinalIgnoreCase))
                    throw new BackupException("PRUEFUNG",
                        "Die Kopie von " + f.OriginalPath + " stimmt nicht mit dem Original überein.",
                        "Der Ziel-Datenträger ist möglicherweise defekt. Bitte prüfen (z. B. mit chkdsk) und erneut sichern.");
            }
            else if (storage.GetSize(rel) != (storage is EncryptedStorage ? EncryptedStorage.StoredLength(stream.BytesRead) : stream.BytesRead))
                throw new BackupException("PRUEFUNG",
                    "Die hochgeladene Datei " + f.OriginalPath + " ist unvollständig.",
                    "Verbindung zum Server prüfen und erneut sichern.");
        }
        return resultHash;
    }

    private static bool IsTargetProblem(Exception ex, IStorage storage)
    {
        // Checks the low 16 bits of HResult. For errors built from a Windows error code this is
        // the code itself, which the comments below name.
        int code = ex.HResult & 0xFFFF;
        return code is 21 /*not ready*/ or 39 /*disk full*/ or 53 /*bad net path*/
            or 59 /*unexpected network error*/ or 64 /*net name deleted*/ or 67 /*bad net name*/
            or 112 /*disk full*/ or 121 /*timeout*/
            or 1231 /*network unreachable*/ or 1232 /*host unreachable*/ or 1236 /*connection aborted*/;
    }

    // ------------------------------------------------------------------ Manifest-Helfer

    /// <summary>Eintrag suchen, notfalls ohne Beachtung der Groß-/Kleinschreibung.</summary>
    private static FileEntry? FindEntry(Manifest m, string key)
    {
        // Exact lookup first; if the dictionary compares case-sensitively, a slower scan then
        // finds a key that differs only in case.
        if (m.Files.TryGetValue(key, out var e)) return e;
        foreach (var kv in m.Files) if (string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)) return kv.Value;
        return null;
    }

    private static void SetEntry(Manifest m, string key, FileEntry e)
    {
        // Removes an existing key that differs only in case before storing. Example: storing
        // docs/a.txt removes Docs/a.txt, so one file never has two entries.
        string? old = m.Files.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase) && k != key);
        if (old != null) m.Files.Remove(old);
        m.Files[key] = e;
    }

    private static void RemoveEntry(Manifest m, string key)
    {
        // Removes the first key that matches without regard to case.
        string? old = m.Files.Keys.FirstOrDefault(x => string.Equals(x, key, StringComparison.OrdinalIgnoreCase));
        if (old != null) m.Files.Remove(old);
    }

    private static void AddVersion(BackupJob job, IStorage storage, FileEntry entry, VersionRef v)
    {
        entry.Versions.Add(v);
    }

    // ------------------------------------------------------------------ Inhaltsverzeichnis am Ziel

    /// <summary>
    /// Lesbare Erklärung am Ziel. Steht im Stammordner, damit sie sofort sichtbar ist, wenn das
    /// Ziel ein normaler Datenträger ist und jemand ihn im Explorer öffnet.
    /// </summary>
    private void WriteReadme(BackupJob job, IStorage storage, Manifest m)
    {
        // Shows a stamp as day.month.year hours:minutes; a stamp that cannot be parsed is shown as
        // it is.
        string When(string stamp)
        {
            var d = ParseStamp(stamp);
            return d?.ToString("dd.MM.yyyy HH:mm") ?? stamp;
        }

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"DALNOZO-Backup – Sicherung „{job.Name}“ von {_platform.MachineName}");
        sb.AppendLine($"Stand: {DateTime.Now:dd.MM.yyyy HH:mm}");
        // A row of 70 equals signs underlines the heading, followed by a blank line.
        sb.AppendLine(new string('=', 70)).AppendLine();

        // Uses the manifest's mode, which Run has already set to the job's current setting.
        if (m.ArchiveMode)
        {
            sb.AppendLine("Diese Sicherung besteht aus ZIP-Archiven (große Archive sind in Teile .001, .002 … aufgeteilt –");
            sb.AppendLine("zum Öffnen alle Teile im selben Ordner lassen und die .001 öffnen).").AppendLine();
            sb.AppendLine("  Archive\\Komplett\\     Komplett_<Datum>.zip    ALLE Dateien zum Zeitpunkt <Datum>.");
            sb.AppendLine("                                                   Für sich allein vollständig.");
            sb.AppendLine("  Archive\\Aenderungen\\  Aenderung_<Datum>.zip   NUR die Dateien, die sich seit dem vorherigen");
            sb.AppendLine("                                                   Lauf geändert haben.").AppendLine();
            sb.AppendLine("Neuester Stand = das neueste Komplett-Archiv + alle Änderungs-Archive danach (in Datums-");
            sb.AppendLine("reihenfolge auspacken, neuere Dateien überschreiben ältere). Am einfachsten: mit DALNOZO-Backup");
            sb.AppendLine("unter „Wiederherstellen › Sicherung von anderem PC öffnen“ diesen Ordner wählen.").AppendLine();
            // The encryption note appears as soon as any archive in the manifest is encrypted.
            if (m.Archives.Any(a => a.Encrypted))
                sb.AppendLine("Die Archive sind verschlüsselt (.biuenc) und lassen sich nur mit DALNOZO-Backup und dem Passwort öffnen.").AppendLine();

            // ChainId is the stamp of the chain's full archive, so ordinal key order lists chains
            // from oldest to newest. Within a chain, stamps sort the same way.
            foreach (var chain in m.Archives.GroupBy(a => a.ChainId).OrderBy(g => g.Key))
            {
                var list = chain.OrderBy(a => a.Stamp, StringComparer.Ordinal).ToList();
                sb.AppendLine($"Kette ab {When(list[0].Stamp)}:");
                foreach (var a in list)
                    sb.AppendLine($"  {(a.Full ? "KOMPLETT " : "Änderung ")} {When(a.Stamp),-17} {a.Folder.Replace('/', '\\')}\\{a.Name}{(a.Parts > 1 ? $" (.001 – .{a.Parts:000})" : "")}  {Format.Bytes(a.Bytes)}, {a.Files} Datei(en)");
                sb.AppendLine();
            }
        }
        else
        {
            // Non-archive modes share one layout description; the Versionen and full-folder lines
            // are added only for their mode.
            sb.AppendLine("  Live\\        der AKTUELLE Stand aller gesicherten Dateien – ganz normale Dateien und Ordner.");
            sb.AppendLine("               Zum Wiederherstellen einfach herauskopieren.");
            if (job.Mode == BackupMode.LiveWithVersions)
                sb.AppendLine("  Versionen\\   ÄLTERE Fassungen: Versionen\\<Datum>\\… enthält die Dateien, wie sie VOR der Änderung")
                  .AppendLine("               an diesem Tag aussahen (auch gelöschte Dateien).");
            if (job.Mode == BackupMode.FullEachTime)
                sb.AppendLine("  <Datum>\\     jeder Lauf als eigener, vollständiger Ordner.");
            sb.AppendLine().AppendLine("Live und Versionen hängen nicht voneinander ab – jede Datei ist für sich lesbar.");
        }

        // Names the manifest folder, so people opening the target do not delete it.
        sb.AppendLine().AppendLine("_biubackup\\   Inhaltsverzeichnis für DALNOZO-Backup – bitte nicht löschen.");
        sb.AppendLine().AppendLine("Hilfe: Musterservice · 01234 / 567890 · service@musterservice.example");

        // UTF-8 mit BOM und CRLF, damit der Windows-Editor Umlaute und Zeilenumbrüche richtig zeigt.
        var bytes = new System.Text.UTF8Encoding(true).GetBytes(
            sb.ToString().Replace("\r\n", "\n").Replace("\n", "\r\n"));
        // The BOM and CRLF conversion are already applied, so the stored bytes are the final text.
        using var ms = new MemoryStream(bytes);
        // Uses no cancellation token, so a requested cancel cannot interrupt writing the readme;
        // errors are caught and logged in Run.
        storage.Upload(ms, "LIESMICH.txt", null, CancellationToken.None);
    }

    // ------------------------------------------------------------------ Alte Versionen aufräumen

    private void ApplyRetention(BackupJob job, IStorage storage, Manifest manifest, Action<string> log)
    {
        // A value of 0 or less turns off age-based removal. In archive and full modes nothing is
        // then removed by age.
        int keepDays = job.VersionRetentionDays;
        var now = DateTime.Now;

        if (job.Archive.Enabled)
        {
            // Archive mode with no age limit skips pruning entirely, including removal of empty
            // deleted entries.
            if (keepDays <= 0) return;
            // Ältere Ketten entfernen, wenn ihr JÜNGSTES Archiv älter als die Aufbewahrungszeit ist
            // und keine aktuelle Datei mehr auf eines ihrer Archive verweist.
            var chains = manifest.Archives.GroupBy(a => a.ChainId).OrderBy(g => g.Key).ToList();
            // The last chain in stamp order, the newest, is never removed, so at least one
            // restorable chain stays.
            for (int i = 0; i < chains.Count - 1; i++)          // die jüngste Kette immer behalten
            {
                // A chain's age is the time of its newest archive. An unparseable stamp counts as
                // now, which keeps that chain.
                DateTime lastRun = chains[i].Max(a => ParseStamp(a.Stamp) ?? now);
                if ((now - lastRun).TotalDays <= keepDays) continue;
                var names = chains[i].Select(a => a.Name).ToHashSet();
                // A chain is kept while any live entry still points at one of its archives, since
                // removing it would lose current data.
                if (manifest.Files.Values.Any(e => !e.Deleted && e.Archive != null && names.Contains(e.Archive))) continue;
                // Deletes every file in the chain's folders whose name starts with one of its
                // archive names, which also catches split parts.
                foreach (var folder in chains[i].Select(a => a.Folder).Distinct())
                    foreach (var file in storage.ListFiles(folder).ToList())
                        if (names.Any(n => file.StartsWith(n, StringComparison.Ordinal)))
                            storage.Delete(RelPath.Combine(folder, file));
                manifest.Archives.RemoveAll(a => names.Contains(a.Name));
                // Drops versions that pointed into the removed archives, so no version refers to a
                // file that no longer exists.
                foreach (var e in manifest.Files.Values) e.Versions.RemoveAll(v => v.Archive != null && names.Contains(v.Archive));
                log($"Alte Archiv-Kette entfernt ({names.Count} Archive).");
            }
            DropEmptyDeleted(manifest);
            return;
        }

        // Full mode works from the Voll subfolders at the target rather than from the manifest.
        if (job.Mode == BackupMode.FullEachTime)
        {
            // Vollsicherungsordner älter als N Tage entfernen (ein letzter immer behalten)
            var fulls = storage.ListDirectories("Voll").Select(d => new { d, at = ParseStamp(d) })
                               .Where(x => x.at != null).OrderBy(x => x.at).ToList();
            // The newest full folder is always kept. Only older folders whose stamps parse and are
            // more than keepDays old are deleted.
            foreach (var x in fulls.Take(Math.Max(0, fulls.Count - 1)))   // den letzten immer behalten
                if (keepDays > 0 && (now - x.at!.Value).TotalDays > keepDays)
                { storage.DeleteDirectory(RelPath.Combine("Voll", x.d)); log("Alte Vollsicherung " + x.d + " entfernt."); }
            return;
        }

        // Live-Betrieb: Versionen entfernen
        var removedStamps = new HashSet<string>();
        // Whole Versionen/stamp folders older than keepDays are deleted, and their stamps are
        // collected so the manifest can be updated below.
        if (keepDays > 0)
        {
            foreach (var d in storage.ListDirectories("Versionen").ToList())
            {
                var at = ParseStamp(d);
                // Folders whose names are not stamps are left alone.
                if (at != null && (now - at.Value).TotalDays > keepDays)
                {
                    storage.DeleteDirectory(RelPath.Combine("Versionen", d));
                    removedStamps.Add(d);
                }
            }
            if (removedStamps.Count > 0) log($"{removedStamps.Count} alte Versionsordner entfernt (älter als {keepDays} Tage).");
        }
        // Removes every version whose stamp folder was deleted, so the manifest matches the
        // target.
        foreach (var e in manifest.Files.Values)
            e.Versions.RemoveAll(v => removedStamps.Contains(v.Stamp));

        // maximale Versionen je Datei
        if (job.MaxVersionsPerFile > 0)
        {
            // Versions are removed from the front of the list, the oldest appended, until at most
            // MaxVersionsPerFile remain.
            foreach (var (key, entry) in manifest.Files)
                while (entry.Versions.Count > job.MaxVersionsPerFile)
                {
                    var v = entry.Versions[0];
                    entry.Versions.RemoveAt(0);
                    // Versions stored inside archives have no separate file; only their manifest
                    // reference is removed.
                    if (v.Archive == null)
                    {
                        // Delete errors are ignored; the version is already gone from the
                        // manifest.
                        try { storage.Delete(RelPath.Combine("Versionen", v.Stamp, key)); } catch { }
                    }
                }
        }
        // Afterwards, deleted entries left without any version are forgotten entirely.
        DropEmptyDeleted(manifest);
    }

    /// <summary>Gelöschte Einträge ohne Versionen vollständig vergessen.</summary>
    private static void DropEmptyDeleted(Manifest m)
    {
        // The keys are collected into a list first, because the dictionary cannot be changed while
        // it is being enumerated.
        foreach (var k in m.Files.Where(kv => kv.Value.Deleted && kv.Value.Versions.Count == 0).Select(kv => kv.Key).ToList())
            m.Files.Remove(k);
    }

    // ------------------------------------------------------------------ Sonstiges

    private static void RunCommand(string cmd, string when, Action<string> log, List<string> warnings)
    {
        // An empty or whitespace command does nothing and adds no warning.
        if (string.IsNullOrWhiteSpace(cmd)) return;
        try
        {
            // The command line is handed to cmd.exe /c on Windows and to /bin/sh -c elsewhere, as
            // one argument, so the shell parses it.
            var psi = new ProcessStartInfo(OperatingSystem.IsWindows() ? "cmd.exe" : "/bin/sh")
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
            };
            if (OperatingSystem.IsWindows()) { psi.ArgumentList.Add("/c"); psi.ArgumentList.Add(cmd); }
            else { psi.ArgumentList.Add("-c"); psi.ArgumentList.Add(cmd); }
            using var p = Process.Start(psi)!;
            // Both streams are read at the same time while waiting, so neither pipe fills up and
            // the time limit counts from the start.
            var stdout = p.StandardOutput.ReadToEndAsync();
            // Both reads start before waiting, so neither output buffer can fill and block the
            // process.
            var stderr = p.StandardError.ReadToEndAsync();
            // The limit is 1800000 ms, which is 30 minutes. On timeout the whole process tree is
            // killed, only a warning is added, and the backup continues.
            if (!p.WaitForExit(1800_000)) { p.Kill(true); warnings.Add($"Befehl {when} hat zu lange gedauert und wurde beendet."); return; }
            // Safe to read after exit: both reads finish once the process closes its output
            // streams. Standard output comes first, then standard error.
            string output = stdout.Result + stderr.Result;
            log($"Befehl {when} beendet (Code {p.ExitCode}). {output.Trim()}");
            // A non-zero exit code only adds a warning and does not stop the backup.
            if (p.ExitCode != 0) warnings.Add($"Befehl {when} meldete Fehlercode {p.ExitCode}.");
        }
        catch (Exception ex) { warnings.Add($"Befehl {when} konnte nicht gestartet werden: {ex.Message}"); }
    }

    /// <summary>ZIP-Zeitstempel dürfen nicht älter als 1980 sein, sonst bricht Create mit einer Ausnahme ab.</summary>
    public static DateTimeOffset ZipTime(DateTime mtimeUtc)
    {
        try
        {
            // The UTC time is turned into a local-time offset before clamping, so the limits are
            // compared in the same offset.
            var dto = new DateTimeOffset(DateTime.SpecifyKind(mtimeUtc, DateTimeKind.Utc)).ToLocalTime();
            var min = new DateTimeOffset(1980, 1, 2, 0, 0, 0, dto.Offset);
            var max = new DateTimeOffset(2107, 12, 30, 0, 0, 0, dto.Offset);
            // Times before the lower bound become the lower bound, and times after the upper bound
            // become the upper bound.
            return dto < min ? min : dto > max ? max : dto;
        }
        catch { return new DateTimeOffset(1980, 1, 1, 12, 0, 0, TimeSpan.Zero); }
    }

    /// <summary>Zeile für den Verlauf.</summary>
    public static string BuildSummary(RunRecord r)
    {
        var parts = new List<string>();
        // Copied files and deleted files decide the main text; a run with neither reads as no
        // changes.
        if (r.FilesCopied == 0 && r.FilesDeleted == 0) parts.Add("Keine Änderungen");
        else
        {
            // N0 formats with the thousands separator of the current culture.
            parts.Add($"{r.FilesCopied:N0} Datei(en) gesichert");
            if (r.FilesDeleted > 0) parts.Add($"{r.FilesDeleted:N0} gelöscht");
            parts.Add(Format.Bytes(r.BytesCopied));
        }
        // Parts are mentioned only when there is more than one.
        if (r.ArchiveParts > 1) parts.Add($"{r.ArchiveParts} ZIP-Teile");
        if (r.FilesSkipped > 0) parts.Add($"{r.FilesSkipped} übersprungen");
        // The duration always comes last, so every summary ends with the run's length.
        parts.Add(Format.Duration(r.Duration));
        return string.Join(" · ", parts);
    }

    /// <summary>Schlüssel mit Schrägstrichen, ohne führende/abschließende Trenner.</summary>
    internal static string NormalizeKey(string k) => k.Replace('\\', '/').Trim('/');

    /// <summary>Liest Quelle und schreibt gleichzeitig einen Hash mit.</summary>
    private sealed class HashingReadStream : Stream
    {
        /// <summary>
        /// The underlying source stream. This wrapper does not dispose it; CopyFile disposes it
        /// separately.
        /// </summary>
        private readonly Stream _inner;
        private readonly IncrementalHash _hash;
        /// <summary>
        /// Counts only the bytes actually returned by Read. CopyFile compares this count with the
        /// stored size during verification.
        /// </summary>
        public long BytesRead { get; private set; }

        public HashingReadStream(Stream inner, IncrementalHash hash)
        {
            _inner = inner;
            _hash = hash;
        }

        /// <summary>
        /// Hashes exactly the bytes handed out, in order. A read returning 0 signals the end and
        /// changes nothing.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _inner.Read(buffer, offset, count);
            if (n > 0) { _hash.AppendData(buffer, offset, n); BytesRead += n; }
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        /// <summary>
        /// Reports the source length, so an uploader can know the total size ahead of time.
        /// </summary>
        public override long Length => _inner.Length;
        /// <summary>
        /// Position follows BytesRead and cannot be set. Together with the seek that is not
        /// supported, this forces one sequential pass, which keeps the hash in step with the data.
        /// </summary>
        public override long Position { get => BytesRead; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
    }
}
