/*
 * Defines the backup-job configuration that is saved to the settings file: each BackupJob bundles
 * its sources with TargetConfig, ScheduleConfig, ArchiveConfig, NotifyConfig and ImageConfig.
 * Defaults live in property initializers, so a new job, or a file that lacks some keys, still gets
 * usable values. Enums carry a string converter and are written by name. StorageBox turns a
 * loosely typed account name into a validated user, a UNC share and a cleaned subfolder path, and
 * TargetConfig uses it to describe such targets. Members marked JsonIgnore are derived or
 * transient and are never loaded.
 */
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;

namespace TalriZa.Core;

// === Backup-Ziel ===
/// <summary>
/// Stored by name, so renaming a member breaks existing settings files, while reordering or
/// inserting members is harmless.
/// </summary>
[JsonConverter(typeof(JsonStringEnumConverter))]
public enum TargetKind { Usb, Network, Ftp, Local, StorageBox, DalnozoStorage }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum ScheduleKind { Manual, Hourly, Daily, Weekly, Monthly, OnUsbConnect, OnStartup, AfterJob, Desktop }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum RunStatus { Running, Success, Warning, Error, Alarm, Cancelled }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SuccessMail { Never, Always, Weekly }

[JsonConverter(typeof(JsonStringEnumConverter))]
public enum SmtpSecurity { StartTls, SslTls, None }

/// <summary>
/// Holds the settings for every target kind in one class; Describe reads only the fields that fit
/// Kind. For Usb it shows the label or a fixed fallback. For Ftp the scheme is ftps only for
/// FtpProtocol.Ftps, and SubFolder loses its outer slashes, so Host nas with SubFolder /a/b/ yields
/// ftps, nas and a/b joined as a URL without Port. StorageBox delegates to StorageBox.Folder.
/// Network, Local and any other kind return Path.
/// </summary>
public sealed class TargetConfig
{
    public TargetKind Kind { get; set; } = TargetKind.Network;

    /// <summary>Netzwerk: \\server\share\Ordner</summary>
    public string Path { get; set; } = "";

    /// <summary>USB: Kennungen der zulässigen Platten.</summary>
    public List<string> UsbDiskIds { get; set; } = new();

    /// <summary>USB: Datenträger-Name je Kennung.</summary>
    public Dictionary<string, string> UsbDiskNames { get; set; } = new();

    /// <summary>USB: Rotation mit mehreren Datenträgern ein.</summary>
    public bool UsbRotate { get; set; } = false;

    public string UsbLabel { get; set; } = "";

    public int UsbRotateDays { get; set; } = 7;

    /// <summary>
    /// JsonIgnore keeps this out of the settings file, so after loading it is the empty string
    /// until code sets it.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public string PreferUsbId { get; set; } = "";
    public string SubFolder { get; set; } = "DALNOZO-Backup";
    public bool EjectAfterBackup { get; set; } = true;

    public string User { get; set; } = "";
    public string PasswordProtected { get; set; } = "";
    public bool ConnectOnlyDuringBackup { get; set; } = true;

    /// <summary>FTP.</summary>
    public string Host { get; set; } = "";
    /// <summary>
    /// Defaults to 21 whatever Protocol holds.
    /// </summary>
    public int Port { get; set; } = 21;
    public FtpProtocol Protocol { get; set; } = FtpProtocol.Ftps;

    public int StorageId { get; set; } = 0;
    public string StorageLabel { get; set; } = "";
    public bool FtpPassive { get; set; } = true;

    /// <summary>Lesbare Zusammenfassung.</summary>
    public string Describe() => Kind switch
    {
        TargetKind.Usb => "USB „" + (string.IsNullOrWhiteSpace(UsbLabel) ? "Backup-Platte" : UsbLabel) + "\"",
        TargetKind.Network => Path,
        TargetKind.Ftp => $"{(Protocol == FtpProtocol.Ftps ? "ftps" : "ftp")}://{Host}/{SubFolder.Trim('/')}",
        TargetKind.StorageBox => StorageBox.Folder(User, SubFolder),
        TargetKind.DalnozoStorage => string.IsNullOrEmpty(StorageLabel) ? "TalriZa Speicher (Online)" : StorageLabel,
        _ => Path,
    };
}

/// <summary>Hetzner StorageBox: Freigabe und Ordner aus dem Benutzernamen.</summary>
public static class StorageBox
{
    public const string Domain = "your-storagebox.de";

