namespace TalriZa.Core;

// === Gesamtkonfiguration ===
public sealed class Configuration
{
    /// <summary>
    /// Written with every save. A freshly created configuration starts at 5.
    /// </summary>
    public int Version { get; set; } = 5;
    public AppSettings Settings { get; set; } = new();
    public List<BackupJob> Jobs { get; set; } = new();
}

// === Erscheinungsbild ===
public sealed class AppSettings
{
    public bool RunAsService { get; set; } = true;
    public bool TrayIcon { get; set; } = true;
    public string WindowsNotifications { get; set; } = "always";

    /// <summary>system | dark | light.</summary>
    public string Theme { get; set; } = "system";
    public bool AutoUpdate { get; set; } = true;
    public int IdleMinutes { get; set; } = 5;
    /// <summary>
    /// Megabytes per second.
    /// </summary>
    public int DaytimeBandwidthMBps { get; set; } = 0; // 0 = keine Drosselung tagsüber

    // === Systemressourcen ===
    public string Priority { get; set; } = "low";   // low | belownormal | normal
    public List<BandwidthRule> BandwidthRules { get; set; } = new();
    /// <summary>
    /// The value 0 does not mean none; it lifts the limit so all jobs may run.
    /// </summary>
    public int MaxParallelJobs { get; set; } = 1;  // 1 | 2 | 0 = alle
    public bool OnlyOnAcPower { get; set; } = true;
    public bool WelcomeDone { get; set; }
    public string AdminPasswordHash { get; set; } = "";

    // === Benutzer im Unternehmensumfeld ===
    /// <summary>Wiederherstellen für alle Benutzer.</summary>
    public bool RestoreForAllUsers { get; set; } = true;

    /// <summary>Konto des Windows-Diensts.</summary>
    public string ServiceAccount { get; set; } = "biubackup-svc";

    /// <summary>Ausführlichkeit der Laufprotokolle.</summary>
    public string LogDetail { get; set; } = "normal";

    /// <summary>Aufbewahrung der Laufprotokolle in Tagen.</summary>
    public int LogRetentionDays { get; set; } = 365;

    /// <summary>Laufberichte an den Server senden.</summary>
    public bool SendLogToServer { get; set; } = true;

    /// <summary>Befehle vor/nach jedem Backup-Lauf.</summary>
    public string PreBackupCommand { get; set; } = "";
    public string PostBackupCommand { get; set; } = "";

    /// <summary>Ordner für temporäre Dateien.</summary>
    public string TempFolder { get; set; } = "";
    public SmtpSettings Smtp { get; set; } = new();
    public SmsSettings Sms { get; set; } = new();
    public WatchdogSettings Watchdog { get; set; } = new();
    public RansomwareSettings Ransomware { get; set; } = new();
    public MailPrefs Mail { get; set; } = new();
}

// === Schutz vor Ransomware ===
public sealed class RansomwareSettings
{
    /// <summary>Eigenes Dienstkonto mit Schreibrechten nur auf den Zielen.</summary>
    public bool DedicatedServiceAccount { get; set; } = true;
    /// <summary>Zielverbindungen nur während des Backups öffnen (sperrt Verschlüssler von draußen aus).</summary>
    public bool ConnectTargetsOnlyDuringBackup { get; set; } = true;
    /// <summary>Ungewöhnlich viele geänderte Dateien erkennen.</summary>
    public bool DetectionEnabled { get; set; } = true;
    /// <summary>
    /// The expected range is 1 to 3. Nothing here enforces it.
    /// </summary>
    public int Sensitivity { get; set; } = 2; // 1 locker · 2 normal · 3 empfindlich
    /// <summary>Unsichtbare Honigtopf-Dateien in den Quellordnern – schlagen sie an: Alarm.</summary>
    public bool HoneypotFiles { get; set; } = true;
    /// <summary>Aufbewahrungsfristen, die nur länger werden können.</summary>
    public bool ImmutableVersions { get; set; } = true;
    /// <summary>Erinnerung an eine Offline-Kopie (am ReminderDay).</summary>
    public bool OfflineCopyReminder { get; set; } = true;
    public DayOfWeek ReminderDay { get; set; } = DayOfWeek.Friday;
}

// === Watchdog ===
public sealed class WatchdogSettings
{
    public bool Enabled { get; set; } = true;
    public string ServerUrl { get; set; } = "https://vendor.example/waechter/api.php";
    public string DisconnectedUrl { get; set; } = "";
    public string Label { get; set; } = "";
    public List<string> Accounts { get; set; } = new();
    public string KeyProtected { get; set; } = "";
    public int HeartbeatMinutes { get; set; } = 60;
    /// <summary>
    /// No initializer, so it defaults to 0.
    /// </summary>
    public int OfflineAlarmAfterDays { get; set; }
}

// === Mails ===
public sealed class SmtpSettings
{
    public string Host { get; set; } = "mail.vendor.example";
    public int Port { get; set; } = 587;
    public SmtpSecurity Security { get; set; } = SmtpSecurity.StartTls;
    public string User { get; set; } = "";
    public string PasswordProtected { get; set; } = "";
    public string FromAddress { get; set; } = "";
    public string FromName { get; set; } = "DALNOZO-Backup";
    public string DefaultRecipients { get; set; } = "";
    public bool PcNameInSubject { get; set; } = true;
    public bool AttachLog { get; set; } = false;
}

public sealed class MailPrefs
{
    public bool OfflineMail { get; set; } = false;

    // Freiwillige Mails.
    public bool Weekly { get; set; } = true;        // Wochenbericht
    public bool DiskHealth { get; set; } = true;    // SMART: drohender Plattenausfall
    public bool SwapReminder { get; set; } = true;  // „lege die Rotations-Platte ein"
    public bool Trial { get; set; } = true;
}

// === SMS ===
public sealed class SmsSettings
{
    public bool Enabled { get; set; }
    public bool Verified { get; set; }
    public List<SmsPhone> Phones { get; set; } = new();
    public bool OnError { get; set; } = true;
    public bool OnAlarm { get; set; } = true;
    public bool OnMissed { get; set; } = true;

    // Altes Einzelfeld (vor der Liste).
    public string Phone { get; set; } = "";
}

public sealed class SmsPhone
{
    public string Phone { get; set; } = "";
    public bool Enabled { get; set; } = true;
    public bool Verified { get; set; }
}
