/*
 * Decides when to ask for a swap among several USB backup disks, and keeps the shared data paths,
 * JSON settings, configuration and job state that the rest of the program uses. Disk rotation
 * reads the per-disk first-use and last-use times in a job's state, which Record updates after
 * each use. ConfigStore and StateStore each cache one JSON file in memory behind a lock and
 * rewrite the whole file through Json.WriteAtomic on every change. ConfigStore also upgrades older
 * configuration versions step by step while loading.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriZa.Core;

/// <summary>
/// Rotation mehrerer USB-Platten: Nach <c>UsbRotateDays</c> Tagen wird zum Tausch gegen die am längsten
/// nicht benutzte Platte aufgefordert (Anzeige im Ziel).
/// </summary>
public static class UsbRotation
{
    /// <summary>Name einer Platte mit Rückfall auf „Platte N“.</summary>
    public static string NameOf(TargetConfig t, string id, int index)
        => t.UsbDiskNames.TryGetValue(id, out var n) && !string.IsNullOrWhiteSpace(n) ? n.Trim() : $"Platte {index + 1}";

    public sealed record DiskInfo(string Id, string Name, DateTime? LastUtc, bool Current);

    /// <param name="Disks">alle Platten in Reihenfolge</param>
    /// <param name="CurrentName">die zuletzt benutzte Platte</param>
    /// <param name="NextName">die als Nächste anzusteckende Platte; "" ohne Rotation</param>
    public sealed record Info(bool Enabled, bool Due, string Text, List<DiskInfo> Disks, string CurrentName, string NextName);

    /// <param name="nowUtc">Stand „jetzt" (UTC); <c>null</c> = aktuelle Uhr.</param>
    public static Info? Evaluate(TargetConfig t, JobState s, DateTime? nowUtc = null)
    {
        // Non-USB targets and USB targets without registered disks get no rotation info at all
        // (null), not a disabled Info.
        if (t.Kind != TargetKind.Usb || t.UsbDiskIds.Count == 0) return null;
        var now = nowUtc ?? DateTime.UtcNow;
        // Disks with no recorded use map to null, so they can never be the current disk.
        Func<string, DateTime?> lastOf = id => s.UsbDiskLastUtc.TryGetValue(id, out var d) ? d : null;
        // „dran" = die zuletzt benutzte Platte.
        var current = t.UsbDiskIds.Select(id => (id, last: lastOf(id))).Where(x => x.last != null)
                       .OrderByDescending(x => x.last).Select(x => x.id).FirstOrDefault();
        // Keeps the configured disk order; at most one id is marked Current, namely the most
        // recently used one.
        var disks = t.UsbDiskIds.Select((id, i) => new DiskInfo(id, NameOf(t, id, i), lastOf(id), id == current)).ToList();
        // With rotation off or only one disk there is nothing to swap, so the result is disabled,
        // never due and has an empty next name.
        if (!t.UsbRotate || disks.Count < 2)
            return new Info(false, false, "", disks, disks.FirstOrDefault(d => d.Current)?.Name ?? "", "");

        // The interval is clamped to 1..90 days, so 0 becomes 1 and 120 becomes 90. The next disk
        // is the non-current one used longest ago; a never-used disk sorts as DateTime.MinValue
        // and is picked first.
        int days = Math.Clamp(t.UsbRotateDays, 1, 90);
        // Als Nächste ist die nicht eingesteckte Platte mit der ältesten Benutzung dran.
        var next = disks.Where(d => !d.Current).OrderBy(d => d.LastUtc ?? DateTime.MinValue).First();
        var cur = disks.FirstOrDefault(d => d.Current);          // die zuletzt benutzte
        // Nothing is due until some disk has been used. Example with 7 days: next last used 10
        // days ago gives 10 >= 7, so due. If next was never used, the count starts at the current
        // disk's first-use time; without that time it is now minus now, so never due.
        bool due = cur != null && (next.LastUtc is { } l
            ? (now - l).TotalDays >= days
            : (now - (FirstUse(s, cur.Id) ?? now)).TotalDays >= days); // noch nie benutzt: ab Beginn der aktuellen Platte zählen
        string text = due
            ? (next.LastUtc is { } lu
                ? $"Bitte Backup-Platte tauschen: „{next.Name}“ war zuletzt am {lu.ToLocalTime():dd.MM.} dran " +
                  $"(vor {Math.Floor((now - lu).TotalDays)} Tagen). Jetzt „{cur!.Name}“ abziehen, außer Haus bringen und „{next.Name}“ anstecken."
                : $"Bitte Backup-Platte tauschen: „{next.Name}“ wurde noch nie benutzt. Seit {Math.Floor((now - (FirstUse(s, cur!.Id) ?? now)).TotalDays)} Tagen ist immer „{cur!.Name}“ dran.")
            : "";
        // NextName is filled even when no swap is due, so the display can show which disk comes
        // next.
        return new Info(true, due, text, disks, cur?.Name ?? "", next.Name);
    }

    /// <summary>
    /// First-use time marks when the disk's current phase of use began, as set by Record.
    /// </summary>
    private static DateTime? FirstUse(JobState s, string id) => s.UsbDiskFirstUtc.TryGetValue(id, out var f) ? f : null;

    /// <summary>
    /// The first-use time is reset when state has no uses yet, when the most recently used disk is
    /// a different one, or when this disk has no first-use entry. Example: A used on days 1 and 5,
    /// then B on day 9, gives B first-use 9. A later use of B keeps 9.
    /// </summary>
    public static void Record(JobState s, string id, DateTime utc)
    {
        // Beginn der Benutzungsphase: wird beim Wechsel auf diese Platte neu gesetzt und bleibt stehen, solange sie dran ist.
        if (s.UsbDiskLastUtc.Count == 0 || s.UsbDiskLastUtc.OrderByDescending(x => x.Value).First().Key != id
            || !s.UsbDiskFirstUtc.ContainsKey(id))
            s.UsbDiskFirstUtc[id] = utc;
        // The last-use time is updated afterwards, because the check above has to see the previous
        // most recent disk.
        s.UsbDiskLastUtc[id] = utc;
    }
}

/// <summary>Zentrale Pfade von Dienst, Helfer und Oberfläche.</summary>
public static class AppPaths
{
    /// <summary>
    /// Evaluated on each access: a non-blank TALRIZA_DATA variable wins, otherwise a fixed folder
    /// under the common application data directory is used.
    /// </summary>
    public static string DataRoot =>
        Environment.GetEnvironmentVariable("TALRIZA_DATA")
        is { } env && !string.IsNullOrWhiteSpace(env)
            ? env
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALNOZO-Backup");

    public static string ConfigFile => Path.Combine(DataRoot, "config.json");
    public static string StateFile => Path.Combine(DataRoot, "state.json");
    public static string LogDir => Path.Combine(DataRoot, "logs");
    public static string CacheDir => Path.Combine(DataRoot, "cache");
    public static string TempDir => Path.Combine(DataRoot, "temp");
    public static string TokenFile => Path.Combine(DataRoot, "ui-token.txt");
    public static string StatusFile => Path.Combine(DataRoot, "status.json");

    /// <summary>
    /// Creates the data root and the log, cache and temp folders; existing folders are left as they
    /// are.
    /// </summary>
    public static void Ensure()
    {
        foreach (var d in new[] { DataRoot, LogDir, CacheDir, TempDir })
            Directory.CreateDirectory(d);
    }
}

/// <summary>JSON-Helfer mit gemeinsamen Optionen.</summary>
public static class Json
{
    /// <summary>
    /// Shared by every read, write and Clone, so property names are camelCase and enums are written
    /// as names. A change here changes the on-disk format.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = JsonIgnoreCondition.Never,
        Converters = { new JsonStringEnumConverter() },
    };

    /// <summary>
    /// Copies every setting from Options and only turns off indentation.
    /// </summary>
    public static readonly JsonSerializerOptions Compact = new(Options) { WriteIndented = false };

    /// <summary>
    /// A missing file yields default (null for reference types) instead of an exception; invalid
    /// JSON still throws.
    /// </summary>
    public static T? Read<T>(string file)
    {
        if (!File.Exists(file)) return default;
        // The share flags let the file be read while another handle has it open for writing or is
        // replacing it.
        using var fs = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        return JsonSerializer.Deserialize<T>(fs, Options);
    }

    /// <summary>
    /// The value is written completely to a ".tmp" file first and then moved over the target, so a
    /// failed write leaves the old file in place.
    /// </summary>
    public static void WriteAtomic<T>(string file, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(value, Options));
        File.Move(tmp, file, overwrite: true);
    }
}

/// <summary>Laden, Prüfen und speichern der Konfiguration.</summary>
public sealed class ConfigStore
{
    /// <summary>
    /// Cached configuration; it is only read or replaced under _lock and is handed out as clones
    /// only.
    /// </summary>
    private Configuration _config;
    private readonly string _file;
    private readonly object _lock = new();

    public event Action? Changed;

    public ConfigStore(string? file = null)
    {
        _file = file ?? AppPaths.ConfigFile;
        _config = Load();
    }

    /// <summary>
    /// Each access returns a new deep copy, so editing it changes neither the cache nor the file;
    /// changes go through Save or Update.
    /// </summary>
    public Configuration Current
    {
        get { lock (_lock) return Clone(_config); }
    }

    public Configuration Load()
    {
        try
        {
            // A missing file, or one that deserializes to null, yields the default configuration;
            // any exception while reading or migrating moves on to the catch.
            return Migrate(Json.Read<Configuration>(_file)) ?? CreateDefault();
        }
        catch
        {
            // defekte Datei zur Seite legen und mit Vorgaben starten
            BackupBrokenConfig();
            return CreateDefault();
        }
    }

    /// <summary>Hebt ältere Konfigurationen auf das aktuelle Schema.</summary>
    private static Configuration? Migrate(Configuration? c)
    {
        // The version steps run in ascending order, and each step sets Version, so an old file
        // passes through every later step in one call.
        if (c == null) return null;
        if (c.Version < 2)
        {
            // Aus „errors" wird „always".
            if (c.Settings.WindowsNotifications == "errors")
                c.Settings.WindowsNotifications = "always";
            c.Version = 2;
        }
        if (c.Version < 3)
        {
            // Verkettete Aufträge laufen an allen Wochentagen.
            foreach (var j in c.Jobs.Where(j => j.Schedule.Kind == ScheduleKind.AfterJob))
                j.Schedule.Days = Enum.GetValues<DayOfWeek>().ToList();
            c.Version = 3;
        }
        if (c.Version < 4)
        {
            // Die frühere Einzelnummer wandert in die Nummernliste.
            var sm = c.Settings.Sms;
            // The single number is added only if it is not already in the list, so running this
            // twice creates no duplicate.
            if (sm.Phone.Length > 0 && !sm.Phones.Any(p => p.Phone == sm.Phone))
                sm.Phones.Add(new SmsPhone { Phone = sm.Phone, Verified = sm.Verified, Enabled = true });
            sm.Phone = ""; sm.Verified = false;
            // Bestehende Konfigurationen überspringen die Begrüßung.
            c.Settings.WelcomeDone = true;
            // Die feste Tagesbandbreite wird zu einer Bandbreitenregel.
            if (c.Settings.DaytimeBandwidthMBps > 0 && c.Settings.BandwidthRules.Count == 0)
                c.Settings.BandwidthRules.Add(new BandwidthRule { From = "08:00", To = "18:00", When = "always", MBps = c.Settings.DaytimeBandwidthMBps });
            // The old field is always cleared, even when existing rules meant no rule was created
            // from it.
            c.Settings.DaytimeBandwidthMBps = 0;
            c.Version = 4;
        }
        if (c.Version < 5)
        {
            // Spiegel-Aufträge auf DALNOZO-Speicher laufen ohne ZIP, aber verschlüsselt und mit Versionen.
            foreach (var j in c.Jobs.Where(j => j.Target.Kind == TargetKind.DalnozoStorage && j.Type == JobType.Files && !(j.Browser?.Enabled ?? false)))
            {
                // Only file jobs on that storage without an enabled browser (a missing browser
                // counts as disabled) are affected; other modes than FullEachTime stay as they
                // are.
                j.Archive.Enabled = false; j.Archive.Encrypt = true;
                if (j.Mode == BackupMode.FullEachTime) j.Mode = BackupMode.LiveWithVersions;
            }
            c.Version = 5;
        }
        return c;
    }

    public void Reload()
    {
        lock (_lock) _config = Load();
        Changed?.Invoke();
    }

    /// <summary>
    /// The file is written before the cache is replaced, so a failed write leaves the cache
    /// unchanged and raises no Changed event. A clone is cached so that later edits to cfg do not
    /// leak in.
    /// </summary>
    public void Save(Configuration cfg)
    {
        lock (_lock)
        {
            Json.WriteAtomic(_file, cfg);
            _config = Clone(cfg);
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The change runs on a clone; if it or the write throws, the cache and Changed stay untouched.
    /// Changed is raised outside the lock.
    /// </summary>
    public void Update(Action<Configuration> change)
    {
        lock (_lock)
        {
            var c = Clone(_config);
            change(c);
            Json.WriteAtomic(_file, c);
            _config = c;
        }
        Changed?.Invoke();
    }

    /// <summary>
    /// The job comes from a fresh clone, so changes made to it are not saved.
    /// </summary>
    public BackupJob? FindJob(string id) => Current.Jobs.FirstOrDefault(j => j.Id == id);

    /// <summary>
    /// Copies the broken file to a name with a local timestamp suffix; any failure while copying is
    /// ignored.
    /// </summary>
    private void BackupBrokenConfig()
    {
        try
        {
            if (File.Exists(_file)) File.Copy(_file, _file + ".defekt-" + DateTime.Now.ToString("yyyyMMddHHmmss"), overwrite: true);
        }
        catch { /* best effort */ }
    }

    public static Configuration CreateDefault() => new();

    /// <summary>
    /// A JSON round trip gives a deep copy, but only of members the serializer writes.
    /// </summary>
    public static Configuration Clone(Configuration c)
        => JsonSerializer.Deserialize<Configuration>(JsonSerializer.Serialize(c, Json.Options), Json.Options)!;
}