    /// <summary>
    /// Accepts a bare user, a UNC or smb: path, or a host or mail-style form, and reduces it to the
    /// leading account name. It returns an empty string when that name does not match UserRx, and
    /// null input also becomes empty.
    /// </summary>
    public static string NormalizeUser(string input)
    {
        var s = (input ?? "").Trim().Trim('\\', '/').ToLowerInvariant();
        if (s.StartsWith("smb:")) s = s[4..].TrimStart('/');
        // Cuts at the first separator. After trimming and lowercasing, \\U12345.host\backup
        // becomes u12345.host\backup and is cut at the dot to u12345. smb:u123-sub2@host loses its
        // prefix and is cut at the @ to u123-sub2.
        var cut = s.IndexOfAny(['\\', '/', '.', '@']);
        if (cut >= 0) s = s[..cut];
        return UserRx.IsMatch(s) ? s : "";
    }

    /// <summary>
    /// Tests the text as given and needs a non-null argument, so callers pass a name that is
    /// already normalized, as Share does.
    /// </summary>
    public static bool IsSubAccount(string user) => user.Contains("-sub");

    public static string Share(string user)
    {
        var u = NormalizeUser(user);
        if (u.Length == 0) return "";
        // A main account u123 maps to the share named backup on host u123 followed by Domain. A
        // sub account u123-sub2 maps to a share named u123-sub2 on its own host. An invalid user
        // gives an empty string, which Folder checks.
        return $"\\\\{u}.{Domain}\\{(IsSubAccount(u) ? u : "backup")}";
    }

    public static string Folder(string user, string subFolder)
    {
        var share = Share(user);
        // An unusable user name yields this fixed text instead of a path, so the StorageBox
        // description is never empty.
        if (share.Length == 0) return "H.Storagebox";
        var sub = CleanSub(subFolder);
        return sub.Length == 0 ? share : share + "\\" + sub;
    }

    /// <summary>
    /// Turns forward slashes into backslashes, splits, trims each segment, and drops empty ones, .
    /// and .. and any segment containing a colon, so no parent-folder step or drive prefix
    /// survives; /a/../b: /c becomes a\c.
    /// </summary>
    public static string CleanSub(string sub)
        => string.Join("\\", (sub ?? "").Replace('/', '\\').Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Select(x => x.Trim()).Where(x => x.Length > 0 && x != "." && x != ".." && !x.Contains(':')));

    /// <summary>
    /// Matched against the whole lowercased name: u followed by 3 to 10 digits, optionally -sub and
    /// 1 to 4 digits; u12-sub1 fails because it has only two digits.
    /// </summary>
    private static readonly Regex UserRx = new("^u\\d{3,10}(-sub\\d{1,4})?$");
}

// === Zeitplan ===
public sealed class ScheduleConfig
{
    public ScheduleKind Kind { get; set; } = ScheduleKind.Daily;
    public string Time { get; set; } = "22:00";
    /// <summary>
    /// Weekdays default to Monday through Friday; Time is kept as hours:minutes text.
    /// </summary>
    public List<DayOfWeek> Days { get; set; } = new() { DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday };
    public int DayOfMonth { get; set; } = 1;
    /// <summary>Nth-Modus: welcher Wochentag (mit MonthWeek).</summary>
    public DayOfWeek MonthWeekday { get; set; } = DayOfWeek.Monday;
    public List<DayOfWeek> StartupDays { get; set; } = new();

    public int IntervalHours { get; set; } = 1;
    public string AfterJobId { get; set; } = "";
    public int StartupDelayMinutes { get; set; } = 30;
    public bool CatchUpMissed { get; set; } = true;
    public bool PreventSleep { get; set; } = true;
    /// <summary>Monatswoche (Nth-Modus).</summary>
    public int MonthWeek { get; set; } = 0;

    public bool WatchdogEnabled { get; set; } = true;
    public int WatchdogGraceMinutes { get; set; } = 15;
    /// <summary>Nach dem Lauf: none | shutdown | sleep | lock.</summary>
    public string AfterAction { get; set; } = "none";

    public int BandwidthLimitMBps { get; set; } = 0;
    public bool WakeToRun { get; set; } = false;
    public bool OnlyOnNetworks { get; set; } = false;
    public List<AllowedNetwork> Networks { get; set; } = new();
}

public sealed class AllowedNetwork
{
    public string Kind { get; set; } = "Wlan"; // Wlan | LAN
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
}

