namespace TalriZa.Core;

// One profile's DALNOZO-Transfer installation, as recorded or as found by a scan of the profiles.
public sealed class DalnozoTransferInstall
{
    public string User { get; set; } = "";
    public string Exe { get; set; } = "";
    public string Version { get; set; } = "";          // of the exe
    public string FilesDir { get; set; } = "";         // C:\Users\<name>\DALNOZO-Transfer (own data files)
    public string SettingsBackup { get; set; } = "";   // C:\Users\<name>\DALNOZO-Transfer\DALNOZO-Transfer-Einstellungen.dalnozo
    public string DataDir { get; set; } = "";          // C:\Users\<name>\AppData\Local\DALNOZO-Transfer
    public string BackupInfo { get; set; } = "";
    public DateTime? SettingsUtc { get; set; }         // file time of the settings backup (UTC)
    public string Source { get; set; } = "";           // where it was found, e.g. "ordner" for a profile scan
}

// DALNOZO-Transfer's settings backup is kept with the backup so the tool can be set up again after a restore.
public static class DalnozoTransfer
{
    public const string RegistryPath = @"Software\TalriZa\DALNOZO-Transfer";
    public const string SettingsFile = "DALNOZO-Transfer-Einstellungen.dalnozo";
    public const int MaxAgeDays = 14;
    public const string RestoreHint = "DALNOZO-Transfer auf dem (neuen) PC installieren (download.example/transfer), im Setup „Einstellungen importieren“ wählen und die gesicherte Datei „" + SettingsFile + "“ angeben. Das Notfall-Kennwort gibt TalriZa am Telefon. Die Dateien kommen danach vom Server – den gesicherten DALNOZO-Transfer-Ordner nur zurückspielen, wenn der Server sie nicht mehr hat, und dann VOR dem Import nach C:\\Users\\<Name>\\DALNOZO-Transfer.";

    public static string ExitText(int code) => code switch
    {
        0 => "DALNOZO-Transfer: Einstellungen frisch gesichert.",
        10 => "DALNOZO-Transfer ist auf diesem PC noch nicht eingerichtet – nichts zu sichern.",
        11 => "DALNOZO-Transfer meldet einen Fehler beim Schreiben der Einstellungen (Details: %LOCALAPPDATA%\\DALNOZO-Transfer\\fehler.log).",
        2 or 3 or 4 or 5 => "DALNOZO-Transfer konnte nicht starten (.NET 8 fehlt oder ist defekt).",
        _ => $"DALNOZO-Transfer hat mit Code {code} geantwortet.",
    };

    public static string? AgeWarning(DateTime? settingsUtc, DateTime nowUtc, string tip)
    {
        if (settingsUtc == null)
            return "Es gibt noch keine Einstellungs-Sicherung „" + SettingsFile + "“. Bitte DALNOZO-Transfer einmal starten, während DALNOZO-Backup läuft.";
        // Whole days, rounded down, e.g. 14.9 days gives 14 with no warning and 15.0 days gives 15
        // with a warning. A time in the future gives a negative age and no warning.
        var age = (int)Math.Floor((nowUtc - settingsUtc.Value).TotalDays);
        return age <= MaxAgeDays ? null
            : $"Die DALNOZO-Transfer-Einstellungen sind {age} Tage alt – neue Verbindungen seitdem wären nach einem Plattenschaden weg. {tip}";
    }

    // Profile folders holding DALNOZO-Transfer.
    public static List<DalnozoTransferInstall> ScanProfiles(string usersRoot)
    {
        var res = new List<DalnozoTransferInstall>();
        try
        {
            foreach (var profile in Directory.GetDirectories(usersRoot))
            {
                var files = Path.Combine(profile, "DALNOZO-Transfer");
                var exe = Path.Combine([profile, "AppData", "Local", "Programs", "DALNOZO-Transfer", "DALNOZO-Transfer.exe"]);
                // A profile counts if either the settings backup or the installed exe is there.
                if (!File.Exists(Path.Combine(files, SettingsFile)) && !File.Exists(exe))
                    continue;
                res.Add(Complete(new DalnozoTransferInstall
                {
                    Exe = File.Exists(exe) ? exe : "",
                    FilesDir = files,
                    DataDir = Path.Combine(profile, "AppData", "Local", "DALNOZO-Transfer"),
                    Source = "ordner",
                }, profile));
            }
        }
        catch { }
        return res;
    }