/// <summary>Verwaltung des Laufzustands.</summary>
public sealed class StateStore
{
    private readonly string _file;
    /// <summary>
    /// Job state per job id; the same objects are handed to callers and changed in place.
    /// </summary>
    private Dictionary<string, JobState> _states;
    private readonly object _lock = new();

    public StateStore(string? file = null)
    {
        _file = file ?? AppPaths.StateFile;
        try { _states = Json.Read<Dictionary<string, JobState>>(_file) ?? new(); }
        catch { _states = new(); }
    }

    /// <summary>
    /// An unknown id gets a new JobState that is stored in memory only; it reaches the file with
    /// the next Update.
    /// </summary>
    public JobState Get(string jobId)
    {
        lock (_lock)
            return _states.TryGetValue(jobId, out var s) ? s : (_states[jobId] = new JobState { JobId = jobId });
    }

    /// <summary>
    /// The change runs under the lock, and the whole dictionary is then written back. The nested
    /// Get takes the same lock again, which a Monitor allows on one thread.
    /// </summary>
    public void Update(string jobId, Action<JobState> change)
    {
        lock (_lock)
        {
            var s = Get(jobId);
            change(s);
            Json.WriteAtomic(_file, _states);
        }
    }

    /// <summary>
    /// Only the dictionary is copied; the JobState objects in it are the same live instances.
    /// </summary>
    public IReadOnlyDictionary<string, JobState> All
    {
        get { lock (_lock) return new Dictionary<string, JobState>(_states); }
    }
}