// === Mehrere Versionen ===
public sealed class ArchiveConfig
{
    public bool Enabled { get; set; } = false;
    public bool Split { get; set; } = true;
    public int SplitSizeMB { get; set; } = 4096;
    public bool Encrypt { get; set; } = false;
    public string PasswordProtected { get; set; } = "";
    public CompressionKind Compression { get; set; } = CompressionKind.Normal;
    public int FullEveryDays { get; set; } = 30;
}

// === Benachrichtigung ===
public sealed class NotifyConfig
{
    public bool OnError { get; set; } = true;
    public bool OnWarning { get; set; } = true;
    public SuccessMail OnSuccess { get; set; } = SuccessMail.Weekly;

    public bool OnCheckProblem { get; set; } = true;
    public bool OnTargetFull { get; set; } = true;
    public bool OnSwap { get; set; } = true;
    public bool OnNotStarted { get; set; } = true;

    public string Recipients { get; set; } = ""; // Komma-getrennt
}

// === Bootfähiges Systemabbild ===
public sealed class ImageConfig
{
    public int DiskNumber { get; set; } = -1;
    public List<string> Volumes { get; set; } = new() { "C:" };
    public bool AllCritical { get; set; } = true;
    public bool VerifyAfter { get; set; } = true;
    public int KeepVersions { get; set; } = 3;
    public int FullEveryWeeks { get; set; } = 4;
    public bool Zip { get; set; } = false;
    /// <summary>Nur geänderte Blöcke sichern.</summary>
    public bool ChangesOnly { get; set; } = false;
    /// <summary>Höchstgröße in GB (0 = unbegrenzt).</summary>
    public int MaxGB { get; set; } = 0;
    /// <summary>
    /// Casts before multiplying so the product is computed in long. MaxGB 2 gives 2,147,483,648
    /// bytes, one past int.MaxValue, and 0 or a negative value gives 0. Derived, so never written
    /// to the file.
    /// </summary>
    [JsonIgnore] public long MaxBytes => MaxGB > 0 ? (long)MaxGB * 1024 * 1024 * 1024 : 0;
}

// === Backup-Job ===
public sealed class BackupJob
{
    /// <summary>
    /// Defaults to the first 12 hex digits of a fresh dash-free GUID; a loaded job keeps the Id
    /// stored in its settings file.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString("N")[..12];
    public string Name { get; set; } = "Neues Backup";
    /// <summary>
    /// Derived and not serialized; a TargetFolderName that is only whitespace also falls back to
    /// Name.
    /// </summary>
    [JsonIgnore] public string FolderName => string.IsNullOrWhiteSpace(TargetFolderName) ? Name : TargetFolderName;
    public bool DesktopShortcut { get; set; } = false;
    public string Description { get; set; } = "";
    public string Icon { get; set; } = "🗂️";
    public string Color { get; set; } = "#E30613";
    public bool Enabled { get; set; } = true;
    public JobType Type { get; set; } = JobType.Files;

    public List<string> Sources { get; set; } = new();
    public Dictionary<string, string> SourceLabels { get; set; } = new();
    public BrowserConfig Browser { get; set; } = new();
    public HyperVConfig HyperV { get; set; } = new();
    public List<string> Excludes { get; set; } = new() { "*.tmp", "~$*", "Thumbs.db", "desktop.ini" };
    public bool IncludeHidden { get; set; } = false;
    public double MaxFileSizeGB { get; set; } = 0;
    public bool UseShadowCopy { get; set; } = true;

    /// <summary>Benutzer für den Zugriff auf die Quellen.</summary>
    public string SourceUser { get; set; } = "";
    public string SourcePasswordProtected { get; set; } = "";
    public BackupMode Mode { get; set; } = BackupMode.LiveWithVersions;
    /// <summary>Woran geänderte Dateien erkannt werden.</summary>
    public ChangeDetection Detection { get; set; } = ChangeDetection.DateAndSize;

    public TargetConfig Target { get; set; } = new();

    public int VersionRetentionDays { get; set; } = 90;
    public int MaxVersionsPerFile { get; set; } = 20;
    public bool KeepDeleted { get; set; } = true;
    public bool VerifyAfterCopy { get; set; } = true;
    public ArchiveConfig Archive { get; set; } = new();

    public ScheduleConfig Schedule { get; set; } = new();
    public NotifyConfig Notify { get; set; } = new();
    public ImageConfig Image { get; set; } = new();

    /// <summary>Konsistenz-Check.</summary>
    public ConsistencyConfig Consistency { get; set; } = new();

    public bool Imported { get; set; } = false;
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>Ziel-Unterordner; leer = der Name selbst.</summary>
    public string TargetFolderName { get; set; } = "";
}