    // Entries of 'better' win per user; 'fallback' only adds users not found there.
    public static List<DalnozoTransferInstall> Merge(IEnumerable<DalnozoTransferInstall> better, IEnumerable<DalnozoTransferInstall> fallback)
    {
        // Within 'better' only the first entry for each user (case-insensitive) is kept.
        var res = better.GroupBy(t => t.User, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
        res.AddRange(fallback.Where(f => !res.Any(r => r.User.Equals(f.User, StringComparison.OrdinalIgnoreCase))));
        return res.OrderBy(t => t.User).ToList();
    }

    public static DalnozoTransferInstall Complete(DalnozoTransferInstall t, string profileDir)
    {
        if (t.FilesDir is "") t.FilesDir = Path.Combine(profileDir, "DALNOZO-Transfer");
        if (t.SettingsBackup is "") t.SettingsBackup = Path.Combine(t.FilesDir, SettingsFile);
        // Trailing separators are cut first, or GetFileName would give "" for "C:\\Users\\x\\".
        if (t.User is "") t.User = Path.GetFileName(profileDir.TrimEnd('\\', '/'));
        try { t.SettingsUtc = File.Exists(t.SettingsBackup) ? File.GetLastWriteTimeUtc(t.SettingsBackup) : null; }
        catch { t.SettingsUtc = null; }
        return t;
    }

    // Installs whose folder a plain job of this type backs up through its sources.
    public static List<DalnozoTransferInstall> CoveredBy(BackupJob job, IEnumerable<DalnozoTransferInstall> installs)
    {
        // Only a plain Files job with neither Browser nor Hyper-V enabled counts; any other
        // job covers nothing.
        if (job.Type != JobType.Files || job.Browser.Enabled || job.HyperV.Enabled)
            return new List<DalnozoTransferInstall>();
        // A source covers an install if it is the same folder, holds the folder, or lies inside
        // it.
        return installs.Where(t => t.FilesDir.Length > 0 && job.Sources.Any(s => Same(s, t.FilesDir) || Inside(t.FilesDir, s) || Inside(s, t.FilesDir))).ToList();
    }

    public static bool Same(string a, string b) => string.Equals(Norm(a), Norm(b), StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// The added "\\" keeps "C:\\A" from matching "C:\\AB".
    /// </summary>
    public static bool Inside(string path, string dir) => Norm(path).StartsWith(Norm(dir) + "\\", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Slashes are unified and trailing separators cut, so "C:/x/" and "C:\\x" compare equal.
    /// </summary>
    private static string Norm(string p) => p.Replace('/', '\\').TrimEnd('\\');

    // Temporary files of DALNOZO-Transfer.
    public static bool IsTempFile(string name)
        => name.EndsWith(".dalnozo-neu", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith(".dalnozo-tmp", StringComparison.OrdinalIgnoreCase);

    // Patterns left out when the DALNOZO-Transfer folders are backed up.
    public static readonly string[] Excludes = ["*.dalnozo-neu", "*.dalnozo-tmp", "*.tmp", "~$*"];

    public static bool IsDataDir(string fullPath)
        => Norm(fullPath).EndsWith("\\AppData\\Local\\DALNOZO-Transfer", StringComparison.OrdinalIgnoreCase)
        || Norm(fullPath).EndsWith("\\AppData\\Local\\Programs\\DALNOZO-Transfer", StringComparison.OrdinalIgnoreCase);
}
