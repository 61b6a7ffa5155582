/*
 * Schedules backup jobs and runs them for the service. A 20-second Tick turns schedules, USB
 * plug-ins, Windows starts, catch-ups and chained jobs into entries of a shared queue. WorkerLoop
 * feeds those entries to JobRunner, with MaxParallelJobs capping how many run at once. Jobs whose
 * USB disk or allowed network is missing are parked in wait tables; DiskTick and NetTick release
 * them later, and the tray collects prompts, notes and actions by polling. PollLoop carries
 * progress to the website and runs its commands. Runner events fill the progress, live and watch
 * tables. RunAsync must be called once after construction to start all loops.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using TalriZa.Core;

namespace TalriZa.Service;

/// <summary>Plant Backups nach dem Zeitplan und führt sie aus. Alle Jobs starten parallel – begrenzt durch MaxParallelJobs.</summary>
public sealed class Orchestrator
{
    /// <summary>
    /// Components built once in the constructor and shared by all loops; current values are always
    /// read through Config.Current and State.Get rather than cached.
    /// </summary>
    public ConfigStore Config { get; }
    public StateStore State { get; }
    public RunLog Log { get; }
    public IPlatform Platform { get; }
    public WatchdogClient Watchdog { get; }
    public JobRunner Runner { get; }
    public LicenseManager License { get; }
    /// <summary>
    /// Progress of the one consistency check that may run at a time. StartCheck creates it, the
    /// checker's callback writes Phase, Done and Total, and PauseCheck cancels Cts so the checker
    /// stops and leaves a cursor to resume from.
    /// </summary>
    public sealed class CheckRun
    {
        public string JobId = "", JobName = "";
        public bool Manual;
        public string Phase = "Startet";
        public long Done, Total;
        public DateTime StartedUtc = DateTime.UtcNow;
        /// <summary>
        /// Disposed in StartCheck's finally block once the check task ends, so it must not be
        /// cancelled after _check has gone back to null.
        /// </summary>
        public CancellationTokenSource Cts = new();
    }
    /// <summary>
    /// Latest progress per running job, keyed by job id. WorkerLoop seeds it with phase "Startet"
    /// and runner Progress events then overwrite it. It is removed on finish. Its keys also decide
    /// which jobs UpdateBandwidth considers.
    /// </summary>
    private readonly ConcurrentDictionary<string, ProgressInfo> _progress = new();
    /// <summary>
    /// Cancellation source per running job. IsRunning reports membership, WorkerLoop compares its
    /// count with MaxParallelJobs, and the entry is removed in the worker task's finally block.
    /// </summary>
    private readonly ConcurrentDictionary<string, CancellationTokenSource> _running = new();
    /// <summary>
    /// Filled by Runner.Started and cleared in OnFinished; LiveTiming reads the start time from
    /// here for the watchdog reports.
    /// </summary>
    private readonly ConcurrentDictionary<string, RunRecord> _live = new();           // laufende Jobs (Startzeit für die Anzeige)
    /// <summary>Name des Desktop-Symbols für den Einrichtungs-Assistenten.</summary>
    public const string SetupLinkName = "Backup einrichten.lnk";
    /// <summary>
    /// DiskAnswer "now" backdates WrongSinceUtc by this many seconds so the countdown counts as
    /// already expired.
    /// </summary>
    public const int WrongDiskSeconds = 60;                    // Countdown im Hinweis „Falsche Platte“
    /// <summary>
    /// Jobs waiting for their USB disk, keyed by job id. The dictionary itself is the lock, because
    /// DiskTick, DiskAnswer, DiskPrompts and WorkerLoop reach it from different threads.
    /// </summary>
    private readonly Dictionary<string, DiskWait> _waitingDisk = new();
    /// <summary>
    /// Pending starts in FIFO order. Enqueue skips ids that are already queued or running, and
    /// WorkerLoop checks again on dequeue.
    /// </summary>
    private readonly ConcurrentQueue<(string JobId, bool Manual, bool CatchUp)> _queue = new();
    /// <summary>
    /// Requests for the tray program, such as writing transfer settings; the tray drains them
    /// through TakeTrayActions.
    /// </summary>
    private readonly ConcurrentQueue<TrayAction> _trayActions = new();
    /// <summary>
    /// Expired entries are only deleted lazily inside DiskPrompts.
    /// </summary>
    private readonly Dictionary<string, (DateTime UtcUntil, string Name, bool Manual)> _diskFound = new();    // JobId → Platte erkannt, Backup startet gleich (10 s Anzeige)
    /// <summary>
    /// Wait-time log lines per job. DiskTick stores them when a wait ends, and the run collects
    /// them exactly once through TakePreLog.
    /// </summary>
    private readonly ConcurrentDictionary<string, List<string>> _preLog = new();
    /// <summary>
    /// WorkerLoop removes the id when it dequeues that job, so the skip covers a single start only.
    /// </summary>
    private readonly HashSet<string> _skipDiskPrompt = new();                                                // JobId → diesmal nicht mehr auf die Platte warten (Frist abgelaufen)
    /// <summary>
    /// Notifications shown by the tray; TakeTrayNotes drains the whole queue at once.
    /// </summary>
    private readonly ConcurrentQueue<TrayNote> _trayNotes = new();
    /// <summary>
    /// One watcher per protected source folder; RebuildWatchers disposes and recreates them on
    /// every configuration change.
    /// </summary>
    private readonly List<FileSystemWatcher> _watchers = new();
    /// <summary>
    /// USB jobs whose drive was present at the previous Tick; comparing with the current state
    /// finds the moment a disk is plugged in or pulled.
    /// </summary>
    private readonly HashSet<string> _usbPresent = new();
    /// <summary>
    /// Setting _lastHeartbeat to MinValue elsewhere forces a heartbeat on the next Tick;
    /// _lastHoneypotAlarm throttles honeypot alarms to one per 30 minutes.
    /// </summary>
    private DateTime _lastHeartbeat = DateTime.MinValue, _lastHoneypotAlarm = DateTime.MinValue, _lastCleanup = DateTime.MinValue;
    private readonly object _honeypotLock = new();
    // Konsistenz-Prüfung (eine zur Zeit, nur im Leerlauf, wird bei Backup-Start abgebrochen)
    private volatile CheckRun? _check;
    /// <summary>
    /// Earliest time the next check may be tried for a job: 30 minutes later when its USB disk is
    /// missing, one hour later after a failed check.
    /// </summary>
    private readonly ConcurrentDictionary<string, DateTime> _checkRetryAfter = new();
    /// <summary>
    /// MinValue makes the first Tick read disk health at once. After that it is six hours ahead,
    /// and a freshly plugged USB disk pulls it forward to one minute.
    /// </summary>
    private DateTime _nextDiskCheck = DateTime.MinValue;
    /// <summary>
    /// 1 while CheckDisksAsync reads disks, switched with Interlocked so only one read runs at a
    /// time.
    /// </summary>
    private int _diskCheckRunning;
    private readonly object _diskLock = new();
    /// <summary>
    /// One-shot route for the tray window, handed out once through TakeNavigate.
    /// </summary>
    private string _navigate = "";
    /// <summary>
    /// Speed limit in MB/s chosen when starting a job. It replaces the computed limit in
    /// UpdateBandwidth and SpeedOf, and it is dropped when the job finishes.
    /// </summary>
    private readonly ConcurrentDictionary<string, int> _speed = new();
    private readonly object _desktopLock = new();
    /// <summary>
    /// Power action ("sleep", "hibernate", "shutdown") requested together with a manual start.
    /// OnFinished applies it unless the run was cancelled.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> _manualAfter = new();
    /// <summary>
    /// Background tasks by id. Entries finished more than 24 hours ago are pruned whenever
    /// StartTask runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskState> _tasks = new();
    /// <summary>
    /// Starts empty. PollSoon releases it only when its count is zero, so at most one early wake-up
    /// is pending for PollLoop.
    /// </summary>
    private readonly SemaphoreSlim _pollSignal = new(0);
    /// <summary>
    /// Local dates (yyyy-MM-dd) on which the trial and blocked-license notes were already queued,
    /// limiting each to once per day.
    /// </summary>
    private string _licenseNoteDay = "", _licenseBlockedNoteDay = "";
    /// <summary>
    /// License state at the previous LicenseTick. It is null on the first tick, so no change note
    /// is raised at service start.
    /// </summary>
    private LicenseState? _lastLicenseState;
    /// <summary>
    /// Left at its default, so the first UpdateTick checks for updates at once.
    /// </summary>
    private DateTime _nextUpdateCheckUtc;
    private string _updateNotified = "";
    /// <summary>
    /// Local date on which the nightly forced update check already happened.
    /// </summary>
    private string _nightChecked = "";
    /// <summary>
    /// Earliest time for the next automatic install attempt, pushed 30 minutes ahead before each
    /// attempt.
    /// </summary>
    private DateTime _nextAutoInstallUtc;
    /// <summary>
    /// 1 while an update check task runs; CompareExchange keeps checks from overlapping.
    /// </summary>
    private int _updateCheckRunning;
    /// <summary>
    /// Set when a scheduled job starts within 10 minutes of a wake. While it is set, OnFinished
    /// turns a job's AfterAction into a pending power action. It is cleared once nothing is pending
    /// or queued.
    /// </summary>
    private bool _wokeSession;
    /// <summary>
    /// Strongest pending power action, or "" when none is pending; Stronger merges new requests
    /// into it.
    /// </summary>
    private string _pendingPower = "";
    /// <summary>
    /// End of the power countdown. It is null until the countdown starts, and it is reset whenever
    /// jobs run or wait in the queue.
    /// </summary>
    private DateTime? _powerDeadlineUtc;
    /// <summary>
    /// Fresh 8-character id for each countdown, so the tray can tell one announcement from the
    /// next.
    /// </summary>
    private string _powerId = "";
    /// <summary>
    /// Wall clock and awake milliseconds at the previous PowerTick; -1 means no sample yet, so the
    /// first tick cannot report a wake.
    /// </summary>
    private DateTime _lastTickWall;
    private long _lastTickAwake = -1;
    private DateTime _lastResumeUtc;
    /// <summary>
    /// Sleep-prevention handle held around wake-to-run slots, and released only when no job is
    /// running.
    /// </summary>
    private IDisposable? _awakeHold;
    /// <summary>
    /// Last time wake timers were checked in the power options; repeated at most every six hours.
    /// </summary>
    private DateTime _wakeAllowedChecked;
    /// <summary>
    /// Seconds between the last job finishing and the power action running.
    /// </summary>
    public const int PowerCountdownSeconds = 120;

    public CheckRun? CurrentCheck => _check;
    /// <summary>
    /// JSON file in the data root that keeps the last disk-health result across service restarts.
    /// </summary>
    private static string DiskHealthFile => Path.Combine(AppPaths.DataRoot, "platten-gesundheit.json");
    public DiskHealthState DiskHealth { get; private set; } = new();
    public AlarmInfo? Alarm { get; private set; }
    public DateTime StartedUtc { get; }
    public Updater Updater { get; private set; }
    public TaskState? UpdateTask { get; private set; }
    public IReadOnlyDictionary<string, ProgressInfo> Progress => _progress;

    /// <summary>
    /// Creates the stores, hands the platform and delegates to the storage, watchdog, license,
    /// runner and updater components, and subscribes to configuration changes. It then backfills
    /// missing history and synchronises desktop shortcuts on the calling thread. The loops only
    /// start in RunAsync.
    /// </summary>
    public Orchestrator(IPlatform platform)
    {
        AppPaths.Ensure();
        Platform = platform;
        StartedUtc = DateTime.UtcNow;
        Config = new ConfigStore();
        State = new StateStore();
        Log = new RunLog();
        // Static settings for the storage target: the platform plus a delegate yielding site URL,
        // id and key, all empty while no server is configured.
        DalnozoStorage.Platform = platform;
        DalnozoStorage.Identity = WebsiteLink;
        // The watchdog pulls live timing, acknowledgement, license, disk-health and job state
        // through these delegates whenever it builds a report.
        Watchdog = new WatchdogClient(WebConfig, platform)
        { LiveOf = LiveTiming, AcknowledgedOf = IsAcknowledged, LicenseReport = LicenseReport, DiskReport = DiskHealthReport, StateOf = JobStateOf };
        Watchdog.DeletedOnServer += ServerDeleted;
        License = new LicenseManager(platform, AdminConfig, WatchdogIdentity);
        // The runner asks back for user activity, the disk-wait log, a per-job speed and the
        // pre-copy step, and reports start, progress and finish through the three events below.
        Runner = new JobRunner(Config, State, Log, platform, Watchdog)
        { UserActive = IsUserActive, PreLog = TakePreLog, SpeedOverride = SpeedOf, BeforeFiles = BeforeFilesAsync };
        Runner.Started += SetLive;
        Runner.Progress += SetProgress;
        Runner.Finished += OnFinished;
        Updater = new Updater(TrayConfig) { KeyGenBlock = KeyUpgradeNote };
        // Each configuration change resyncs desktop icons on a background task and rebuilds the
        // honeypot watchers on the thread that raised the event.
        Config.Changed += SyncDesktopShortcutsSoon;
        Config.Changed += RebuildWatchers;
        FillMissingHistory();
        SyncDesktopShortcutsNow();
    }

    /// <summary>
    /// Keeps the current URL in DisconnectedUrl only when one is set, so a second disconnect does
    /// not overwrite the remembered URL with "". It also clears the accounts and the watchdog's
    /// stored identity.
    /// </summary>
    public void DisconnectServer()
    {
        Config.Update(c =>
        {
            var w = c.Settings.Watchdog;
            if (w.ServerUrl.Length > 0) w.DisconnectedUrl = w.ServerUrl;
            w.ServerUrl = "";
            w.Accounts = new();
        });
        Watchdog.ResetIdentity();
    }
    /// <summary>
    /// Restores the remembered URL, or the default of a fresh WatchdogSettings when none was
    /// remembered, and clears the remembered value.
    /// </summary>
    public void ReconnectServer()
        => Config.Update(c => { var w = c.Settings.Watchdog; w.ServerUrl = w.DisconnectedUrl.Length > 0 ? w.DisconnectedUrl : new WatchdogSettings().ServerUrl; w.DisconnectedUrl = ""; });

    /// <summary>Kurzzeitiger Merker: wohin der Tray beim nächsten Abholen das Fenster öffnet.</summary>
    public void RequestNavigate(string route) => _navigate = route;
    /// <summary>
    /// Swaps null in atomically, so a second call before the next RequestNavigate returns null.
    /// </summary>
    public string TakeNavigate() => Interlocked.Exchange(ref _navigate, null!);
    public bool IsRunning(string jobId) => _running.ContainsKey(jobId);
    /// <summary>
    /// Linear scan over a snapshot of the queue; cheap because the queue holds at most one entry
    /// per job.
    /// </summary>
    public bool IsQueued(string jobId) => _queue.Any(q => q.JobId == jobId);
    public int QueuedCount => _queue.Count;
    public RunRecord? LiveRecord(string jobId) => _live.TryGetValue(jobId, out var r) ? r : null;

    /// <summary>Desktop-Symbole „jetzt sichern“ auf dem öffentlichen Desktop anlegen/aktualisieren/entfernen – für jedes Backup, das ein eigenes Symbol haben soll. Ist kein öffentlicher Desktop da, wird nichts angelegt; Probleme gehen an den Aufrufer zurück.</summary>
    public (int Count, List<string> Problems) SyncDesktopShortcuts(bool force = false)
    {
        lock (_desktopLock)
        {
            var problems = new List<string>();
            int count = 0;
            var desk = Platform.CommonDesktop;
            // Without a common desktop nothing is touched and the single problem explains why.
            if (desk.Length == 0) return (0, new List<string> { "Desktop-Symbole gibt es nur unter Windows." });
            var cfg = Config.Current;
            var dir = Path.Combine(AppContext.BaseDirectory, "icons", "desktop");
            var exe = Path.Combine(AppContext.BaseDirectory, "DALNOZO-Backup.exe");
            foreach (var job in cfg.Jobs)
            {
                var st = State.Get(job.Id);
                // A job wants an icon when its schedule is Desktop or DesktopShortcut is set;
                // imported jobs never get one.
                var wanted = (job.Schedule.Kind == ScheduleKind.Desktop || job.DesktopShortcut) && !job.Imported;
                var link = Path.Combine(desk, DesktopIcons.LinkName(job));
                // For unwanted jobs, a link created earlier is deleted and the recorded path and
                // signature are cleared, so turning the icon back on rebuilds it.
                if (!wanted)
                {
                    if (st.DesktopLink.Length > 0)
                    {
                        try { File.Delete(st.DesktopLink); } catch { }
                        State.Update(job.Id, s => { s.DesktopLink = ""; s.DesktopSig = ""; });
                    }
                    continue;
                }
                count++;
                var sig = DesktopIcons.Signature(job);
                // Unless forced, nothing is rewritten when the signature matches the recorded one
                // and the link file still exists.
                if (!force && st.DesktopSig == sig && File.Exists(st.DesktopLink)) continue;
                try
                {
                    // The link path depends on the job, so a link recorded under another path is
                    // removed first; Windows paths compare case-insensitively.
                    if (st.DesktopLink.Length > 0 && !st.DesktopLink.Equals(link, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(st.DesktopLink); } catch { }
                    }
                    Directory.CreateDirectory(dir);
                    // First 8 hex characters of the SHA-1 of the signature, lower-cased, put into
                    // the icon file name. For job "a1" this gives a name like "a1-3fa2b9c0.ico",
                    // which changes whenever the signature changes.
                    var hash = Convert.ToHexString(System.Security.Cryptography.SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(sig)))[..8].ToLowerInvariant();
                    var ico = Path.Combine(dir, job.Id + "-" + hash + ".ico");
                    // Deletes the job's other icon files so only the one matching the current
                    // signature remains.
                    foreach (var old in Directory.GetFiles(dir, job.Id + "-*.ico").Where(f => f != ico))
                    {
                        try { File.Delete(old); } catch { }
                    }
                    // A job without an icon name gets the "folder" icon in its configured colour.
                    File.WriteAllBytes(ico, DesktopIcons.MakeIco(string.IsNullOrEmpty(job.Icon) ? "folder" : job.Icon, job.Color));
                    // The shortcut starts the executable beside the service with "--start <job
                    // id>". A non-empty return is error text; state stays unchanged then, so the
                    // next sync tries again.
                    var err = Platform.CreateShortcut(link, exe, "--start " + job.Id, ico, "DALNOZO-Backup: „" + job.Name + "“ jetzt sichern");
                    if (err.Length > 0) { problems.Add(job.Name + ": " + err); continue; }
                    State.Update(job.Id, s => { s.DesktopLink = link; s.DesktopSig = sig; });
                }
                catch (Exception ex) { problems.Add(job.Name + ": " + ex.Message); }
            }
            // Symbole gelöschter Backups entfernen
            foreach (var id in State.All.Keys.Where(id => cfg.Jobs.All(j => j.Id != id)).ToList())
            {
                var st = State.Get(id);
                if (st.DesktopLink.Length == 0) continue;
                try { File.Delete(st.DesktopLink); } catch { }
                State.Update(id, s => { s.DesktopLink = ""; s.DesktopSig = ""; });
            }
            return (count, problems);
        }
    }

    /// <summary>Der am PC angemeldete Benutzer, vom Tray gemeldet.</summary>
    public UserInfo? InteractiveUser { get; private set; }
    public void SetInteractiveUser(UserInfo u) => InteractiveUser = u;

    /// <summary>Wann der Tray zuletzt gepollt hat – DALNOZO-Transfer wird nur frisch geschrieben, wenn er gerade da ist.</summary>
    public DateTime TrayPollUtc { get; set; } = DateTime.MinValue;

    /// <summary>
    /// Installations reported by the tray, keyed by user name.
    /// </summary>
    private readonly ConcurrentDictionary<string, DalnozoTransferInstall> _transferFromTray = new();
    /// <summary>
    /// Pending tray replies, keyed by the request id that BeforeFilesAsync sends along.
    /// </summary>
    private readonly ConcurrentDictionary<string, TaskCompletionSource<int>> _transferWait = new();
    public void ReportTransferFromTray(string user, DalnozoTransferInstall? t)
    {
        // A null report removes the user's entry. Resetting the cache time to MinValue makes the
        // next TransferInstalls call rebuild the list.
        if (t == null) _transferFromTray.TryRemove(user, out _); else _transferFromTray[user] = t;
        _transferCache = (DateTime.MinValue, new());                             // Zwischenspeicher verwerfen
    }
    /// <summary>DALNOZO-Transfer-Antwort vom Tray – id bindet die Antwort an genau diesen Auftrag.</summary>
    public void TransferResult(string id, int code)
    {
        // Unknown ids are ignored, so an answer arriving after the 75-second wait has given up
        // changes nothing.
        if (_transferWait.TryRemove(id, out var tcs)) tcs.TrySetResult(code);
    }
    private (DateTime At, List<DalnozoTransferInstall> Items) _transferCache;
    /// <summary>Alle DALNOZO-Transfer-Installationen: die vom Dienst selbst gefundenen plus die vom Tray gemeldeten (60 Sekunden zwischengespeichert).</summary>
    public List<DalnozoTransferInstall> TransferInstalls()
    {
        // Within 60 seconds of the last build the same list object is returned, for example 45
        // seconds later.
        if ((DateTime.UtcNow - _transferCache.At).TotalSeconds < 60) return _transferCache.Items;
        List<DalnozoTransferInstall> sys;
        // A failing platform search counts as finding nothing, so tray reports are still used.
        try { sys = Platform.FindDalnozoTransfer(); } catch { sys = new(); }
        // A tray entry is kept when its executable path is non-empty and exists. Because && binds
        // before ||, every tray entry is kept when not running on Windows.
        var all = DalnozoTransfer.Merge(_transferFromTray.Values.Where(t => t.Exe.Length > 0 && File.Exists(t.Exe) || !OperatingSystem.IsWindows()), sys);
        // SettingsUtc is the last write time of the settings backup file, or null when it is
        // missing; errors on single entries are ignored.
        foreach (var t in all) { try { t.SettingsUtc = File.Exists(t.SettingsBackup) ? File.GetLastWriteTimeUtc(t.SettingsBackup) : null; } catch { } }
        _transferCache = (DateTime.UtcNow, all);
        return all;
    }
    /// <summary>
    /// Vor dem Kopieren der Dateien: Einstellungen jeder abgedeckten DALNOZO-Transfer-Installation frisch schreiben lassen — aber nur, wenn ihr Benutzer gerade angemeldet ist. Sonst wird die vorhandene Sicherung mitgenommen, ggf. mit Warnung wegen ihres Alters. Kein Abbruch.
    /// </summary>
    private async Task BeforeFilesAsync(BackupJob job, Action<string> log, Action<string> warn, CancellationToken ct)
    {
        var covered = DalnozoTransfer.CoveredBy(job, TransferInstalls());
        foreach (var t in covered)
        {
            // The user name suffix is added only when the job covers more than one installation.
            var who = covered.Count > 1 ? $" ({t.User})" : "";
            // AgeWarning decides from the backup's age whether a warning is due; a null result
            // means no warning.
            void AgeWarn(string tip)
            {
                var w = DalnozoTransfer.AgeWarning(t.SettingsUtc, DateTime.UtcNow, tip);
                if (w != null) warn("DALNOZO-Transfer" + who + ": " + w);
            }
            // The user counts as present when the tray polled within 30 seconds and reported the
            // installation's user as the interactive user, compared case-insensitively.
            var userActive = (DateTime.UtcNow - TrayPollUtc).TotalSeconds < 30 && (InteractiveUser?.Name ?? "").Equals(t.User, StringComparison.OrdinalIgnoreCase);
            // When no backup time is known, old is "", and the .Replace("  ", " ") calls below
            // collapse the double space this leaves in the message.
            var old = t.SettingsUtc is { } o ? $"vom {o.ToLocalTime():dd.MM.yyyy HH:mm}" : "";
            if (!userActive)
            {
                log($"DALNOZO-Transfer{who}: Benutzer gerade nicht angemeldet – die vorhandene Einstellungs-Sicherung {old} wird mitgesichert.".Replace("  ", " "));
                AgeWarn("Bitte den Benutzer einmal anmelden, damit sie frisch geschrieben wird.");
                continue;
            }
            // A random 10-character id binds the tray's answer to this request.
            var id = Guid.NewGuid().ToString("N")[..10];
            // RunContinuationsAsynchronously keeps TransferResult's caller from running the rest
            // of this method inline.
            var tcs = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            _transferWait[id] = tcs;
            log($"DALNOZO-Transfer{who}: Einstellungen werden frisch geschrieben …");
            PushTrayAction("dalnozo-transfer", System.Text.Json.JsonSerializer.Serialize(new { id, user = t.User }));
            // Waits up to 75 seconds. If ct is cancelled, the delay task finishes first and the
            // cancellation is handled like a timeout, not thrown.
            var r = await Task.WhenAny(tcs.Task, Task.Delay(TimeSpan.FromSeconds(75), ct));
            // Removed on every path, so a late TransferResult finds no waiter.
            _transferWait.TryRemove(id, out _);
            if (r != tcs.Task)
            {
                warn($"DALNOZO-Transfer{who}: Keine Antwort beim Schreiben der Einstellungen – die vorhandene Einstellungs-Sicherung {old} wird mitgesichert.".Replace("  ", " "));
                AgeWarn("Bitte DALNOZO-Transfer prüfen.");
                continue;
            }
            // The task has completed at this point, so Result does not block.
            var code = tcs.Task.Result;
            // Exit codes 0 and 10 are logged as normal results, -1 means the tray runs under
            // another user, and every other code becomes a warning.
            if (code == 0 || code == 10) log(DalnozoTransfer.ExitText(code));
            else if (code == -1)
            {
                log($"DALNOZO-Transfer{who}: Das Tray-Programm läuft unter einem anderen Benutzer – die vorhandene Einstellungs-Sicherung {old} wird mitgesichert.".Replace("  ", " "));
                AgeWarn("Bitte den Benutzer einmal anmelden, damit sie frisch geschrieben wird.");
            }
            else
            {
                warn(DalnozoTransfer.ExitText(code) + (" Die vorhandene Einstellungs-Sicherung " + old + " wird mitgesichert.").Replace("  ", " "));
                AgeWarn("Bitte DALNOZO-Transfer prüfen.");
            }
        }
    }

    /// <summary>Desktop-Symbol „Backup einrichten“ anlegen – öffnet den Einrichtungs-Assistenten.</summary>
    public string CreateSetupShortcut()
    {
        // Returns "" on success or error text. If writing the icon fails, the executable itself
        // becomes the icon source.
        var desk = Platform.CommonDesktop;
        if (desk.Length == 0) return "Desktop-Symbole gibt es nur unter Windows.";
        var exe = Path.Combine(AppContext.BaseDirectory, "DALNOZO-Backup.exe");
        var dir = Path.Combine(AppContext.BaseDirectory, "icons", "desktop");
        Directory.CreateDirectory(dir);
        var ico = Path.Combine(dir, "einrichten.ico");
        try { File.WriteAllBytes(ico, DesktopIcons.MakeIco("shield", "#5F6E1E")); } catch { ico = exe; }
        return Platform.CreateShortcut(Path.Combine(desk, SetupLinkName), exe, "--einrichten", ico, "DALNOZO-Backup: Backup in wenigen Schritten einrichten");
    }
    public void RemoveSetupShortcut()
    {
        var desk = Platform.CommonDesktop;
        if (desk.Length == 0) return;
        // A missing link or a failed delete is ignored.
        try { File.Delete(Path.Combine(desk, SetupLinkName)); } catch { }
    }

    /// <summary>Ist überhaupt ein Tray-Programm verbunden (hat in letzter Zeit mit dem Dienst gesprochen)?</summary>
    public bool TrayConnected { get { lock (_idleLock) return DateTime.UtcNow - _idleReportUtc < TimeSpan.FromSeconds(90); } }
    public bool IsWaitingForDisk(string jobId) { lock (_waitingDisk) return _waitingDisk.ContainsKey(jobId); }

    /// <summary>Protokollzeilen aus der Wartezeit auf die Platte (einmalig abholen).</summary>
    /// <returns>Die Zeilen, null wenn keine vorliegen.</returns>
    public List<string>? TakePreLog(string jobId) => _preLog.TryRemove(jobId, out var l) ? l : null;

    /// <summary>
    /// Today's entries show only the time, for example "14:05:09"; older ones get a day.month
    /// prefix in front.
    /// </summary>
    private static string LogTime(DateTime utc)
    {
        var l = utc.ToLocalTime();
        return l.Date == DateTime.Today ? l.ToString("HH:mm:ss") : l.ToString("dd.MM. HH:mm:ss");
    }
    /// <summary>
    /// Locks the wait's own list, because DiskTick, DiskAnswer and BeginDiskWait may add lines from
    /// different threads.
    /// </summary>
    private static void Note(DiskWait w, string text) { lock (w.Log) w.Log.Add(LogTime(DateTime.UtcNow) + " " + text); }

    /// <summary>Welche Platte ist dran, und wie heißt sie (für Meldungen)?</summary>
    /// <returns>(Id der dran seienden Platte, Anzeigename, Platten werden getauscht?, Tauschtag heute?)</returns>
    private (string Id, string Name, bool Rotate, bool Due) ExpectedDisk(BackupJob job)
    {
        var t = job.Target;
        var info = UsbRotation.Evaluate(t, State.Get(job.Id));
        if (info == null || t.UsbDiskIds.Count == 0) return ("", string.IsNullOrWhiteSpace(t.UsbLabel) ? "Backup-Festplatte" : t.UsbLabel, false, false);
        if (info.Enabled)
        {
            var name = info.Due ? info.NextName : (info.CurrentName.Length > 0 ? info.CurrentName : info.NextName);
            var d = info.Disks.FirstOrDefault(x => x.Name == name);
            return (d?.Id ?? "", name, true, info.Due);
        }
        if (t.UsbDiskIds.Count == 1) return (t.UsbDiskIds[0], UsbRotation.NameOf(t, t.UsbDiskIds[0], 0), false, false);
        return ("", string.Join(" oder ", info.Disks.Select(d => $"„{d.Name}“")), false, false);
    }
    /// <summary>
    /// Unknown ids, including "", fall back to a generic disk name.
    /// </summary>
    private static string DiskName(BackupJob job, string id)
    { var i = job.Target.UsbDiskIds.IndexOf(id); return i >= 0 ? UsbRotation.NameOf(job.Target, id, i) : "Backup-Platte"; }

    /// <summary>Backup fortlaufend oder auf Knopfdruck, aber die Platte ist nicht da – Hinweis anzeigen und warten.</summary>
    private void BeginDiskWait(BackupJob job, bool catchUp, bool manual)
    {
        var (expectedId, expectedName, _, _) = ExpectedDisk(job);
        var w = new DiskWait { CatchUp = catchUp, Manual = manual, ExpectedId = expectedId, Deadline = DateTime.UtcNow.Add(manual ? TimeSpan.FromMinutes(30) : TimeSpan.FromHours(24)) };
        Note(w, manual ? "Backup von Hand gestartet, aber die Backup-Festplatte steckt nicht – Meldung „Bitte Backup-Festplatte anstecken“ angezeigt (erwartet: " + Quote(expectedName) + ")."
            : "Backup fällig, aber die Backup-Festplatte steckt nicht – Meldung „Bitte Backup-Festplatte anstecken“ (erwartet: " + Quote(expectedName) + ")" + (TrayConnected ? "." : " erscheint, sobald jemand am PC angemeldet ist."));
        // Schon vorher gesammelte Zeilen für diesen Auftrag kommen nach vorne
        if (_preLog.TryRemove(job.Id, out var pre)) lock (w.Log) w.Log.InsertRange(0, pre);
        // Replaces any older wait for the same job, so only the newest wait counts.
        lock (_waitingDisk) { _waitingDisk.Remove(job.Id); _waitingDisk[job.Id] = w; }
    }

    /// <summary>
    /// Leaves names that already start with the opening quote unchanged, such as the joined
    /// multi-disk name from ExpectedDisk, so they are not quoted twice.
    /// </summary>
    private static string Quote(string n) => n.StartsWith('„') ? n : $"„{n}“";

    /// <summary>Backup-Knopf: steckt die Platte, sofort starten – sonst Hinweis „Bitte Backup-Platte anstecken“ (30 Minuten Frist).</summary>
    public string? StartWithDisk(string jobId)
    {
        var job = Config.FindJob(jobId) ?? throw new BackupException("AUFTRAG", "Backup nicht gefunden.");
        var wasWaiting = IsWaitingForDisk(jobId);
        // A job already waiting gets no new wait, but still triggers the forced DiskTick, so
        // pressing the button again starts it if the disk is in.
        if (job.Target.Kind == TargetKind.Usb && (TargetResolver.FindUsbDrive(job.Target) == null || wasWaiting))
        {
            if (!wasWaiting) BeginDiskWait(job, catchUp: false, manual: true);
            DiskTick(force: true);                                         // Platte war womöglich angesteckt → sofort bestätigen
            return IsWaitingForDisk(jobId) ? ExpectedDisk(job).Name : null; // null = läuft
        }
        // Watch is only called when Enqueue accepted the job; a blocked license makes Enqueue
        // return false.
        if (Enqueue(jobId, manual: true)) Watch(jobId);
        return null;
    }

    /// <summary>Antwort auf den Platten-Hinweis. answer: shown | ok | now | later1 | later3 | close | tomorrow | cancel | skip.</summary>
    public string DiskAnswer(string jobId, string answer, string? user)
    {
        var job = Config.FindJob(jobId);
        DiskWait? w; lock (_waitingDisk) _waitingDisk.TryGetValue(jobId, out w);
        if (job == null || w == null) return "Dieses Backup wartet nicht mehr auf die Platte.";
        var who = string.IsNullOrWhiteSpace(user) ? "Benutzer" : "Benutzer " + user;
        // Before 08:00 the target is 08:00 today, from 08:00 on it is 08:00 tomorrow. For example,
        // at 07:30 the prompt returns 30 minutes later, at 09:00 it returns in 23 hours.
        DateTime Tomorrow8() { var d = DateTime.Today.AddDays(DateTime.Now.Hour >= 8 ? 1 : 0); return d.AddHours(8).ToUniversalTime(); }
        // Hides the prompt until the given time and lets it log "shown" again. It moves the
        // deadline to at least two hours after the reminder. For example, a deadline 3 hours away
        // plus "later3" becomes now + 5 hours.
        void Later(DateTime untilUtc, string label)
        {
            Note(w, $"{who}: „{label}“ gedrückt – Meldung erscheint wieder um {untilUtc.ToLocalTime():HH:mm}{(untilUtc.ToLocalTime().Date != DateTime.Today ? " (" + untilUtc.ToLocalTime().ToString("dd.MM.") + ")" : "")}. Steckt die Platte vorher, startet das Backup von selbst.");
            w.RemindUtc = untilUtc;
            w.ShownLogged = false;
            if (w.Deadline < untilUtc.AddHours(2)) w.Deadline = untilUtc.AddHours(2);
        }
        switch (answer)
        {
            case "shown":
                // Logged only once per display, until Later resets ShownLogged.
                if (!w.ShownLogged) { w.ShownLogged = true; Note(w, "Meldung „Bitte Backup-Festplatte anstecken“ auf dem Bildschirm angezeigt (" + who + ")."); }
                return "";
            case "ok":                                                            // Platte ist jetzt (wieder) angesteckt
                Note(w, who + ": „OK – Platte ist angesteckt“ gedrückt.");
                DiskTick(force: true);
                // The hint appears only while the job still waits and no wrong disk is plugged in;
                // with a wrong disk the wrong-disk prompt explains the situation.
                return IsWaitingForDisk(jobId) && w.WrongId == null ? "Die Platte wurde noch nicht erkannt. Bitte einstecken und kurz warten – das Backup startet dann von selbst." : "";
            case "now":                                                           // „Sofort auf … sichern“
                if (w.WrongId != null)
                {
                    Note(w, who + ": „Sofort auf " + Quote(DiskName(job, w.WrongId)) + " sichern“ gedrückt.");
                    // Backdating by the full countdown lets the forced DiskTick below choose the
                    // wrong disk at once.
                    w.WrongSinceUtc = DateTime.UtcNow - TimeSpan.FromSeconds(WrongDiskSeconds);
                    DiskTick(force: true);
                }
                return "";
            case "later1": Later(DateTime.UtcNow.AddHours(1), "Später – in 1 Stunde"); return "";
            case "later3": Later(DateTime.UtcNow.AddHours(3), "Später – in 3 Stunden"); return "";
            case "close": Later(DateTime.UtcNow.AddHours(1), "Fenster geschlossen (✕) – wie „Später – in 1 Stunde“"); return "";
            case "tomorrow": Later(Tomorrow8(), "Später – morgen früh"); return "";
            // Both answers end the wait and record a skipped run with the wait log. The last
            // argument is true for scheduled waits and false for manual ones.
            case "cancel":
            case "skip":
            {
                Note(w, answer == "cancel" ? who + ": „Abbrechen“ gedrückt – das Backup wird nicht gestartet." : who + ": „Heute nicht mehr“ gedrückt – das Backup fällt heute aus.");
                lock (_waitingDisk) _waitingDisk.Remove(jobId);
                List<string> lines; lock (w.Log) lines = w.Log.ToList();
                // The skip text names which of the two buttons was pressed.
                Runner.RecordSkipped(job, lines, answer == "cancel" ? "Nicht gestartet – Backup-Festplatte nicht angesteckt („Abbrechen“)" : "Ausgelassen – Backup-Festplatte nicht angesteckt („Heute nicht mehr“)", !w.Manual);
                return "";
            }
            default: return "Unbekannte Antwort.";
        }
    }

    /// <summary>
    /// Offene Platten-Hinweise für den Tray: wait = Platte fehlt, wrong = falsche Platte steckt, found = Platte erkannt, Backup startet gleich.
    /// Mit onlyJob nur die dieses Backups; ohne nur die nicht von Hand gestarteten.
    /// </summary>
    public List<object> DiskPrompts(string? onlyJob = null)
    {
        DiskTick();
        var result = new List<object>();
        var now = DateTime.UtcNow;
        List<(string Id, DiskWait W)> w; lock (_waitingDisk) w = _waitingDisk.Select(kv => (kv.Key, kv.Value)).ToList();
        foreach (var (jobId, wait) in w)
        {
            // With onlyJob, only that job is shown; without it, manual waits are left out.
            if (onlyJob != null ? jobId != onlyJob : wait.Manual) continue;                  // Von Hand gestartet: Hinweis erscheint am Backup selbst.
            var wrong = wait.WrongId != null;
            // Wrong-disk prompts are shown even while a snooze is active, because their countdown
            // keeps running.
            if (!wrong && wait.RemindUtc.HasValue && now < wait.RemindUtc.Value) continue;   // „Später“ gewählt – noch nicht wieder zeigen
            var job = Config.FindJob(jobId);
            if (job != null) result.Add(PromptDto(job, wait, wrong ? "wrong" : "wait"));
        }
        // Platte erkannt – kurz anzeigen, dass das Backup gleich startet
        lock (_diskFound)
            foreach (var (jobId, f) in _diskFound.ToList())
            {
                if (now > f.UtcUntil) { _diskFound.Remove(jobId); continue; }
                if (onlyJob != null ? jobId != onlyJob : f.Manual) continue;
                var job = Config.FindJob(jobId); if (job == null) continue;
                // -1 while the job is not yet running or its progress is busy.
                var pct = _progress.TryGetValue(jobId, out var p) && !p.Busy ? Math.Round(p.Percent, 1) : -1.0;   // Fortschritt, sobald das Backup läuft
                // Seconds are rounded up, so 9.2 seconds left shows as 10.
                result.Add(new { jobId, name = job.Name, mode = "found", disk = f.Name, percent = pct, seconds = (int)Math.Ceiling((f.UtcUntil - now).TotalSeconds) });
            }
        return result;
    }
    private object PromptDto(BackupJob job, DiskWait w, string mode)
    {
        // Today and yesterday show the time; older dates show the full date without time.
        string When(DateTime utc) { var l = utc.ToLocalTime(); return l.Date == DateTime.Today ? "heute " + l.ToString("HH:mm") : l.Date == DateTime.Today.AddDays(-1) ? "gestern " + l.ToString("HH:mm") : l.ToString("dd.MM.yyyy"); }
        var (expectedId, expectedName, rotate, due) = ExpectedDisk(job);
        var st = State.Get(job.Id);
        var t = job.Target;
        long capacity = 0;
        // Walks the capacity history backwards and takes the newest total measured on the expected
        // disk, or on any disk when no single disk is expected.
        for (int i = st.CapacityHistory.Count - 1; i >= 0; i--) if (expectedId.Length == 0 || st.CapacityHistory[i].Disk == expectedId) { capacity = st.CapacityHistory[i].Total; break; }
        var details = new List<string>();
        if (!string.IsNullOrWhiteSpace(t.UsbLabel)) details.Add($"Laufwerk „{t.UsbLabel}“");
        if (capacity > 0) details.Add(Format.Bytes(capacity).Replace(".0 ", " "));
        if (t.UsbDiskIds.Count > 1 && !rotate) details.Add($"{t.UsbDiskIds.Count} Platten eingerichtet – eine davon genügt");
        // The last backup time is taken per disk when the expected disk is known, otherwise it is
        // the job's last success.
        DateTime? last = expectedId.Length > 0 && st.UsbDiskLastUtc.TryGetValue(expectedId, out var l) ? l : st.LastSuccessUtc;
        // wrongSeconds counts down from WrongDiskSeconds; a wrong disk seen 45 seconds ago gives
        // 15, and the value never drops below 0.
        return new { jobId = job.Id, name = job.Name, mode, manual = w.Manual,
            expected = expectedName, expectedDetails = string.Join(" · ", details), expectedTime = rotate ? (due ? "jetzt tauschen" : "ist dran") : "", expectedWhen = When(w.DueUtc), lastWhen = last.HasValue ? When(last.Value) : "noch nie",
            lastLabel = expectedId.Length > 0 && rotate ? "Letztes Backup auf " + Quote(expectedName) : "Letztes Backup",
            location = t.SubFolder.Length > 0 ? @"\" + t.SubFolder : "Hauptordner der Platte",
            wrong = w.WrongId != null ? DiskName(job, w.WrongId) : "", wrongSeconds = w.WrongSinceUtc.HasValue ? Math.Max(0, WrongDiskSeconds - (int)(DateTime.UtcNow - w.WrongSinceUtc.Value).TotalSeconds) : 0, wrongTotal = WrongDiskSeconds };
    }

    /// <summary>
    /// Time of the last DiskTick, used for its 1.5-second throttle.
    /// </summary>
    private DateTime _lastDiskTick = DateTime.MinValue;

    /// <summary>Wartende Backups prüfen: richtige Platte erkannt → starten; falsche Platte → nach dem Countdown darauf sichern; Frist abgelaufen → aufgeben bzw. ohne Platte starten.</summary>
    private void DiskTick(bool force = false)
    {
        // Unforced calls within 1.5 seconds of the previous one return at once; the tray's
        // frequent prompt queries rely on this.
        if (!force && DateTime.UtcNow - _lastDiskTick < TimeSpan.FromSeconds(1.5)) return;
        _lastDiskTick = DateTime.UtcNow;
        var decided = new List<(string JobId, DiskWait W, string DiskId, bool GaveUp)>();
        lock (_waitingDisk)
        {
            foreach (var (jobId, w) in _waitingDisk.ToList())
            {
                // Waits of jobs deleted from the configuration are dropped without a note.
                var job = Config.FindJob(jobId); if (job == null) { _waitingDisk.Remove(jobId); continue; }
                var present = TargetResolver.PresentUsbDisks(job.Target);
                if (present.Count > 0)
                {
                    // With no expected id the first present disk is taken; otherwise only the
                    // expected disk counts.
                    var use = w.ExpectedId.Length == 0 ? present[0] : present.FirstOrDefault(p => p == w.ExpectedId);
                    if (use != null)
                    {   // Erwartete Platte da (oder irgendeine, wenn keine eindeutige Zuordnung möglich ist)
                        if (w.WrongId != null) Note(w, $"Platte getauscht: {Quote(DiskName(job, use))} erkannt – es wird auf die richtige Platte gesichert.");
                        else Note(w, $"Platte {Quote(DiskName(job, use))} erkannt – Backup startet.");
                        _waitingDisk.Remove(jobId); decided.Add((jobId, w, use, false));
                        continue;
                    }
                    // Erwartete Platte fehlt
                    {
                        // With the expected disk absent, the first present configured disk counts
                        // as the wrong one.
                        var wrongDisk = present[0];
                        // A disk is present, so the five-second removal timer is reset.
                        w.GoneSinceUtc = null;
                        // A new or different wrong disk restarts the countdown.
                        if (w.WrongId != wrongDisk)
                        {
                            w.WrongId = wrongDisk; w.WrongSinceUtc = DateTime.UtcNow;
                            Note(w, $"Falsche Platte {Quote(DiskName(job, wrongDisk))} eingesteckt (dran ist {Quote(DiskName(job, w.ExpectedId))}) – Hinweis mit {WrongDiskSeconds}-Sekunden-Countdown angezeigt.");
                        }
                        else if (DateTime.UtcNow - w.WrongSinceUtc!.Value >= TimeSpan.FromSeconds(WrongDiskSeconds))
                        {
                            Note(w, $"Nicht getauscht – es wird auf {Quote(DiskName(job, wrongDisk))} gesichert.");
                            _waitingDisk.Remove(jobId); decided.Add((jobId, w, wrongDisk, false));            // Countdown abgelaufen → Backup auf die falsche Platte
                            continue;
                        }
                    }
                }
                else if (w.WrongId != null)
                {
                    // No disk is present, but a wrong disk was seen before. It counts as removed
                    // only after five seconds without any disk.
                    w.GoneSinceUtc ??= DateTime.UtcNow;                                                 // erst nach 5 s als abgezogen werten
                    if (DateTime.UtcNow - w.GoneSinceUtc.Value >= TimeSpan.FromSeconds(5)) { Note(w, $"Platte {Quote(DiskName(job, w.WrongId))} wieder abgezogen – warte auf {Quote(DiskName(job, w.ExpectedId))}."); w.WrongId = null; w.WrongSinceUtc = null; w.GoneSinceUtc = null; }
                }
                // At the deadline, manual waits end with just a note. Scheduled waits are run
                // without a disk, so the run records the failure.
                if (DateTime.UtcNow > w.Deadline) { _waitingDisk.Remove(jobId); if (w.Manual) Note(w, "Niemand hat die Platte angesteckt – nicht gestartet."); else { Note(w, $"Bis {w.Deadline.ToLocalTime():dd.MM. HH:mm} keine Backup-Platte angesteckt – das Backup läuft jetzt ohne Platte und meldet den Fehler."); decided.Add((jobId, w, "", true)); } }   // Fortlaufendes Backup ohne Platte: jetzt ausführen, der Fehler steht dann im Protokoll
            }
        }
        // Each decided job stores its wait log for the run to collect.
        foreach (var (jobId, w, diskId, gaveUp) in decided)
        {
            var job = Config.FindJob(jobId); if (job == null) continue;
            List<string> pre; lock (w.Log) pre = w.Log.ToList();
            _preLog[jobId] = pre;                                   // holt der Lauf über TakePreLog ab
            // Giving up marks the job in _skipDiskPrompt, so WorkerLoop runs it instead of opening
            // a new wait.
            if (gaveUp) { _skipDiskPrompt.Add(jobId); Enqueue(jobId, false, w.CatchUp); continue; }
            // Records the detected disk in the job's target as PreferUsbId for this run.
            job.Target.PreferUsbId = diskId;                        // dieses Mal genau diese Platte (die erkannte)
            // The "found" prompt shows for 10 seconds.
            lock (_diskFound) _diskFound[jobId] = (DateTime.UtcNow.AddSeconds(10), DiskName(job, diskId), w.Manual);
            // Catch-up is only passed on for scheduled waits.
            if (Enqueue(jobId, manual: w.Manual, catchUp: !w.Manual && w.CatchUp)) Watch(jobId);
        }
    }

    /// <summary>
    /// Visible status lines in the window, one per job; locked on the list itself.
    /// </summary>
    private readonly List<WatchEntry> _watch = new();

    /// <summary>Backup wurde gestartet → Nachverfolgungszeile (beim nächsten Tick sichtbar).</summary>
    public void Watch(string jobId)
    {
        var job = Config.FindJob(jobId); if (job == null) return;
        lock (_watch)
        {
            _watch.RemoveAll(w => w.JobId == jobId);                       // nur die letzte Nachverfolgung je Auftrag
            _watch.Add(new WatchEntry { Key = jobId + "-" + DateTime.UtcNow.Ticks, JobId = jobId, Name = job.Name });
        }
    }

    /// <summary>Knopf „Meldungen löschen“: ausgeblendete werden endgültig entfernt, sichtbare ausgeblendet.</summary>
    public void WatchClose()
    {
        lock (_watch)
        {
            // Finished entries are removed, unfinished ones hidden, and WatchFinished later drops
            // hidden entries when their result arrives.
            _watch.RemoveAll(w => w.Done);                                 // gesehen → weg
            foreach (var w in _watch) w.Hidden = true;                     // laufende: ausblenden (kommen mit ihrem Ergebnis wieder)
        }
        foreach (var t in _tasks.Values.Where(x => x.Popup)) t.Hidden = true;   // Export-/Wiederherstellungserfolge gehören mit dazu
    }

    /// <summary>Für das Fenster: laufende sichtbare Backups + die letzten paar Ergebnisse.</summary>
    public List<object> WatchList()
    {
        var ci = System.Globalization.CultureInfo.GetCultureInfo("de-DE");
        var list = new List<object>();
        lock (_watch)
        {
            // Removes finished visible entries after 24 hours, any entry older than two days, and
            // unfinished entries that are no longer running, queued or waiting for a disk two
            // minutes after their start.
            _watch.RemoveAll(w => (w.Done && !w.Hidden && DateTime.UtcNow - w.DoneUtc > TimeSpan.FromHours(24))
                || (DateTime.UtcNow - w.StartedUtc > TimeSpan.FromDays(2)) || (!w.Done && !IsRunning(w.JobId) && !IsQueued(w.JobId) && !IsWaitingForDisk(w.JobId) && DateTime.UtcNow - w.StartedUtc > TimeSpan.FromMinutes(2))); // längst vergangen, ohne Ergebnis gesehen? aufgeben
            // At most the three newest visible entries are returned.
            foreach (var w in _watch.Where(w => !w.Hidden).TakeLast(3))
            {
                if (w.Done)
                {
                    // Maps the run status to a style and label; any status not listed shows as
                    // failed.
                    var (kind, label) = w.Status switch { RunStatus.Success => ("ok", "✓ Erfolgreich"), RunStatus.Warning => ("warn", "! Fertig mit Warnungen"), RunStatus.Cancelled => ("warn", "Abgebrochen"), RunStatus.Alarm => ("err", "✗ ALARM – Backup gestoppt"), _ => ("err", "✗ Fehlgeschlagen") };
                    list.Add(new { key = w.Key, name = w.Name, kind, percent = 100, text = label + (w.Summary.Length > 0 ? " – " + w.Summary : "") });
                }
                else if (_progress.TryGetValue(w.JobId, out var p))
                {
                    var parts = new List<string>();
                    // Phase is preferred; Stage is used only when Phase is empty.
                    if (p.Phase.Length > 0) parts.Add(p.Phase); else if (p.Stage.Length > 0) parts.Add(p.Stage);
                    // Speeds under 0.05 MB/s are left out. Values under 10 get one decimal in
                    // German format, so 3.456 shows "3,5 MB/s" and 42.7 shows "43 MB/s".
                    if (!p.Busy && p.MBps > 0.05) parts.Add(p.MBps.ToString(p.MBps < 10 ? "0.0" : "0", ci) + " MB/s");
                    var eta = p.Busy ? "" : Eta.Text(p.RemainingSeconds);
                    if (eta.Length > 0) parts.Add(eta);
                    if (parts.Count == 0) parts.Add("Läuft …");
                    list.Add(new { key = w.Key, name = w.Name, kind = "run", percent = p.Busy ? -1.0 : Math.Round(p.Percent, 1), text = string.Join(" · ", parts) });
                }
                else
                {
                    // Noch in der Warteschlange (Start, Planprüfung, Zugangsdaten) – damit nach einem sichtbaren
                    // Starten nicht 15–30 Sekunden lang gar nichts erscheint.
                    list.Add(new { key = w.Key, name = w.Name, kind = "wait", percent = 0.0,
                        text = IsWaitingForDisk(w.JobId) ? "Wartet auf die Backup-Festplatte …" : IsWaitingForNetwork(w.JobId) ? "Wartet auf das erlaubte Netzwerk …" : "Wird gestartet …" });
                }
            }
        }
        // Hintergrund-Aufgaben (Wiederherstellung, Export) – neben den Backup-Zeilen, als eigene Fortschrittsmeldungen.
        foreach (var t in _tasks.Values.Where(t => t.Popup && !t.Hidden && (!t.Done || DateTime.UtcNow - t.DoneUtc < TimeSpan.FromHours(1))).OrderBy(t => t.CreatedUtc).TakeLast(2))
        {
            if (t.Done)
                list.Add(new { key = "t" + t.Id, name = t.Title, kind = t.Ok ? "ok" : t.Cancelled ? "warn" : "err", percent = 100, text = (t.Ok ? "✓ " : t.Cancelled ? "" : "✗ ") + t.Message });
            else
                list.Add(new { key = "t" + t.Id, name = t.Title, kind = "run", percent = t.Busy ? -1.0 : Math.Round(t.Percent, 1), text = t.Phase + (t.Detail.Length > 0 ? " · " + t.Detail : "") });
        }
        return list;
    }

    /// <summary>Ergebnis des Backups merken (beim nächsten Tick sichtbar) – Ergebnismeldung an den sichtbaren Backup-Starter.</summary>
    private void WatchFinished(RunRecord r)
    {
        lock (_watch)
        {
            var w = _watch.LastOrDefault(x => x.JobId == r.JobId && !x.Done);
            if (w == null) return;            // stiller Start (Plan) = keine Meldung
            w.Done = true; w.DoneUtc = DateTime.UtcNow; w.Status = r.Status;
            // Successful and warning runs show their summary; other results show their reason.
            w.Summary = r.Status is RunStatus.Success or RunStatus.Warning ? r.Summary : r.Reason;
            if (w.Hidden) _watch.Remove(w);     // schon weggelegt (Meldung gelöscht) → kein Ergebnis mehr, sonst erscheint sie erneut
        }
    }
    /// <summary>Jobs, die nur bestimmtes WLAN/Netzwerk nutzen dürfen, warten (bis 24 h) – Tray-Hinweis „wartet auf …“.</summary>
    public bool IsWaitingForNetwork(string jobId) { lock (_waitingNet) return _waitingNet.ContainsKey(jobId); }

    /// <summary>
    /// Jobs waiting for an allowed network, with the time their 24-hour wait ends.
    /// </summary>
    private readonly Dictionary<string, (DateTime UntilUtc, bool Manual)> _waitingNet = new();
    private (DateTime At, List<CurrentNetwork> Nets) _netCache;
    /// <summary>
    /// Caches the adapter list for 15 seconds under the _waitingNet lock; fresh forces a new read.
    /// A failing read yields an empty list.
    /// </summary>
    public List<CurrentNetwork> CurrentNetworks(bool fresh = false)
    {
        lock (_waitingNet)
        {
            if (fresh || (DateTime.UtcNow - _netCache.At) > TimeSpan.FromSeconds(15))
            {
                List<CurrentNetwork> nets; try { nets = Platform.CurrentNetworks(); } catch { nets = new(); }
                _netCache = (DateTime.UtcNow, nets);
            }
            return _netCache.Nets;
        }
    }
    /// <summary>Wartende Jobs: sobald das erlaubte Netz da ist → los; nach 24 h ohne → ausgefallen (Tray-Meldung).</summary>
    private void NetTick()
    {
        var release = new List<(string JobId, bool Manual)>();
        lock (_waitingNet) { if (_waitingNet.Count == 0) return; }       // billig: meist leer → keine Adapter-Abfrage
        var nets = CurrentNetworks(fresh: true);
        lock (_waitingNet)
        {
            foreach (var (jobId, w) in _waitingNet.ToList())
            {
                var j = Config.FindJob(jobId);
                // Deleted or disabled jobs leave the wait table silently.
                if (j == null || !j.Enabled) { _waitingNet.Remove(jobId); continue; }
                if (NetworkRule.Allowed(j.Schedule, nets)) { _waitingNet.Remove(jobId); release.Add((jobId, w.Manual)); continue; }
                // After 24 hours the wait is dropped and the job is not queued again. A note is
                // shown unless notifications are set to "never".
                if (DateTime.UtcNow > w.UntilUtc)
                {
                    _waitingNet.Remove(jobId);
                    if (Config.Current.Settings.WindowsNotifications != "never")
                        _trayNotes.Enqueue(new TrayNote("net" + DateTime.UtcNow.Ticks, "Backup ausgefallen: " + j.Name, $"Der PC war 24 Stunden lang nicht im {NetworkRule.DescribeList(j.Schedule)}. Beim nächsten geplanten Termin wird es erneut versucht.", "warn"));
                }
            }
        }
        // Released jobs are queued as scheduled catch-ups, and WorkerLoop checks the network once
        // more before running them.
        foreach (var (jobId, manual) in release) Enqueue(jobId, manual: false, catchUp: true);
    }

    /// <summary>
    /// Only an error or alarm status can be acknowledged; a heartbeat then tells the website right
    /// away.
    /// </summary>
    public void Acknowledge(string jobId)
    {
        var st = State.Get(jobId);
        if (st.LastStatus is RunStatus.Error or RunStatus.Alarm)
        { State.Update(jobId, s => s.Acknowledged = true); Watchdog.SendAsync("heartbeat", Runner.Plans(Config.Current)); }
    }

    public static bool IsPowerAction(string? a) => a is "sleep" or "hibernate" or "shutdown";

    /// <summary>„Stärkste“ geplante Energie-Aktion: ausschalten geht vor Ruhezustand, Ruhezustand vor Energiesparen.</summary>
    private static string Stronger(string a, string b)
    {
        int R(string x) => x switch { "shutdown" => 3, "hibernate" => 2, "sleep" => 1, _ => 0 };
        return R(b) > R(a) ? b : a;
    }
    /// <summary>Backup in die Warteschlange stellen (von Hand, geplant oder nachgeholt). false, wenn es nicht gestartet werden darf.</summary>
    public bool Enqueue(string jobId, bool manual, bool catchUp = false, int? speed = null, string? after = null)
    {
        var job = Config.FindJob(jobId);
        // Imported jobs cannot be started.
        if (job == null || job.Imported) return false;
        // With a blocked license, a note is queued at most once per day and the job is refused.
        if (!License.Info.CanRun)
        {
            LicenseNote(job.Name);
            return false;
        }
        // The after-action is only kept for manual starts and only when it names a power action.
        if (manual && IsPowerAction(after)) _manualAfter[jobId] = after!;
        // Choosing a speed also works on a running job, because the limit is recomputed at once.
        if (speed is int sp) { _speed[jobId] = sp; if (IsRunning(jobId)) UpdateBandwidth(); }   // auch während es schon läuft wählbar
        if (IsRunning(jobId) || IsQueued(jobId)) return true;   // schon da
        _queue.Enqueue((jobId, manual, catchUp));
        // Wakes PollLoop so the website sees the new queue entry quickly.
        PollSoon();
        return true;
    }

    /// <summary>Hintergrund-Aufgabe (Wiederherstellung, Export, Update) nach Id.</summary>
    public TaskState? GetTask(string id) => _tasks.TryGetValue(id, out var t) ? t : null;

    /// <summary>
    /// Runs work on the thread pool and returns its state at once. The callback reports progress by
    /// writing to the TaskState it receives.
    /// </summary>
    public TaskState StartTask(string title, Func<TaskState, CancellationToken, Task<string>> work, bool popup = false)
    {
        // Ids are 10 hex characters from a new GUID.
        var t = new TaskState { Id = Guid.NewGuid().ToString("N")[..10], Title = title, Phase = "Startet", Busy = true, Popup = popup };
        _tasks[t.Id] = t;
        _ = Task.Run(async () =>
        {
            // The PC may not sleep while the task runs; the handle is disposed when it ends.
            using var sleep = Platform.PreventSleep();   // PC darf währenddessen nicht schlafen gehen
            // The returned text becomes Message; success sets Percent to 100 and clears Busy.
            try { t.Message = await work(t, t.Cts.Token); t.Ok = true; t.Percent = 100; t.Busy = false; }
            catch (Exception ex) when (ex is OperationCanceledException || t.Cts.IsCancellationRequested) { t.Message = "Abgebrochen."; t.Ok = false; t.Cancelled = true; }
            catch (Exception ex) { var (_, head, fix) = ErrorExplainer.Explain(ex); t.Message = head + (fix.Length > 0 ? " " + fix : ""); t.Ok = false; }
            finally { t.Done = true; t.DoneUtc = DateTime.UtcNow; lock (t.Lines) t.Lines.Add($"{DateTime.Now:HH:mm:ss} {t.Message}"); }
        });
        // Pruning only happens here, so finished tasks stay until the next StartTask call after
        // their 24 hours are over.
        foreach (var old in _tasks.Values.Where(x => x.Done && DateTime.UtcNow - x.DoneUtc > TimeSpan.FromHours(24)).ToList()) _tasks.TryRemove(old.Id, out _);   // erledigte Aufgaben nach 24 Stunden vergessen
        return t;
    }

    /// <summary>Hintergrund-Aufgabe abbrechen; false, wenn sie nicht (mehr) läuft.</summary>
    public bool CancelTask(string id)
    { if (!_tasks.TryGetValue(id, out var t) || t.Done) return false; t.Cts.Cancel(); return true; }

    /// <summary>Laufendes Backup abbrechen; false, wenn es gerade nicht läuft.</summary>
    public bool Cancel(string jobId)
    {
        // Only signals the token; the entry leaves _running in WorkerLoop's finally block once the
        // runner returns.
        if (_running.TryGetValue(jobId, out var cts)) { cts.Cancel(); return true; }
        return false;
    }

    public void ClearAlarm() => Alarm = null;

    /// <summary>Tray holt diese Aufträge per Polling ab.</summary>
    public void PushTrayAction(string kind, string arg = "") => _trayActions.Enqueue(new TrayAction(Guid.NewGuid().ToString("N")[..8], kind, arg));
    public List<TrayAction> TakeTrayActions() { var r = new List<TrayAction>(); while (_trayActions.TryDequeue(out var a)) r.Add(a); return r; }
    public List<TrayNote> TakeTrayNotes() { var r = new List<TrayNote>(); while (_trayNotes.TryDequeue(out var n)) r.Add(n); return r; }

    /// <summary>
    /// Cleans up per-job tables, decides pending power actions, starts chained jobs and queues the
    /// right tray note for the result.
    /// </summary>
    private void OnFinished(RunRecord r)
    {
        // A failure while updating the watch list must not stop the rest of the cleanup.
        try { WatchFinished(r); } catch { }
        _progress.TryRemove(r.JobId, out _);
        _live.TryRemove(r.JobId, out _);
        _speed.TryRemove(r.JobId, out _);
        var job = Config.FindJob(r.JobId);
        // Only in a session that woke for a backup does the job's own AfterAction apply; cancelled
        // runs trigger no power action.
        if (_wokeSession && job != null && job.Schedule.AfterAction is "sleep" or "hibernate" or "shutdown" && r.Status != RunStatus.Cancelled)
            _pendingPower = Stronger(_pendingPower, job.Schedule.AfterAction);   // PC wurde für das Backup geweckt → Aktion danach
        // The manual after-action is removed either way, but is applied only when the run was not
        // cancelled.
        if (_manualAfter.TryRemove(r.JobId, out var ma) && r.Status != RunStatus.Cancelled) _pendingPower = Stronger(_pendingPower, ma);   // „Sichern und herunterfahren“ per Hand
        // Successors are started after a finished run unless it was cancelled; an error does not
        // stop the chain.
        if (r.Status != RunStatus.Cancelled)
            foreach (var chained in Schedule.ChainNext(Config.Current.Jobs, r.JobId, DateTime.Now))
                Enqueue(chained, manual: false);   // Folgeaufträge starten, sobald dieses Backup abgelaufen ist
        PollSoon();
        // Windows-Meldung über den Tray: alles / nur Fehler / gar nicht
        var np = Config.Current.Settings.WindowsNotifications;
        if (r.Status == RunStatus.Alarm)
        { Alarm = new AlarmInfo(DateTime.UtcNow, "Verdacht auf Ransomware", r.Reason, r.JobId); _trayNotes.Enqueue(new TrayNote(r.Id, "ALARM: Verdacht auf Ransomware", r.JobName + ": Backup gestoppt. Bitte sofort prüfen!", "alarm")); }
        else if (r.Status == RunStatus.Error && r.ErrorCode is "VOLL" or "TEMP-VOLL")
            _trayNotes.Enqueue(new TrayNote(r.Id, "Zu wenig Speicherplatz – " + r.JobName, r.Reason, "error"));   // immer melden
        else if (r.Status == RunStatus.Error && np != "never") _trayNotes.Enqueue(new TrayNote(r.Id, "Backup fehlgeschlagen: " + r.JobName, r.Reason, "error"));
        else if (np == "always" && r.Status is RunStatus.Success or RunStatus.Warning) _trayNotes.Enqueue(new TrayNote(r.Id, (r.Status == RunStatus.Success ? "Backup erfolgreich: " : "Backup mit Warnungen: ") + r.JobName, r.Status == RunStatus.Success ? r.Summary : (r.Summary + ". " + r.Reason).Trim('.', ' '), r.Status == RunStatus.Success ? "ok" : "warn"));
    }

    /// <summary>
    /// Starts the worker and poll loops, then ticks every 20 seconds until stop. On shutdown it
    /// reports to the website, cancels running jobs and waits up to 25 seconds for them to end.
    /// </summary>
    public async Task RunAsync(CancellationToken stop)
    {
        RebuildWatchers();
        // Seeds _usbPresent, so disks already plugged in at service start are not taken as new
        // plug-ins.
        foreach (var j in Config.Current.Jobs.Where(j => j.Target.Kind == TargetKind.Usb))
            if (TargetResolver.FindUsbDrive(j.Target) != null) _usbPresent.Add(j.Id);

        _ = Task.Run(() => WorkerLoop(stop), stop);
        _ = Task.Run(() => PollLoop(stop), stop);
        _ = Watchdog.SendAsync("service_started", Runner.Plans(Config.Current), null, stop);
        // nach einem automatischen Update: Ergebnis melden
        var upd = Updater.AfterServiceStart();
        // The update result is shown as a warning when its text contains the failure phrase.
        if (upd != null) _trayNotes.Enqueue(new TrayNote("upd" + DateTime.UtcNow.Ticks, "DALNOZO-Backup aktualisiert", upd, upd.Contains("nicht geklappt") ? "warn" : "ok"));
        while (!stop.IsCancellationRequested)
        {
            // A failing tick is only logged; the next one runs 20 seconds later.
            try { Tick(); }
            catch (Exception ex) { Console.Error.WriteLine("Zeitplan-Fehler: " + ex); }
            try { await Task.Delay(TimeSpan.FromSeconds(20), stop); } catch (OperationCanceledException) { break; }
        }
        // The stop message may take at most four seconds, so shutdown cannot hang on the network.
        try { await Task.WhenAny(Watchdog.SendAsync("service_stopped", Runner.Plans(Config.Current), new { reason = "shutdown" }, CancellationToken.None), Task.Delay(4000)); } catch { }
        // Cancellation only signals; the loop below polls every 500 ms until the jobs have left
        // _running or 25 seconds have passed.
        foreach (var c in _running.Values) c.Cancel();
        var until = DateTime.UtcNow.AddSeconds(25);
        while (!_running.IsEmpty && DateTime.UtcNow < until) await Task.Delay(500);
    }

    /// <summary>Die Website gleich wieder abfragen (statt erst nach der Wartezeit).</summary>
    public Task PollSoon()
    {
        try { if (_pollSignal.CurrentCount == 0) _pollSignal.Release(); } catch { }
        return Task.CompletedTask;
    }

    /// <summary>
    /// Polls the website with current progress and queue, runs the returned commands and confirms
    /// each one. It waits 20 seconds when idle, 5 while jobs run, or less when PollSoon signals.
    /// </summary>
    private async Task PollLoop(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            try
            {
                // Percent and MB/s are rounded to one decimal place; remaining seconds are rounded
                // to whole seconds, or null when unknown.
                var progress = _progress.Values.Select(p => new { jobId = p.JobId, name = p.JobName, percent = Math.Round(p.Percent, 1), phase = p.Phase, stage = p.Stage, busy = p.Busy, mbps = Math.Round(p.MBps, 1), seconds = p.RemainingSeconds is { } s ? (int?)Math.Round(s) : null }).ToList();
                var queued = _queue.Select(q => q.JobId).ToList();
                var cmds = await Watchdog.PollAsync(progress, queued, stop);
                foreach (var c in cmds)
                {
                    var job = Config.FindJob(c.JobId);
                    bool ok = false; string msg;
                    // "run" and "start" both queue a manual start; a job already running counts as
                    // success.
                    if (c.Type is "run" or "start")
                    {
                        if (job == null) msg = "Dieses Backup gibt es auf dem PC nicht mehr.";
                        else if (job.Imported) msg = "Übernommene Sicherungen können nicht gestartet werden.";
                        else if (IsRunning(job.Id)) { ok = true; msg = "Läuft bereits."; }
                        else
                        {
                            // Optional after-action sent by the website, passed to Enqueue.
                            var after = c.Data?["after"]?.GetValue<string>();
                            ok = Enqueue(job.Id, manual: true, after: after);
                            // A refused start explains a blocked license with its text, and any
                            // other refusal generically.
                            msg = ok ? "Ist beim PC angekommen und wurde gestartet." + (IsPowerAction(after) ? " Danach wird der PC " + PowerLabel(after!) + "." : "") : !License.Info.CanRun ? License.Info.BlockedText : "Konnte nicht gestartet werden.";
                        }
                    }
                    else if (c.Type == "config")
                    {
                        // Änderungen von der Website übernehmen
                        try
                        {
                            // ApplyWebPatch changes the copy and returns a description. Only
                            // settings and jobs are then written back through Config.Update, and
                            // any exception prevents that write.
                            if (c.Data == null) throw new BackupException("WEB", "Keine Änderungen übermittelt.");
                            var copy = Config.Current;
                            msg = "Übernommen. " + ConfigSync.ApplyWebPatch(copy, c.Data);
                            Config.Update(x => { x.Settings = copy.Settings; x.Jobs = copy.Jobs; });
                            ok = true;
                        }
                        catch (BackupException e) { msg = "Nicht übernommen: " + e.Reason; }
                        catch (Exception e) { msg = "Nicht übernommen: " + e.Message; }
                    }
                    else if (c.Type == "license")
                    {
                        var key = c.Data?["key"]?.GetValue<string>() ?? "";
                        var replaceNode = c.Data?["replace"] as JsonValue;
                        // The replacement PC is only used when "replace" is a JSON string value.
                        var replace = replaceNode != null && replaceNode.TryGetValue<string>(out var v) ? v : null;
                        var by = c.Data?["by"]?.GetValue<string>() ?? "Website";
                        var r = await License.ActivateAsync(key, replace, "Website: " + by, stop);
                        ok = r.Ok;
                        // One seat reads "1 PC", three seats read "3 PCs".
                        msg = r.Ok ? $"Key {key} ist auf diesem PC aktiv ({r.Seats} PC{(r.Seats == 1 ? "" : "s")})."
                            : r.NeedReplace ? "Alle Plätze des Keys sind belegt: " + string.Join(", ", r.Active.Select(a => a.Name)) + ". Bitte auswählen, welcher PC ersetzt wird."
                            : r.Error;
                        if (ok) _trayNotes.Enqueue(new TrayNote("lic" + DateTime.UtcNow.Ticks, "DALNOZO-Backup ist aktiviert", "Key " + key + " wurde über die Website eingetragen. Vielen Dank!", "ok"));
                    }
                    else if (c.Type == "license_check")
                    {
                        // Asks the license server and reports the short license text or the error.
                        var (res, err) = await License.CheckAsync(stop);
                        ok = res; msg = res ? "Lizenz geprüft: " + License.Info.Short : err;
                    }
                    else if (c.Type == "ack") { ok = job != null; if (ok) Acknowledge(job!.Id); msg = ok ? "Fehlermeldung bestätigt." : "Dieses Backup gibt es auf dem PC nicht mehr."; }
                    else if (c.Type == "cancel") { ok = job != null && Cancel(job.Id); msg = ok ? "Wird abgebrochen." : "Läuft gerade nicht."; }
                    else msg = "Unbekannter Befehl.";
                    // Every command is confirmed with its result, including unknown ones.
                    await Watchdog.AckAsync(c.Id, ok, msg, stop);
                }
            }
            catch (OperationCanceledException) { break; }
            catch { /* offline – nächster Versuch */ }
            var wait = _progress.IsEmpty && _queue.IsEmpty ? 20 : 5;
            try { await _pollSignal.WaitAsync(TimeSpan.FromSeconds(wait), stop); } catch (OperationCanceledException) { break; }
        }
    }

    /// <summary>
    /// Takes queue entries while fewer than MaxParallelJobs jobs run. It parks entries that need a
    /// network or disk and starts the rest on the thread pool. It sleeps one second when nothing
    /// can be taken.
    /// </summary>
    private async Task WorkerLoop(CancellationToken stop)
    {
        while (!stop.IsCancellationRequested)
        {
            // Zero or negative settings are treated as 1.
            var max = Math.Max(1, Config.Current.Settings.MaxParallelJobs);
            if (_running.Count < max && _queue.TryDequeue(out var item))
            {
                var job = Config.FindJob(item.JobId);
                // Entries of deleted or already running jobs are dropped without a trace.
                if (job == null) continue;
                if (_running.ContainsKey(job.Id)) continue;
                if (!License.Info.CanRun) { LicenseNote(job.Name); continue; }
                // Only scheduled starts of jobs with a network rule are checked; manual starts run
                // on any network.
                if (!item.Manual && NetworkRule.Applies(job))
                {
                    var nets = CurrentNetworks(fresh: true);
                    if (!NetworkRule.Allowed(job.Schedule, nets))
                    {
                        // Adds the job to the network wait or refreshes it. A repeated entry
                        // restarts the 24-hour deadline, and the note below only appears for a new
                        // wait.
                        bool wasWaiting; lock (_waitingNet) { wasWaiting = _waitingNet.ContainsKey(job.Id); _waitingNet[job.Id] = (DateTime.UtcNow.AddHours(24), true); }
                        if (!wasWaiting && Config.Current.Settings.WindowsNotifications == "always")
                            _trayNotes.Enqueue(new TrayNote("netw" + DateTime.UtcNow.Ticks, "Backup wartet: " + job.Name, $"Startet automatisch, sobald der PC im {NetworkRule.DescribeList(job.Schedule)} ist. Gerade: {NetworkRule.DescribeNow(nets)}.", "ok"));
                        continue;
                    }
                }
                // Only scheduled USB jobs open a disk wait. The Remove call consumes a give-up
                // mark from DiskTick, so that job runs once without a disk.
                if (!item.Manual && job.Target.Kind == TargetKind.Usb && !_skipDiskPrompt.Remove(job.Id) && TargetResolver.FindUsbDrive(job.Target) == null)
                {
                    // Platte fehlt: Hinweis anzeigen und bis zu 24 Stunden warten
                    BeginDiskWait(job, item.CatchUp, manual: false);
                    continue;
                }
                // A running consistency check is cancelled so the backup has the disk to itself;
                // the check resumes later.
                PauseCheck("ein Backup startet");
                // Linked to the service token, so a service stop also cancels the job.
                var cts = CancellationTokenSource.CreateLinkedTokenSource(stop);
                if (!item.Manual && (DateTime.UtcNow - LastWakeUtc).TotalMinutes <= 10)
                    _wokeSession = true;     // nur kurz nach dem Aufwachen – sonst würde ein durchlaufender PC nach jedem geplanten Backup abgeschaltet
                // Registered before the task starts, so the next loop pass already counts it
                // against the limit.
                _running[job.Id] = cts;
                _progress[job.Id] = new ProgressInfo { JobId = job.Id, JobName = job.Name, Phase = "Startet" };
                // Cleanup in finally runs even if the runner throws; OnFinished has removed the
                // progress entry too.
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Runner.RunAsync(job, item.Manual, item.CatchUp, cts.Token);
                    }
                    catch (Exception ex) { Console.Error.WriteLine(ex); }
                    finally { _running.TryRemove(job.Id, out _); _progress.TryRemove(job.Id, out _); cts.Dispose(); }
                });
            }
            else
            {
                try { await Task.Delay(1000, stop); } catch (OperationCanceledException) { break; }
            }
        }
    }

    /// <summary>
    /// 1 while a license check task runs.
    /// </summary>
    private int _licenseChecking;
    /// <summary>Lizenz täglich prüfen; Wechsel und Ablauf der Testversion im Tray melden.</summary>
    private void LicenseTick()
    {
        // Exchange lets only one check run; later ticks skip until it ends.
        if (License.NeedsCheck() && Interlocked.Exchange(ref _licenseChecking, 1) == 0)
            _ = Task.Run(async () => { try { await License.CheckAsync(); } catch { } finally { Interlocked.Exchange(ref _licenseChecking, 0); } });
        var l = License.Info;
        // Lizenzstatus hat sich geändert (z. B. Aktivierung über die Website)
        if (_lastLicenseState is { } prev && prev != l.State)
        {
            Watchdog.SendAsync("heartbeat", null, null, default);                 // Website sofort aktuell
            if (l.State == LicenseState.Active) _trayNotes.Enqueue(new TrayNote("lic" + DateTime.UtcNow.Ticks, "DALNOZO-Backup ist aktiviert", "Vielen Dank! Key " + l.Key, "ok"));
            else if (!l.CanRun) _trayNotes.Enqueue(new TrayNote("lic" + DateTime.UtcNow.Ticks, "DALNOZO-Backup ist nicht mehr aktiviert", l.BlockedText, "error"));
        }
        _lastLicenseState = l.State;
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        // From 14 days left, one note per day. Before 09:00 the method returns without marking the
        // day, so a later tick shows it.
        if (l.State == LicenseState.Trial && l.DaysLeft <= 14 && _licenseNoteDay != today)
        {
            if (DateTime.Now.Hour < 9) return;                  // erst ab 9 Uhr melden
            _licenseNoteDay = today;
            _trayNotes.Enqueue(new TrayNote("lic" + DateTime.UtcNow.Ticks, l.DaysLeft == 1 ? "Testversion endet morgen" : $"Testversion endet in {l.DaysLeft} Tagen",
                $"Ab dem {l.TrialEndUtc.ToLocalTime():dd.MM.yyyy} laufen keine Backups mehr. Jetzt aktivieren: DALNOZO-Backup › Einstellungen › Lizenz.", "warn"));
        }
    }
    /// <summary>
    /// Refusing several jobs on one day queues only the first note.
    /// </summary>
    private void LicenseNote(string jobName)
    {
        var today = DateTime.Now.ToString("yyyy-MM-dd");
        if (_licenseBlockedNoteDay == today) return;
        _licenseBlockedNoteDay = today;
        _trayNotes.Enqueue(new TrayNote("lic" + DateTime.UtcNow.Ticks, "Backup nicht gestartet: " + jobName, License.Info.BlockedText, "error"));
    }

    /// <summary>Update anstoßen (Tray, Dashboard, Admin-Klick). Fortschritt erscheint in StartTask-Meldung.</summary>
    public TaskState StartUpdate()
    {
        if (UpdateTask is { Done: false }) return UpdateTask!;
        if (!_running.IsEmpty || !_queue.IsEmpty) throw new BackupException("UPDATE-BESCHAEFTIGT", "Gerade läuft ein Backup. Das Update wird installiert, sobald es fertig ist – bitte danach erneut klicken.");
        UpdateTask = StartTask("Update", async (t, ct) =>
        {
            return await Updater.InstallAsync((p, phase) => { t.Percent = p; t.Phase = phase; }, ct);
        }, popup: false);
        return UpdateTask;
    }

    /// <summary>Kurzer Grund; leer wenn gerade alles frei ist (Backup, Konsistenz-Prüfung, Wiederherstellung/Export).</summary>
    public string BusyForUpdate()
    {
        if (!_running.IsEmpty || !_queue.IsEmpty) return "Backup läuft";
        if (_check != null) return "Konsistenz-Prüfung läuft";
        if (_tasks.Values.Any(t => !t.Done && t != UpdateTask)) return "Wiederherstellung/Export läuft";
        return "";
    }

    /// <summary>Nächster geplanter Start eines aktiven Backups (täglich/wöchentlich/monatlich/stündlich).</summary>
    private DateTime? NextPlannedStart(DateTime now)
    {
        DateTime? next = null;
        foreach (var j in Config.Current.Jobs.Where(j => j.Enabled && j.Schedule.Kind is ScheduleKind.Daily or ScheduleKind.Weekly or ScheduleKind.Monthly or ScheduleKind.Hourly))
            try
            {
                var slot = Schedule.NextSlotAfter(j.Schedule, now);
                if (slot != null && (next == null || slot < next)) next = slot;
            }
            catch { }
        return next;
    }

    /// <summary>Updates: nachts einmal nachsehen, automatisch installieren, wenn die Regeln es erlauben; sonst alle 6 Stunden prüfen.</summary>
    private void UpdateTick()
    {
        var auto = Config.Current.Settings.AutoUpdate;
        var now = DateTime.Now;
        if (auto && UpdatePolicy.IsNight(now) && _nightChecked != now.ToString("yyyy-MM-dd")) { _nightChecked = now.ToString("yyyy-MM-dd"); _nextUpdateCheckUtc = DateTime.UtcNow; }   // einmal pro Nacht nachsehen
        // Automatische Installation – höchstens alle 30 Minuten ein Versuch
        if (UpdateTask is not { Done: false } && DateTime.UtcNow >= _nextAutoInstallUtc && Updater.KeyBlockReason.Length == 0)
            if (UpdatePolicy.WhyNot(auto, now, Updater.UpdateAvailable, BusyForUpdate(), NextPlannedStart(now), UnusedMinutes) is { Length: 0 })
            {
                // Set before the attempt, so a failing install is tried again only after 30
                // minutes.
                _nextAutoInstallUtc = DateTime.UtcNow.AddMinutes(30);
                Console.WriteLine($"Update {Updater.Latest!.Version} wird automatisch installiert ({(UpdatePolicy.IsNight(now) ? "nachts" : "PC nicht benutzt")}, nichts läuft).");
                try { StartUpdate(); } catch (Exception e) { Console.Error.WriteLine("Automatisches Update: " + e.Message); }
                return;
            }
        // Prüfen: alle 6 Stunden plus zufälliger Versatz, damit nicht alle PCs gleichzeitig fragen
        if (DateTime.UtcNow < _nextUpdateCheckUtc || Interlocked.CompareExchange(ref _updateCheckRunning, 1, 0) != 0) return;
        // Six hours plus a random 0–59 minutes until the next check.
        _nextUpdateCheckUtc = DateTime.UtcNow.AddHours(6).AddMinutes(Random.Shared.Next(0, 60));
        // Remembers the offered version only when no key block stands against it.
        _ = Task.Run(async () => { try { await Updater.CheckAsync(); if (Updater.UpdateAvailable && Updater.KeyBlockReason.Length == 0) _updateNotified = Updater.Latest!.Version; } catch { } finally { Interlocked.Exchange(ref _updateCheckRunning, 0); } });
    }

    /// <summary>Zeitpunkt des letzten Aufwachens bzw. Systemstarts.</summary>
    public DateTime LastWakeUtc
    {
        get
        {
            var w = _lastResumeUtc > Platform.BootUtc ? _lastResumeUtc : Platform.BootUtc;
            // A test switch in the environment makes the service start count as a wake when it is
            // later than both.
            if (Environment.GetEnvironmentVariable("DALNOZO_TEST_WOKE") == "1" && StartedUtc > w) w = StartedUtc;   // zum Testen: Dienststart gilt als Aufwachen
            return w;
        }
    }
    /// <summary>
    /// Any value other than "shutdown" or "hibernate" is labelled as sleep.
    /// </summary>
    private static string PowerLabel(string a) => a == "shutdown" ? "heruntergefahren" : a == "hibernate" ? "in den Ruhezustand versetzt" : "in den Energiesparmodus versetzt";

    /// <summary>Angekündigte Energie-Aktion nach dem Backup mit Restsekunden; null, wenn nichts geplant ist.</summary>
    public object? PowerCountdown => _powerDeadlineUtc is { } d && _pendingPower.Length > 0
        ? new { id = _powerId, action = _pendingPower, label = PowerLabel(_pendingPower), seconds = Math.Max(0, (int)(d - DateTime.UtcNow).TotalSeconds) }
        : null;
    /// <summary>
    /// "cancel" drops the pending action and the woke-session flag. "now" ends the countdown at
    /// once. Any other word returns "".
    /// </summary>
    public string PowerCommand(string what)   // cancel | now
    {
        if (_pendingPower.Length == 0) return "Es ist nichts geplant.";
        if (what == "cancel") { Console.WriteLine("Schlafen legen/Herunterfahren nach dem Backup wurde abgebrochen."); _pendingPower = ""; _powerDeadlineUtc = null; _wokeSession = false; return "Abgebrochen – der PC bleibt an."; }
        // Runs only when nothing is running or queued; otherwise PowerTick clears the deadline and
        // the countdown restarts later.
        if (what == "now") { _powerDeadlineUtc = DateTime.UtcNow; PowerTick(); return "OK"; }
        return "";
    }
    private void PowerTick()
    {
        var cfg = Config.Current;
        // Aufwachen erkennen: vergeht deutlich mehr Wanduhr-Zeit als Wachzeit, hat der PC geschlafen
        var aw = Platform.AwakeMilliseconds; var wnow = DateTime.UtcNow;
        // If more than 60 seconds of wall time passed than awake time, the PC slept. For example,
        // 3,620,000 ms wall time against 20,000 ms awake means a wake 20 seconds ago.
        if (_lastTickAwake >= 0 && (wnow - _lastTickWall).TotalMilliseconds - (aw - _lastTickAwake) > 60000)
        { _lastResumeUtc = wnow - TimeSpan.FromMilliseconds(Math.Max(0, aw - _lastTickAwake)); Console.WriteLine($"PC ist aufgewacht ({_lastResumeUtc.ToLocalTime():HH:mm})."); }
        _lastTickAwake = aw; _lastTickWall = wnow;
        // Weckzeit für den nächsten Termin der Backups, die den PC dafür aufwecken dürfen
        var now = DateTime.Now;
        DateTime? wake = null;
        foreach (var j in cfg.Jobs.Where(j => j.Enabled && j.Schedule.WakeToRun && j.Schedule.Kind is ScheduleKind.Daily or ScheduleKind.Weekly or ScheduleKind.Monthly or ScheduleKind.Hourly))
        {
            // Slots are searched from one minute ahead, so a slot that is just due does not set a
            // timer for now.
            var n = Schedule.NextSlotAfter(j.Schedule, now.AddMinutes(1));
            if (n != null && (wake == null || n < wake)) wake = n;
        }
        // Only when a wake is needed, at most every six hours; a non-empty answer is an error
        // text.
        if (wake != null && (DateTime.UtcNow - _wakeAllowedChecked).TotalHours > 6)
        { _wakeAllowedChecked = DateTime.UtcNow; if (Platform.EnsureWakeTimersAllowed() is { Length: > 0 } w) Console.Error.WriteLine(w); }   // Weck-Timer in den Energieoptionen erlaubt?
        // Sets the timer one minute before the earliest slot; passing null when no slot exists.
        var f = Platform.SetWakeTimer(wake?.AddMinutes(-1).ToUniversalTime());      // eine Minute vor dem Termin wecken
        if (f.Length > 0) Console.Error.WriteLine(f);
        // Kurz vor und nach einem solchen Termin den PC wach halten
        var inWakeWindow = cfg.Jobs.Any(j => j.Enabled && j.Schedule.WakeToRun && Schedule.NextSlotAfter(j.Schedule, now.AddSeconds(-30)) is { } k && (k - now).TotalMinutes >= -1 && (k - now).TotalMinutes <= 3);
        if (inWakeWindow && _awakeHold == null) _awakeHold = Platform.PreventSleep();
        else if (!inWakeWindow && _awakeHold != null && _running.IsEmpty) { _awakeHold.Dispose(); _awakeHold = null; }
        // Energie-Aktion nach dem Backup: erst wenn nichts mehr läuft, nach einem Countdown
        if (_pendingPower.Length == 0) { if (_running.IsEmpty && _queue.IsEmpty) _wokeSession = false; return; }
        // While work is running or queued, the countdown is cancelled and restarts after the last
        // job.
        if (!_running.IsEmpty || !_queue.IsEmpty) { _powerDeadlineUtc = null; return; }
        // The first idle tick starts the 120-second countdown with a new id and returns, giving
        // the tray time to show it.
        if (_powerDeadlineUtc == null) { _powerDeadlineUtc = DateTime.UtcNow.AddSeconds(PowerCountdownSeconds); _powerId = Guid.NewGuid().ToString("N")[..8]; Console.WriteLine($"Backups fertig – PC wird in {PowerCountdownSeconds} Sekunden {PowerLabel(_pendingPower)}."); return; }
        if (DateTime.UtcNow < _powerDeadlineUtc) return;
        // State is cleared before the action, so a PC that resumes does not repeat it.
        var a = _pendingPower; _pendingPower = ""; _powerDeadlineUtc = null; _wokeSession = false; _awakeHold?.Dispose(); _awakeHold = null;
        Watchdog.SendAsync("heartbeat", null, null, default);
        var msg = Platform.PowerAction(a); Console.WriteLine("Nach dem Backup: " + msg);
    }

    // Benutzeraktivität meldet der Tray; ohne Meldung seit 90 Sekunden gilt der PC als unbenutzt.
    private readonly object _idleLock = new();
    /// <summary>
    /// _activityUtc is the latest known user input; _idleReportUtc is when the tray last reported.
    /// </summary>
    private DateTime _activityUtc = DateTime.UtcNow, _idleReportUtc = DateTime.UtcNow;
    /// <summary>
    /// Input time is derived as now minus the reported idle seconds and only moves forward. For
    /// example, 120 idle seconds reported at 10:00:00 gives 09:58:00. Bandwidth is recomputed
    /// afterwards.
    /// </summary>
    public void ReportIdle(int idleSeconds)
    { lock (_idleLock) { var now = DateTime.UtcNow; _idleReportUtc = now; var act = now.AddSeconds(-Math.Max(0, idleSeconds)); if (act > _activityUtc) _activityUtc = act; } UpdateBandwidth(); }
    /// <summary>
    /// Without a tray report for 90 seconds, 1,000,000 minutes is returned, so the PC counts as
    /// long unused.
    /// </summary>
    public double UnusedMinutes { get { lock (_idleLock) { var now = DateTime.UtcNow; return now - _idleReportUtc >= TimeSpan.FromSeconds(90) ? 1_000_000 : (now - _activityUtc).TotalMinutes; } } }
    /// <summary>Sitzt gerade jemand am PC (Tray meldet sich und die letzte Eingabe liegt weniger als IdleMinutes zurück)?</summary>
    public bool UserActive { get { lock (_idleLock) { var now = DateTime.UtcNow; return now - _idleReportUtc < TimeSpan.FromSeconds(90) && now - _activityUtc < TimeSpan.FromMinutes(Math.Max(1, Config.Current.Settings.IdleMinutes)); } } }
    /// <summary>Bandbreite für alle laufenden Backups setzen: die kleinste gültige Grenze in MB/s (0 = unbegrenzt).</summary>
    public int UpdateBandwidth()
    {
        var cfg = Config.Current; var active = UserActive; int eff = 0;
        foreach (var id in _progress.Keys)
        {
            var j = cfg.Jobs.FirstOrDefault(x => x.Id == id); if (j == null) continue;
            var b = _speed.TryGetValue(id, out var s) ? s : Bandwidth.Limit(cfg.Settings, j.Schedule.BandwidthLimitMBps, DateTime.Now, active);
            if (b > 0 && (eff == 0 || b < eff)) eff = b;
        }
        // Written only while jobs run, so the last limit stays in place when none do.
        if (!_progress.IsEmpty) StreamUtil.BandwidthLimitBytesPerSec = (long)eff * 1024 * 1024;
        return eff;
    }

    /// <summary>
    /// One scheduler pass every 20 seconds. It runs the periodic helpers, queues timed, USB and
    /// startup jobs, and sends heartbeats, reports, reminders and capacity warnings. It also starts
    /// consistency checks, disk-health reads and daily cleanup.
    /// </summary>
    private void Tick()
    {
        LicenseTick();
        try { UpdateBandwidth(); } catch { }
        try { DiskTick(force: true); } catch { }
        try { NetTick(); } catch { }
        try { UpdateTick(); } catch { }
        try { PowerTick(); } catch (Exception e) { Console.Error.WriteLine("Energie: " + e.Message); }
        var cfg = Config.Current;
        var now = DateTime.Now;
        // Read once per tick; with OnlyOnAcPower set on battery, timed and startup jobs are not
        // started.
        var powerOk = PowerOk(cfg.Settings);

        foreach (var job in cfg.Jobs.Where(j => j.Enabled))
        {
            var st = State.Get(job.Id);
            // Only timed schedule kinds are handled here; manual, USB-connect and desktop jobs
            // start elsewhere.
            if (powerOk && job.Schedule.Kind is not (ScheduleKind.Manual or ScheduleKind.OnUsbConnect or ScheduleKind.Desktop))
            {
                var last = Schedule.LastSlotAtOrBefore(job.Schedule, now);
                if (last != null)
                {
                    var slotUtc = last.Value.ToUniversalTime();
                    var created = job.CreatedUtc;
                    // On the first pass only the marker is set. A slot up to three minutes old
                    // that lies after the job's creation starts at once.
                    if (st.LastScheduledSlotUtc == null)
                    {
                        // Erster Durchlauf: Marker setzen; nur ein gerade eben fälliger Termin startet sofort
                        State.Update(job.Id, s => s.LastScheduledSlotUtc = slotUtc);
                        if ((now - last.Value).TotalMinutes <= 3 && slotUtc > created) Enqueue(job.Id, false);
                    }
                    else if (slotUtc > st.LastScheduledSlotUtc.Value)
                    {
                        // A slot counts as live within three minutes. Older slots run only with
                        // CatchUpMissed and only when they lie after the job's creation.
                        var live = (now - last.Value).TotalMinutes <= 3;
                        if (live && powerOk) Enqueue(job.Id, false);
                        else if (!live && job.Schedule.CatchUpMissed && slotUtc > created) Enqueue(job.Id, false, catchUp: true);
                        // The marker always advances, so several missed slots give at most one
                        // catch-up run, and a missed slot without catch-up is dropped.
                        State.Update(job.Id, s => s.LastScheduledSlotUtc = slotUtc);
                    }
                }
            }

            // USB: Start beim Anschließen
            if (job.Target.Kind == TargetKind.Usb)
            {
                // Only the change from absent to present counts as plugging in.
                var present = TargetResolver.FindUsbDrive(job.Target) != null;
                var was = _usbPresent.Contains(job.Id);
                if (present && !was)
                {
                    _usbPresent.Add(job.Id);
                    // A newly plugged disk gets its health read within about a minute instead of
                    // waiting for the six-hour cycle.
                    if (_nextDiskCheck > DateTime.UtcNow.AddMinutes(1)) _nextDiskCheck = DateTime.UtcNow.AddMinutes(1);   // angesteckte Platte bald auf Gesundheit prüfen
                    if (job.Schedule.Kind == ScheduleKind.OnUsbConnect) Enqueue(job.Id, false);
                    else if (job.Schedule.CatchUpMissed && st.LastErrorCode == "USB-404") Enqueue(job.Id, false, catchUp: true);
                }
                else if (!present && was) _usbPresent.Remove(job.Id);
            }
        }

        // Start mit Windows: einmal pro PC-Start, nach der eingestellten Verzögerung
        var uptime = TimeSpan.FromMilliseconds(Environment.TickCount64);
        var boot = DateTime.UtcNow - uptime;
        foreach (var job in cfg.Jobs.Where(j => j.Enabled && !j.Imported && j.Schedule.Kind == ScheduleKind.OnStartup))
        {
            var st = State.Get(job.Id);
            // A stored boot time within three minutes means this start was already handled.
            if (st.LastBootUtc is { } lb && Math.Abs((lb - boot).TotalMinutes) < 3) continue;   // gleicher Start
            if (uptime.TotalMinutes < Math.Max(0, job.Schedule.StartupDelayMinutes)) continue;
            // On a day not allowed, the start counts as handled so the job does not run later the
            // same session.
            if (!Schedule.StartupDayAllowed(job.Schedule, boot.ToLocalTime())) { State.Update(job.Id, s => s.LastBootUtc = boot); continue; }   // an diesem Tag nicht – für diesen Start erledigt
            // With power not OK, the start is not marked and is tried again on the next tick.
            if (powerOk)
            {
                State.Update(job.Id, s => s.LastBootUtc = boot);
                Enqueue(job.Id, false);
            }
        }

        // regelmäßige Meldung an die Website
        int min = Math.Max(5, cfg.Settings.Watchdog.HeartbeatMinutes);
        if ((DateTime.UtcNow - _lastHeartbeat).TotalMinutes >= min)
        { _lastHeartbeat = DateTime.UtcNow; Watchdog.SendAsync("heartbeat", Runner.Plans(cfg)); }

        // Wochenbericht per Mail: montags ab 8 Uhr
        if (now.DayOfWeek == DayOfWeek.Monday && now.Hour >= 8 && cfg.Settings.Mail.Weekly)
        {
            if (cfg.Jobs.Any(j => j.Notify.OnSuccess == SuccessMail.Weekly))
            {
                // "__weekly" is a pseudo job id in state holding the last send time; a gap of more
                // than six days allows one mail per Monday.
                var last = State.Get("__weekly");
                if (last.MarkerUtc == null || (DateTime.UtcNow - last.MarkerUtc.Value).TotalDays > 6)
                { State.Update("__weekly", s => s.MarkerUtc = DateTime.UtcNow); _ = SendWeeklyAsync(cfg); }
            }
        }

        var ra = cfg.Settings.Ransomware;
        // Rotation applies only to enabled USB jobs with rotation on and at least two disks.
        var rotating = cfg.Jobs.Where(j => j.Enabled && !j.Imported && j.Target.Kind == TargetKind.Usb && j.Target.UsbRotate && j.Target.UsbDiskIds.Count >= 2).ToList();
        // Backup-Platte tauschen – am Tauschtag ab 9 Uhr einmal melden
        if (now.Hour >= 9) foreach (var job in rotating)
        {
            var st = State.Get(job.Id); var info = UsbRotation.Evaluate(job.Target, st);
            if (info == null || !info.Due) continue;
            // At most one swap note per 23 hours per job.
            if (st.RotateNoticeUtc is { } rn && (DateTime.UtcNow - rn).TotalHours < 23) continue;   // heute schon gemeldet
            State.Update(job.Id, s => s.RotateNoticeUtc = DateTime.UtcNow);
            _trayNotes.Enqueue(new TrayNote("rot" + job.Id + now.Ticks, "Backup-Platte tauschen", job.Name + ": " + info.Text, "info"));
            if (job.Notify.OnSwap) _ = Watchdog.SendMailAsync(new Dictionary<string, object> { ["kind"] = "reminder", ["text"] = $"Backup „{job.Name}“: {info.Text}" });
        }
        // Speicherplatz am Ziel wird knapp
        foreach (var job in cfg.Jobs.Where(j => j.Enabled && !j.Imported))
        {
            var st = State.Get(job.Id);
            var cap = Capacity.ForJob(job, st);
            if (cap == null) continue;
            // Back to "ok" clears the stored level, so the next shortage warns again at once.
            if (cap.Level == "ok") { if (st.CapacityNoticeLevel.Length > 0) State.Update(job.Id, s => s.CapacityNoticeLevel = ""); continue; }    // wieder okay → nächste Warnung wieder möglich
            // A first warning or a rise to "bad" counts as worse and is shown at once. Falling
            // from "bad" to "warn" is not worse, so it waits for the seven-day repeat after 08:00.
            var worse = st.CapacityNoticeLevel != cap.Level && (st.CapacityNoticeLevel == "" || cap.Level == "bad");
            if (!worse && st.CapacityNoticeUtc is { } cu && (DateTime.UtcNow - cu).TotalDays < 7) continue;
            if (now.Hour < 8 && !worse) continue;   // Wiederholungen erst ab 8 Uhr
            State.Update(job.Id, s => { s.CapacityNoticeUtc = DateTime.UtcNow; s.CapacityNoticeLevel = cap.Level; });
            var title = job.Target.Kind == TargetKind.DalnozoStorage ? "TalriZa Speicher wird voll" : "Backup-Ziel wird voll";
            _trayNotes.Enqueue(new TrayNote("cap" + job.Id + now.Ticks, title, job.Name + ": " + cap.Text, cap.Level == "bad" ? "warn" : "info"));
            if (job.Notify.OnTargetFull) _ = Watchdog.SendMailAsync(new Dictionary<string, object> { ["kind"] = "notice", ["title"] = title, ["level"] = cap.Level, ["text"] = $"Backup „{job.Name}“: {cap.Text}" });
        }
        // Erinnerung „Backup-Platte tauschen“ (1x pro Woche am gewählten Tag ab 9 Uhr) — für USB-Backups ohne Plattentausch
        if (ra.OfflineCopyReminder && now.DayOfWeek == ra.ReminderDay && now.Hour >= 9 && cfg.Jobs.Any(j => j.Enabled && j.Target.Kind == TargetKind.Usb && !rotating.Contains(j)))
        {
            var last = State.Get("__reminder");
            if (last.MarkerUtc == null || (DateTime.UtcNow - last.MarkerUtc.Value).TotalDays > 6)
            {
                State.Update("__reminder", s => s.MarkerUtc = DateTime.UtcNow);
                _trayNotes.Enqueue(new TrayNote("rem" + now.Ticks, "Backup-Platte tauschen", "Heute ist Tausch-Tag: Bitte die Backup-Festplatte wechseln und eine davon außer Haus bringen. So bleibt immer eine Kopie sicher – auch bei Ransomware, Feuer oder Diebstahl.", "info"));
                if (cfg.Settings.Mail.SwapReminder) _ = Watchdog.SendMailAsync(new Dictionary<string, object> { ["kind"] = "reminder" });
            }
        }

        // Konsistenz-Prüfung im Leerlauf
        try { MaybeStartCheck(cfg); } catch (Exception e) { Console.Error.WriteLine(e); }

        // Gesundheit der Platten: alle 6 Stunden
        if (DateTime.UtcNow >= _nextDiskCheck) { _nextDiskCheck = DateTime.UtcNow.AddHours(6); _ = CheckDisksAsync(); }

        // Aufräumen: alte Protokolle und Reste in Temp, einmal am Tag
        if ((DateTime.UtcNow - _lastCleanup).TotalHours > 24)
        {
            _lastCleanup = DateTime.UtcNow;
            try { Log.Cleanup(cfg.Settings.LogRetentionDays); } catch { }
            // Temp folders unchanged for two days are deleted with their contents; errors stop the
            // rest of this sweep.
            try { foreach (var d in Directory.EnumerateDirectories(AppPaths.TempDir)) if (Directory.GetLastWriteTime(d) < DateTime.Now.AddDays(-2)) Directory.Delete(d, true); } catch { }   // Reststände abgebrochener Backups / Wiederherstellungen
        }
    }

    // ───────────── Konsistenz-Prüfung des Backups (im Hintergrund, unterbrechbar) ─────────────
    /// <summary>Fällig? Nur aktive Backups mit Prüfung, die schon einmal gelaufen sind; eine angefangene Prüfung wird fortgesetzt, sonst nach dem eingestellten Abstand; nach einem Fehlschlag erst nach der Wartezeit.</summary>
    public bool CheckDue(BackupJob j)
    {
        if (!j.Enabled || j.Imported || !j.Consistency.Enabled) return false;
        var st = State.Get(j.Id);
        if (st.LastRunUtc == null) return false;
        if (_checkRetryAfter.TryGetValue(j.Id, out var retry) && DateTime.UtcNow < retry) return false;
        return st.CheckCursor.Length > 0 || st.CheckLastUtc == null || DateTime.UtcNow - st.CheckLastUtc.Value >= j.Consistency.Every - TimeSpan.FromMinutes(30);
    }

    /// <summary>Startet im Leerlauf die fälligste Konsistenz-Prüfung – nicht, wenn ein Backup läuft, wartet oder in den nächsten 15 Minuten ansteht.</summary>
    private void MaybeStartCheck(Configuration cfg)
    {
        if (_check != null || !_running.IsEmpty || !_queue.IsEmpty || !PowerOk(cfg.Settings)) return;
        var now = DateTime.Now;
        foreach (var j in cfg.Jobs.Where(j => j.Enabled && j.Schedule.Kind is ScheduleKind.Daily or ScheduleKind.Weekly or ScheduleKind.Monthly or ScheduleKind.Hourly))
        { if (Schedule.NextSlotAfter(j.Schedule, now) is { } n && (n - now).TotalMinutes < 15) return; }   // ein Backup steht bald an
        // Interrupted checks come first, then the job checked longest ago; jobs never checked sort
        // as MinValue and lead that group.
        var due = cfg.Jobs.Where(CheckDue).OrderBy(j => State.Get(j.Id).CheckCursor.Length > 0 ? 0 : 1).ThenBy(j => State.Get(j.Id).CheckLastUtc ?? DateTime.MinValue).FirstOrDefault();
        if (due == null) return;
        // A missing USB disk postpones this job's check by 30 minutes.
        if (due.Target.Kind == TargetKind.Usb && TargetResolver.FindUsbDrive(due.Target) == null) { _checkRetryAfter[due.Id] = DateTime.UtcNow.AddMinutes(30); return; }
        StartCheck(due, manual: false);
    }

    /// <summary>Prüfung starten (geplant oder von Hand). Liefert sofort; der Fortschritt steht in CurrentCheck.</summary>
    public bool StartCheck(BackupJob job, bool manual)
    {
        if (_check != null || !_running.IsEmpty) return false;
        var run = new CheckRun { JobId = job.Id, JobName = job.Name, Manual = manual };
        _check = run;
        _ = Task.Run(() =>
        {
            var st = State.Get(job.Id);
            try
            {
                // A JSON round-trip copy, so turning off eject below does not alter the configured
                // target.
                var t = System.Text.Json.JsonSerializer.Deserialize<TargetConfig>(System.Text.Json.JsonSerializer.Serialize(job.Target, Json.Options), Json.Options)!;   // Kopie der Zieleinstellungen
                t.EjectAfterBackup = false;                                                        // nach der Prüfung nicht auswerfen
                using var storage = new TargetResolver(Platform).Open(t, job.FolderName, _ => { }, true);
                var password = job.Archive.Encrypt ? Platform.UnprotectSecret(job.Archive.PasswordProtected) : null;
                // Resumes from the stored cursor and reports progress into run; the token lets
                // PauseCheck interrupt it.
                var r = ConsistencyChecker.Run(job, storage, password, job.Consistency.Full, st.CheckCursor,
                    (ph, d, tot) => { run.Phase = ph; run.Done = d; run.Total = tot; }, run.Cts.Token);
                _checkRetryAfter.TryRemove(job.Id, out _);
                if (!r.Completed)
                {   // unterbrochen: Stand merken, später weitermachen
                    // An interrupted pass keeps the previous cursor if none was returned. The pass
                    // start is set once, while problems and bytes add up across pieces.
                    State.Update(job.Id, s => { s.CheckCursor = r.Cursor.Length > 0 ? r.Cursor : s.CheckCursor; s.CheckPassStartUtc ??= run.StartedUtc; s.CheckPassProblems.AddRange(r.Problems); s.CheckPassBytes += r.Bytes; });
                    return;
                }
                var problems = new List<string>(); string status = "", summary = "";
                State.Update(job.Id, s =>
                {
                    // Problems of all pieces are merged, de-duplicated and capped at 300.
                    problems = s.CheckPassProblems.Concat(r.Problems).Distinct().Take(300).ToList();
                    long bytes = s.CheckPassBytes + r.Bytes;
                    // File counts are grouped with dots, e.g. 12,345 becomes "12.345 Dateien".
                    var n = r.Kind switch { "images" => r.Total + " Image(s)", "archives" => r.Total + " Archiv(e)", _ => r.Total.ToString("N0").Replace(',', '.') + " Dateien" };
                    status = problems.Count == 0 ? "ok" : "error";
                    summary = problems.Count == 0 ? n + " geprüft" + (bytes > 0 ? ", " + Format.Bytes(bytes) + " gelesen" : "") + " – alles in Ordnung." : $"{problems.Count} Problem(e) gefunden ({n} geprüft).";
                    s.CheckLastUtc = DateTime.UtcNow; s.CheckStatus = status; s.CheckSummary = summary; s.CheckProblems = problems; s.CheckCursor = ""; s.CheckPassStartUtc = null; s.CheckPassProblems = new(); s.CheckPassBytes = 0;
                });
                if (status == "error")
                {
                    var fresh = State.Get(job.Id);
                    var detail = string.Join("\n", fresh.CheckProblems.Take(8));
                    _trayNotes.Enqueue(new TrayNote("chk" + job.Id + DateTime.UtcNow.Ticks, "Konsistenz-Prüfung: Problem gefunden", job.Name + ": " + summary, "error"));
                    if (job.Notify.OnCheckProblem) _ = Watchdog.SendMailAsync(new Dictionary<string, object> { ["kind"] = "notice", ["title"] = "Konsistenz-Prüfung: Problem im Backup", ["level"] = "bad", ["text"] = $"Bei der Prüfung des Backups „{job.Name}“ wurden Probleme gefunden: {summary}\n\n{detail}\n\nBitte das Backup erneut laufen lassen und das Ziel prüfen (z. B. Datenträger mit chkdsk)." });
                }
                // Forces a heartbeat on the next Tick so the website sees the result.
                _lastHeartbeat = DateTime.MinValue;     // Prüfungs-Status gleich an die Website melden
            }
            catch (Exception ex)
            {
                _checkRetryAfter[job.Id] = DateTime.UtcNow.AddHours(1);
                var msg = ex.Message;
                // The failure is appended to an existing summary only when a completed check
                // exists; otherwise it replaces it.
                State.Update(job.Id, s => s.CheckSummary = (s.CheckSummary.Length > 0 && s.CheckLastUtc != null ? s.CheckSummary + " · " : "") + "Letzter Versuch: " + msg);
                if (manual) _trayNotes.Enqueue(new TrayNote("chkx" + job.Id + DateTime.UtcNow.Ticks, "Konsistenz-Prüfung nicht möglich", job.Name + ": " + msg, "warn"));
            }
            finally { _check = null; run.Cts.Dispose(); }
        });
        return true;
    }

    /// <summary>Vor jedem Backup: laufende Prüfung abbrechen; sie setzt später an der gemerkten Stelle fort.</summary>
    public void PauseCheck(string why)
    {
        try { _check?.Cts.Cancel(); } catch { }
    }

    // ───────────── Gesundheit der Festplatten ─────────────
    private void LoadDiskHealth()
    {
        try
        {
            if (File.Exists(DiskHealthFile)) DiskHealth = Json.Read<DiskHealthState>(DiskHealthFile) ?? new DiskHealthState();
        }
        catch { DiskHealth = new DiskHealthState(); }
    }

    /// <summary>Werte aller Platten lesen, bewerten, speichern und Verschlechterungen melden. Läuft schon eine Prüfung, wird auf deren Ergebnis gewartet.</summary>
    public async Task<DiskHealthState> CheckDisksAsync()
    {
        if (Interlocked.Exchange(ref _diskCheckRunning, 1) == 1)
        {
            while (_diskCheckRunning == 1) await Task.Delay(500);
            return DiskHealth;
        }
        try
        {
            List<PhysicalDiskHealth>? disks;
            try { disks = await Task.Run(() => Platform.ReadDiskHealth()); }
            catch (Exception e) { disks = null; DiskHealth.Error = "Die Platten-Werte konnten nicht gelesen werden: " + e.Message; }
            var now = DateTime.UtcNow;
            List<DiskHealthEntry> notify;
            lock (_diskLock)
            {
                // The stored result is loaded lazily, once per process, before merging.
                if (DiskHealth.CheckedUtc == null) LoadDiskHealth();
                // A failed read keeps the previous disks, sets an error text and a check time, and
                // is saved.
                if (disks == null)
                {
                    if (DiskHealth.Error.Length == 0) DiskHealth.Error = "Die Platten-Werte konnten nicht gelesen werden.";
                    DiskHealth.CheckedUtc = now;
                    SaveDiskHealth();
                    return DiskHealth;
                }
                var backupLetters = BackupDriveLetters();
                // A disk counts as a backup disk when any of its drive letters is a backup drive
                // letter.
                var fresh = disks.Select(d => DiskHealthCheck.Evaluate(d, d.Drives.Any(l => backupLetters.Contains(l.ToUpperInvariant())), now)).ToList();
                // Merge combines fresh readings with known disks, so disks that are not plugged in
                // stay listed.
                DiskHealth.Disks = DiskHealthCheck.Merge(DiskHealth.Disks, fresh, now);
                DiskHealth.CheckedUtc = now;
                DiskHealth.Error = "";
                notify = DiskHealthCheck.ToNotify(DiskHealth);
                SaveDiskHealth();
            }
            // Notes and mails are sent after leaving the lock.
            foreach (var d in notify)
            {
                var title = d.Level == "bad" ? "Festplatte: Ausfall droht – " + d.Name : "Festplatte prüfen – " + d.Name;
                var what = (d.IsSystem ? "Systemplatte" : d.IsBackup ? "Backup-Platte" : "Platte") + (d.Drives.Length > 0 ? " (" + d.Drives + ")" : "");
                _trayNotes.Enqueue(new TrayNote("disk" + d.Key + now.Ticks, title, what + ": " + d.Text, d.Level == "bad" ? "error" : "warn"));
                if (Config.Current.Settings.Mail.DiskHealth) _ = Watchdog.SendMailAsync(new Dictionary<string, object> { ["kind"] = "notice", ["title"] = title, ["level"] = d.Level, ["text"] = $"{what} „{d.Name}“: {d.Text}" });
            }
            // Forces a heartbeat so the website sees new warnings soon.
            if (notify.Count > 0) _lastHeartbeat = DateTime.MinValue;
            return DiskHealth;
        }
        finally { Interlocked.Exchange(ref _diskCheckRunning, 0); }
    }

    private void SaveDiskHealth()
    {
        try { Json.WriteAtomic(DiskHealthFile, DiskHealth); } catch { }
    }

    /// <summary>Laufwerksbuchstaben, auf denen Backups landen (Wechselplatten und Ordner-Ziele).</summary>
    private HashSet<string> BackupDriveLetters()
    {
        var letters = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in TargetResolver.ListDrives())
            if (d.DiskId != null) letters.Add(d.Root.TrimEnd('\\', '/').ToUpperInvariant());
        foreach (var j in Config.Current.Jobs.Where(j => j.Target.Kind == TargetKind.Local && j.Target.Path.Length >= 2 && j.Target.Path[1] == ':'))
            letters.Add(j.Target.Path[..2].ToUpperInvariant());
        return letters;
    }

    /// <summary>
    /// Returns null until disk health has been read or loaded once.
    /// </summary>
    private object? DiskReport()
    {
        lock (_diskLock)
        {
            if (DiskHealth.CheckedUtc == null) LoadDiskHealth();
            if (DiskHealth.CheckedUtc is not { } checkedUtc) return null;
            return new
            {
                checkedUtc = checkedUtc.ToString("o"),
                disks = DiskHealth.Disks.Select(d => new { name = d.Name, kind = d.Kind, size = d.Size, drives = d.Drives, isSystem = d.IsSystem, isBackup = d.IsBackup, level = d.Level, text = d.Text,
                    temperature = d.Temperature, wear = d.Wear, powerOnHours = d.PowerOnHours, readErrors = d.ReadErrors, writeErrors = d.WriteErrors, seenUtc = d.SeenUtc.ToString("o"), present = d.Present }).ToList()
            };
        }
    }

    /// <summary>
    /// True unless OnlyOnAcPower is set on Windows; then the current AC state decides.
    /// </summary>
    private static bool PowerOk(AppSettings s)
    {
        if (!s.OnlyOnAcPower || !OperatingSystem.IsWindows()) return true;
        return PowerStatus.OnAcPower();
    }

    /// <summary>
    /// Collects the last seven days' runs oldest first; no mail is sent for an empty week.
    /// </summary>
    private async Task SendWeeklyAsync(Configuration cfg)
    {
        var recent = Log.Recent(7, null).OrderBy(r => r.StartUtc)
            .Select(r => new Dictionary<string, string> { ["time"] = r.StartUtc.ToLocalTime().ToString("dd.MM. HH:mm"), ["jobName"] = r.JobName, ["status"] = r.Status.ToString(), ["summary"] = r.Summary }).ToList();
        if (recent.Count == 0) return;
        await Watchdog.SendMailAsync(new Dictionary<string, object> { ["kind"] = "weekly", ["runs"] = recent });
    }

    /// <summary>
    /// Disposes all watchers and creates new ones only when detection and honeypot files are both
    /// on, one for each existing source folder of enabled file jobs. Folders are compared
    /// case-insensitively.
    /// </summary>
    private void RebuildWatchers()
    {
        lock (_watchers)
        {
            foreach (var w in _watchers) w.Dispose();
            _watchers.Clear();
            var cfg = Config.Current;
            if (!cfg.Settings.Ransomware.DetectionEnabled || !cfg.Settings.Ransomware.HoneypotFiles) return;
            var folders = cfg.Jobs.Where(j => j.Enabled && j.Type == JobType.Files).SelectMany(j => j.Sources).Distinct(StringComparer.OrdinalIgnoreCase);
            foreach (var f in folders)
            {
                try
                {
                    if (!Directory.Exists(f)) continue;
                    // Makes sure the honeypot files exist before watching them.
                    Honeypots.Ensure(new[] { f }, _ => { });
                    // Only files starting with "~dalnozo-" directly in the folder are watched,
                    // not subfolders.
                    var w = new FileSystemWatcher(f, Honeypots.NamePattern) { IncludeSubdirectories = false, NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite | NotifyFilters.Attributes };
                    w.Changed += (_, e) => HoneypotTouched(e.FullPath);
                    w.Deleted += (_, e) => HoneypotTouched(e.FullPath);
                    // For renames, the old name is checked, because that is the honeypot that
                    // disappeared.
                    w.Renamed += (_, e) => HoneypotTouched(e.OldFullPath);
                    w.EnableRaisingEvents = true;
                    _watchers.Add(w);
                }
                catch { }
            }
        }
    }

    /// <summary>
    /// Runs in the background. It rechecks the folder after a short delay, and files that are back
    /// in place raise no alarm. A confirmed change sets the alarm, queues a note, logs a run record
    /// and sends a mail and an alarm message.
    /// </summary>
    private void HoneypotTouched(string path)
    {
        _ = Task.Run(async () =>
        {
            await Task.Delay(1500);                      // kurz warten – oft werden mehrere Schutzdateien gleichzeitig angefasst
            var folder = Path.GetDirectoryName(path)!;
            // Returns the names of honeypot files that were changed or are missing.
            var tampered = Honeypots.Check(new[] { folder });
            if (tampered.Count == 0) return;             // wieder da → kein Alarm
            // At most one alarm every 30 minutes, across all folders; the lock lets only one of
            // several events that arrive together through.
            lock (_honeypotLock)
            {
                if (DateTime.UtcNow - _lastHoneypotAlarm < TimeSpan.FromMinutes(30)) return;
                _lastHoneypotAlarm = DateTime.UtcNow;
            }
            var text = $"Eine Schutzdatei in {folder} wurde verändert oder gelöscht: {string.Join(", ", tampered.Select(Path.GetFileName))}. " +
                       "Das ist ein typisches Zeichen für Ransomware. Backups dieses Ordners werden gestoppt, bis du die Lage geprüft hast.";
            Alarm = new AlarmInfo(DateTime.UtcNow, "Schutzdatei verändert", text, null);
            _trayNotes.Enqueue(new TrayNote("hp" + DateTime.UtcNow.Ticks, "ALARM: Schutzdatei verändert", text, "alarm"));
            var cfg = Config.Current;
            var rec = new RunRecord { JobName = "Ransomware-Wächter", Status = RunStatus.Alarm, Summary = "Schutzdatei verändert", ErrorCode = "RANSOMWARE", Reason = text,
                Fix = "PC prüfen, im Zweifel vom Netz trennen und IT-Betreuer anrufen. Fehlalarm? Im Programm unter Ransomware-Schutz freigeben.", EndUtc = DateTime.UtcNow };
            rec.Lines.AddRange(tampered);
            try { Log.Append(rec); } catch { }
            // A job object made only for the mail text, pointing at the affected folder.
            var job = new BackupJob { Name = "Ransomware-Wächter", Target = new TargetConfig { Kind = TargetKind.Local, Path = folder } };
            await Watchdog.SendMailAsync(JobRunner.RunMail(job, rec));
            _ = Watchdog.SendAsync("alarm", Runner.Plans(cfg), new { message = text });
        });
    }

    // Zugriffe für Admin-Oberfläche, Tray und Website.
    private Configuration AdminConfig() => Config.Current;
    /// <summary>
    /// Callbacks handed to components in the constructor; each reads current state at call time.
    /// </summary>
    private JobState JobStateOf(string id) => State.Get(id);
    private Configuration TrayConfig() => Config.Current;
    private (string Url, string Key) WatchdogIdentity() => Watchdog.GetIdentity();
    private object? LicenseReport() => License.Report();
    private object? DiskHealthReport() => DiskReport();
    /// <summary>
    /// Empty triple when no server URL is configured; otherwise the URL plus the watchdog's id and
    /// key.
    /// </summary>
    private (string Url, string Id, string Key) WebsiteLink()
    {
        var url = Config.Current.Settings.Watchdog.ServerUrl;
        if (string.IsNullOrWhiteSpace(url)) return ("", "", "");
        var (id, key) = Watchdog.GetIdentity();
        return (url, id, key);
    }
    /// <summary>
    /// Raised when the website deleted this PC: disconnects and tells the user that backups keep
    /// running.
    /// </summary>
    private void ServerDeleted() { DisconnectServer(); _trayNotes.Enqueue(new TrayNote("geloescht-" + DateTime.UtcNow.Ticks, "Verbindung zum DALNOZO-Backup-Server getrennt", "Die Daten dieses PCs wurden auf der Website gelöscht. Backups laufen weiter. Wieder verbinden: Einstellungen › Website.", "warn")); }
    /// <summary>Fehlende Verlaufsdaten aus dem Protokoll bzw. dem zwischengespeicherten Manifest nachtragen.</summary>
    private void FillMissingHistory()
    {
        // Jobs with empty history get up to the 60 newest finished, non-cancelled runs of the last
        // 365 days from the log, oldest first.
        foreach (var job in Config.Current.Jobs.Where(j => State.Get(j.Id).RunHistory.Count == 0)) { try { var pts = Log.Recent(365, job.Id).Where(r => r.Status != RunStatus.Cancelled && r.EndUtc != null).OrderBy(r => r.StartUtc).TakeLast(60).Select(r => new RunPoint(r.StartUtc, r.BytesCopied, (r.EndUtc!.Value - r.StartUtc).TotalSeconds, r.FilesCopied, r.Status.ToString())).ToList(); if (pts.Count > 0) State.Update(job.Id, s => s.RunHistory = pts); } catch { } }
        // File jobs without storage stats get them from the cached manifest, together with a first
        // history point; failures per job are ignored.
        foreach (var job in Config.Current.Jobs.Where(j => j.Type == JobType.Files && State.Get(j.Id).Storage == null)) { try
        {
            var mf = Manifest.LoadCache(job.Id);
            if (mf != null) { var st = StorageStats.FromManifest(mf); State.Update(job.Id, s => { s.Storage = st; s.StorageHistory.Add(new StoragePoint(st.MeasuredUtc, st.Total, st.Current)); }); }
        } catch { } }
    }
    private bool IsUserActive() => UserActive;
    private int? SpeedOf(string id) => _speed.TryGetValue(id, out var s) ? s : null;
    private Configuration WebConfig() => Config.Current;

    /// <summary>Neue Hauptversion + „alter Key“ → Hinweis an den Benutzer.</summary>
    private string? KeyUpgradeNote(int gen)
    {
        // No note unless an active license belongs to an older generation than gen.
        var l = License.Info; if (l.State != LicenseState.Active || l.Generation >= gen) return null;
        return $"Für die neue Version ist ein neuer Key nötig (Ihr Key {l.Key} gilt für Version {l.Generation}.x). Bitte bei TalriZa einen neuen Key anfordern: support@vendor.example · 0123 / 4567890. Bis dahin läuft Version {AppInfo.Version} ganz normal weiter.";
    }
    /// <summary>
    /// Replaces the stored progress object as a whole, so readers see either the old or the new
    /// one.
    /// </summary>
    private void SetProgress(ProgressInfo p) => _progress[p.JobId] = p;

    /// <summary>Ist der Fehler dieses Backups schon bestätigt?</summary>
    private bool IsAcknowledged(string id)
    { var st = State.Get(id); return st.Acknowledged && st.LastStatus is RunStatus.Error or RunStatus.Alarm; }
    /// <summary>
    /// Null when the job is not live; the remaining time is null while no progress is known.
    /// </summary>
    private (DateTime StartUtc, double? RemainingSeconds)? LiveTiming(string id)
    {
        if (!_live.TryGetValue(id, out var l)) return null;
        return (l.StartUtc, _progress.TryGetValue(id, out var p) ? p.RemainingSeconds : null);
    }

    private void SetLive(RunRecord r) => _live[r.JobId] = r;
    /// <summary>
    /// Runs the sync on the thread pool so configuration changes do not wait for file work.
    /// </summary>
    private void SyncDesktopShortcutsSoon() => _ = Task.Run(() => { try { SyncDesktopShortcuts(false); } catch { } });
    private void SyncDesktopShortcutsNow() { try { SyncDesktopShortcuts(false); } catch { } }

    /// <summary>
    /// User reported by the tray: name, profile, folders and report time.
    /// </summary>
    public sealed record UserInfo(string Name, string Profile, Dictionary<string, string> Folders, DateTime Utc);

    /// <summary>
    /// One disk wait. DueUtc is when the wait began, Deadline ends it, and RemindUtc hides prompts
    /// until then. WrongId and WrongSinceUtc track a wrong disk and its countdown, GoneSinceUtc
    /// debounces its removal, and ShownLogged limits the "shown" line to once per display.
    /// </summary>
    private sealed class DiskWait { public DateTime Deadline, DueUtc = DateTime.UtcNow; public string ExpectedId = ""; public bool CatchUp, Manual; public DateTime? RemindUtc, WrongSinceUtc, GoneSinceUtc; public string? WrongId; public bool ShownLogged; public readonly List<string> Log = new(); }   // Log: Protokoll der Wartezeit – kommt mit ins Protokoll des Laufs.

    /// <summary>
    /// One status line of the window. Done and Status are set by WatchFinished, and Hidden by
    /// WatchClose.
    /// </summary>
    public sealed class WatchEntry
    {
        public string Key = "", JobId = "", Name = "", Summary = "";
        public DateTime StartedUtc = DateTime.UtcNow, DoneUtc;
        public bool Done, Hidden;
        public RunStatus Status;
    }

    /// <summary>
    /// State of one background task. The work writes progress into it, and StartTask sets the
    /// result fields once the work ends. Hidden and Cts stay internal to the orchestrator.
    /// </summary>
    public sealed class TaskState
    {
        internal bool Hidden;
        internal readonly DateTime CreatedUtc = DateTime.UtcNow;
        public string Id { get; set; } = "";
        public string Title { get; set; } = "";
        public string Phase { get; set; } = "";
        public string Detail { get; set; } = "";
        public string Message { get; set; } = "";
        public double Percent { get; set; }
        public bool Busy { get; set; }
        public bool Done { get; set; }
        public bool Ok { get; set; }
        public bool Cancelled { get; set; }
        public bool Popup { get; set; }
        public DateTime DoneUtc { get; set; }
        public List<string> Lines { get; } = new();
        internal CancellationTokenSource Cts { get; } = new();
    }
}
