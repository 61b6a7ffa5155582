/*
 * Turns a target configuration into an open storage for one job, branching on the target kind: a
 * USB disk is located by the ID file in its marker folder, a network share or StorageBox account
 * is connected, a DalnozoStorage account is checked for expiry and quota, or an FTP login is
 * tested. The folder-based kinds return a LocalStorage with a callback that measures free space
 * again and, depending on settings, ejects the disk or disconnects the share. Free space is
 * recorded through Capacity.Remember under the job folder name and disk ID. RegisterUsbDisk writes
 * the ID file that ReadDiskId and FindUsbDrive read, so a changed drive letter doesn't matter.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalriZa.Core;

public sealed class TargetResolver(IPlatform platform)
{
    /// Ordner auf einer Backup-Platte mit der einmalig vergebenen Nummer der Platte –
    /// daran erkennt DALNOZO-Backup die richtige Platte (auch nach Buchstabenwechsel) und den Wechsel zwischen Platten.
    public const string MarkerFolder = "_biubackup";
    public const string DiskIdFile   = "disk-id.txt";
    private readonly IPlatform Platform = platform;

    /// <summary>
    /// readOnly only relaxes the DalnozoStorage expiry and quota checks. Any kind not matched by a
    /// case goes to default and is treated as a plain local folder.
    /// </summary>
    public IStorage Open(TargetConfig t, string jobFolderName, Action<string> log, bool readOnly = false)
    {
        switch (t.Kind)
        {
            case TargetKind.Usb:
            {
                // FindUsbDrive returns null when no ready drive carries a listed disk ID and the
                // label fallback doesn't apply either. If no label is configured, the message uses
                // a generic disk name.
                var drive = FindUsbDrive(t) ?? throw new BackupException("USB-404",
                    $"Die USB-Festplatte „{(string.IsNullOrWhiteSpace(t.UsbLabel) ? "Backup-Platte" : t.UsbLabel)}" + "\" wurde nicht gefunden. Sie war nicht angeschlossen oder ist ausgeschaltet.",
                    "Platte anschließen. Ist „Verpasste Backups nachholen\" eingeschaltet, startet das Backup danach automatisch.");
                log("USB-Platte gefunden: " + drive);
                // SubFolder is trimmed of slashes so Path.Combine doesn't treat it as rooted,
                // which would drop the drive. For example, drive E:\, SubFolder \Backups\ and job
                // A/B give E:\Backups\A_B.
                var dir = Path.Combine(drive, t.SubFolder.Trim('\\', '/'), Safe(jobFolderName));
                // freien Platz der Platte merken (für die Bildschirmliste „noch frei")
                var diskId = ReadDiskId(drive) ?? "";
                // Measuring now and again in the callback records free space both before and after
                // the run.
                Action measure = Measure(jobFolderName, diskId, drive); measure();
                // nach dem Schließen ggf. sicher auswerfen, damit man die Platte entnehmen kann
                Action after = measure;
                // Ejecting comes after the final measurement, because the drive root can't be
                // queried once it is ejected. A failed eject is only logged, not thrown.
                if (t.EjectAfterBackup) after = () => { measure(); var ok = Platform.EjectVolume(drive, out var eErr);
                    log(ok ? "USB-Platte " + drive + " ausgeworfen." : "USB-Platte nicht ausgeworfen: " + eErr); };
                return new LocalStorage(dir, t.Describe(), after);
            }
            case TargetKind.Network:
            {
                if (string.IsNullOrWhiteSpace(t.Path))
                    throw new BackupException("ZIEL-LEER", "Für das Netzwerkziel ist kein Pfad eingetragen.",
                        @"Pfad beim Ziel eintragen, z. B. \\NAS\backup.");
                var pw = Platform.UnprotectSecret(t.PasswordProtected);
                // The connection goes to the share root (\\server\share), while dir may point
                // deeper below it.
                var share = ShareRoot(t.Path);
                var dir = t.Path;                       // Ziel-Pfad kann sich bei IP-Fallback ändern
                // A connection is made only when a user name is set. ConnectNetwork may return an
                // IP-based share and path, and both are then used for the folder and for the later
                // disconnect.
                if (!string.IsNullOrEmpty(t.User)) (share, dir) = ConnectNetwork(share, t.Path, t.User, pw, log);
                if (!Directory.Exists(dir))
                {
                    // A failed create is reported as an unreachable path, with the original
                    // exception kept as the inner exception.
                    try { Directory.CreateDirectory(dir); }
                    catch (Exception ex)
                    {
                        if (!string.IsNullOrEmpty(t.User) && t.ConnectOnlyDuringBackup) Platform.DisconnectShare(share);  // Verbindung wieder trennen, sonst bleibt die Freigabe blockiert
                        throw new BackupException("NETZ-404", $@"Der Netzwerkpfad {t.Path} ist nicht erreichbar.",
                            "Ist das NAS bzw. der Server eingeschaltet und im Netzwerk? Stimmt der Pfad?", ex);
                    };
                }
                // gerade angemeldet – direkt messen: freier Platz auf der Freigabe (merken für „noch frei")
                Action measureNet = Measure(jobFolderName, "", dir); measureNet();
                // angemeldet nur für diesen Lauf → danach wieder trennen, damit die Freigabe frei bleibt
                Action afterNet = measureNet;
                // Without the run-only flag the share stays connected, and the callback only
                // measures again.
                if (!string.IsNullOrEmpty(t.User) && t.ConnectOnlyDuringBackup)
                    afterNet = () => { measureNet(); Platform.DisconnectShare(share); log("Verbindung zu " + share + " getrennt."); };
                // The job folder is appended only here, so the measurement above runs on dir,
                // which exists at that point.
                return new LocalStorage(Path.Combine(dir, Safe(jobFolderName)), t.Describe(), afterNet);
            }
            case TargetKind.StorageBox:
            {
                // H.Storagebox: anmelden, dann wie ein NAS-Ziel behandeln.
                var share = ConnectStorageBox(t, log);
                // The target folder comes from StorageBox.Folder for the user and subfolder, plus
                // the sanitized job name.
                var dir = Path.Combine(StorageBox.Folder(t.User, t.SubFolder), Safe(jobFolderName));
                // Ordner anlegen. Nur Leserechte/Kontingent voll → verständliche Meldung.
                try { Directory.CreateDirectory(dir); }
                catch (Exception ex)
                {
                    Platform.DisconnectShare(share);                                   // Verbindung wieder trennen
                    throw new BackupException("STORAGEBOX", $@"Auf der H.Storagebox lässt sich der Ordner {dir} nicht anlegen: {ex.Message}",
                        @"Ist die H.Storagebox voll oder hat das Unterkonto nur Leserechte? In der Verwaltung der H.Storagebox prüfen.", ex);
                }
                // Messen erst nach dem Anlegen des Ordners.
                Action measureSb = Measure(jobFolderName, "", dir); measureSb();
                // Unlike the network case, this connection is always dropped in the callback,
                // whatever ConnectOnlyDuringBackup says.
                return new LocalStorage(dir, t.Describe(), after: () => { measureSb(); Platform.DisconnectShare(share); log("Verbindung zu " + share + " getrennt."); });
            }
            case TargetKind.DalnozoStorage:
            {
                // Any non-positive id counts as no storage selected.
                if (t.StorageId <= 0)
                    throw new BackupException("ZIEL-LEER", "Für dieses Backup ist kein TalriZa Speicher ausgewählt.",
                        "Backup bearbeiten und unter „Wohin?“ einen Speicher auswählen, einen Code eingeben oder Speicher kaufen.");
                var acc = DalnozoStorage.GetAccess(t.StorageId, log);
                // Both account checks run before any connection is opened, so an expired or full
                // account stops the run without touching the remote folder.
                if (!readOnly && acc.Status == "expired")
                    throw new BackupException("SPEICHER-ABGELAUFEN",
                        "Der TalriZa Speicher ist abgelaufen" + (acc.Expires.Length > 0 ? " (am " + acc.Expires + ")" : "") + " – es wird nichts mehr dorthin gesichert.",
                        @"Selbst verlängern: Backup bearbeiten › Wohin? › TalriZa Speicher › „Verlängern“ – oder bei TalriZa melden (service@support.example · 0123 / 4567890). Die Daten bleiben erhalten und lassen sich wiederherstellen.");
                // Usage may exceed the limit by OverFactor before the run is refused. For example,
                // a limit of 100 GB with a factor of 1.1 is refused only above 110 GB. A limit of
                // 0 turns the check off.
                if (!readOnly && acc.LimitBytes > 0 && acc.UsedBytes > acc.LimitBytes * acc.OverFactor)
                    throw new BackupException("SPEICHER-VOLL",
                        $@"Der TalriZa Speicher ist voll: {Format.Bytes(acc.UsedBytes)} von {Format.Bytes(acc.LimitBytes)} belegt.",
                        @"Mehr Speicher kaufen (Backup bearbeiten › Wohin? › TalriZa Speicher), alte Versionen kürzer aufheben oder weniger sichern. Das Backup wurde nicht begonnen.");
                if (acc.LimitBytes > 0) log($@"TalriZa Speicher: {Format.Bytes(acc.UsedBytes)} von {Format.Bytes(acc.LimitBytes)} belegt.");
                // Math.Max keeps free space at zero when usage is already over the limit, which
                // the factor allows. For example, 105 GB used of 100 GB gives 0.
                if (acc.LimitBytes > 0) Capacity.Remember(jobFolderName, "", acc.LimitBytes, Math.Max(0, acc.LimitBytes - acc.UsedBytes));
                // The path is relative to the storage root: a fixed top folder, then SubFolder,
                // then the sanitized job name.
                var rel = RelPath.Combine("DALNOZO-Backup", t.SubFolder, Safe(jobFolderName));
                SftpStorage s;
                // Only folder, login and key errors are reported to the storage service. Other
                // exceptions propagate without a report.
                try { s = new SftpStorage(acc, t.StorageId, rel, t.Describe()); }
                catch (BackupException ex) when (ex.Code is "SPEICHER-ORDNER" or "SPEICHER-ANMELDUNG" or "SPEICHER-SCHLUESSEL")
                {
                    // Problem mit Ordner, Anmeldung oder Schlüssel an den Speicher melden.
                    DalnozoStorage.ReportProblem(t.StorageId, ex.Code, $@"{ex.Reason}{(ex.InnerException != null ? " · " + ex.InnerException.Message : "")}");
                    // A bare throw rethrows the same exception and keeps its original stack trace.
                    throw;
                }
                log("Verbunden mit dem TalriZa Speicher.");
                return s;
            }
            case TargetKind.Ftp:
            {
                // FTP paths are relative, so the job folder goes into the SubFolder of a cloned
                // config rather than into a local path.
                var sub = RelPath.Combine(t.SubFolder, Safe(jobFolderName));
                var pw  = Platform.UnprotectSecret(t.PasswordProtected);
                // The clone leaves t unchanged while FtpStorage gets the job's subfolder.
                var ftpOnline = new FtpStorage(CloneWithSub(t, sub), pw);
                // The connection test runs before success is logged, so a failed test never
                // produces the "logged in" line.
                ftpOnline.TestConnection();
                log("Angemeldet am FTP-Server " + t.Host + ".");
                return ftpOnline;
            }
            default:
                // This case covers every kind without its own case. Measuring now and in the
                // callback uses two separate Measure closures for the same base path.
                if (string.IsNullOrWhiteSpace(t.Path))
                    throw new BackupException("ZIEL-LEER", "Für das Ziel ist kein Ordner eingetragen.", "Zielordner eintragen.");
                Measure(jobFolderName, "", t.Path)();   // lokales Ziel direkt messen (freier Platz)
                return new LocalStorage(Path.Combine(t.Path, Safe(jobFolderName)), t.Describe(), after: Measure(jobFolderName, "", t.Path));
        }
    }

    /// Größe und freien Platz eines Pfads erfassen und merken.
    static Action Measure(string jobFolderName, string diskId, string path) => () =>
    {
        // The action is deferred until it is invoked. If Capacity returns no tuple, nothing is
        // recorded, so an unreadable path is skipped without an error.
        if (DiskSpace.Capacity(path) is var (tot, freeB)) Capacity.Remember(jobFolderName, diskId, tot, freeB);
    };

    /// ersetzt nach einem IP-Wechsel im Ziel-Pfad den Server-Namen gegen die IP
    public static string ReplaceShare(string unc, string newShare)
    {
        var parts = unc.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        var tail = string.Join('\\', parts.Skip(2));                    // Ordner UNTERHALB der Freigabe behalten
        return tail.Length > 0 ? newShare + @"\" + tail : newShare;
    }

    /// Ersetzt im SMB-Pfad den Server-Namen durch seine IP-Adresse – „null", falls bereits IP, nicht auflösbar oder kein UNC-Pfad.
    public static string? IpShare(string share)
    {
        var p = share.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        // Returns null when there are fewer than two parts (no share) or when the server part
        // already parses as an IP address.
        if (p.Length < 2 || System.Net.IPAddress.TryParse(p[0], out _)) return null;
        var ip = ResolveHost(p[0]);
        // Only the share root is built here; ReplaceShare adds the folders below it back.
        return ip != null ? @"\\" + ip + @"\" + p[1] : null;
    }
    /// <summary>
    /// As a public static delegate field it can be replaced at run time. It yields the first IPv4
    /// address, or null when there is none or the lookup throws.
    /// </summary>
    public static Func<string, string?> ResolveHost = host =>
    {
        try { return System.Net.Dns.GetHostAddresses(host).FirstOrDefault(a => a.AddressFamily ==
            System.Net.Sockets.AddressFamily.InterNetwork)?.ToString(); }
        catch { return null; }
    };

    /// Windows darf nur EINE SMB-Anmeldung je Server pro PC.
    /// Der gewünschte Benutzer kam damit gegen eine vorhandene Verbindung nicht durch → SMB-Fallback (IP) nützt.
    public (string share, string path) ConnectNetwork(string share, string path, string user, string? pw, Action<string> log)
    {
        // On success the inputs come back unchanged. The caller uses the returned pair for the
        // folder and for the later disconnect.
        try { Platform.ConnectShare(share, user, pw); log("Verbunden mit " + share); return (share, path); }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1219)
        {
            // Derselbe Server ist schon unter anderem Konto verbunden, also über die IP.
            var alt = IpShare(share);
            // If the IP form also hits 1219, the empty catch falls through to the single-login
            // message below. Any other error on the IP attempt is thrown and names both the server
            // form and the IP form.
            if (alt != null)
            {
                try { Platform.ConnectShare(alt, user, pw); log($@"{share} ist in Windows schon mit einem anderen Benutzer verbunden (z. B. als Netzlaufwerk) – DALNOZO-Backup verbindet sich deshalb über die IP-Adresse: {alt}"); return (alt, ReplaceShare(path, alt)); }
                catch (System.ComponentModel.Win32Exception ex2) when (ex2.NativeErrorCode == 1219) { }
                catch (Exception ex2) { throw new BackupException("ANMELDUNG", $@"Verbindung zu {share} fehlgeschlagen (auch über {alt}): {ex2.Message}",
                    "Pfad, Benutzer und Passwort prüfen. Ist das NAS eingeschaltet?", ex2); }
            }
            // The server name is the first path segment, and the original 1219 exception is kept
            // as the inner exception.
            throw new BackupException("ANMELDUNG", $@"Windows ist mit {share.Split('\\', StringSplitOptions.RemoveEmptyEntries)[0]} schon unter einem anderen Benutzer verbunden (z. B. Netzlaufwerk im Explorer). Windows erlaubt je Server nur eine Anmeldung.",
                @"Beim Ziel denselben Benutzer wie beim Netzlaufwerk eintragen – oder den Server mit seiner IP-Adresse angeben, z. B. \\192.168.1.10\Freigabe.", ex);
        }
        catch (Exception ex) { throw new BackupException("ANMELDUNG", $@"Verbindung zu {share} fehlgeschlagen: {ex.Message}",
            "Pfad, Benutzer und Passwort prüfen. Ist das NAS eingeschaltet?", ex); }
    }

    /// H.Storagebox anmelden.
    /// Hinweise die auf das Serverkonto zeigen, nicht DALNOZO-Backup.
    public string ConnectStorageBox(TargetConfig t, Action<string> log)
    {
        // An empty normalized user name is rejected before any connection attempt.
        var user = StorageBox.NormalizeUser(t.User);
        if (user.Length == 0) throw new BackupException("ZIEL-LEER", "Für die H.Storagebox ist kein gültiger Benutzername eingetragen.",
            "Den Benutzer aus der Verwaltung der H.Storagebox eintragen, z. B. u123456 oder für ein Unterkonto u123456-sub1.");
        var pw = Platform.UnprotectSecret(t.PasswordProtected);
        // Unlike the network case, a missing password is an error here.
        if (string.IsNullOrEmpty(pw)) throw new BackupException("PASSWORT-LEER", "Für die H.Storagebox ist kein Passwort gespeichert.",
            "Beim Ziel das Passwort der H.Storagebox eintragen.");
        var share = StorageBox.Share(user);
        try { Platform.ConnectShare(share, user, pw); log("Verbunden mit der H.Storagebox " + share); }
        catch (Exception ex)
        {
            // An exception that isn't a Win32Exception gets code 0 and falls to the generic
            // message, which carries the original text.
            var win = ex as System.ComponentModel.Win32Exception; var code = win?.NativeErrorCode ?? 0;
            // The error codes are grouped into wrong-credentials, unreachable and
            // already-connected messages, and the share is appended to the reason.
            var (why, hint) = code switch
            {
                86 or 1326 or 1327 or 1330 or 1331 or 1909 =>
                    ("Benutzername oder Passwort der H.Storagebox stimmt nicht.",
                     "Benutzer (z. B. u123456 bzw. u123456-sub1) und Passwort prüfen. Das Passwort lässt sich in der Verwaltung der H.Storagebox neu setzen."),
                53 or 67 or 1203 or 1222 or 1231 or 1232 or 1311 =>
                    ("Die H.Storagebox ist nicht erreichbar.",
                     "In der Verwaltung der H.Storagebox „SMB-Unterstützung“ und „Externe Erreichbarkeit“ einschalten. Hat der PC Internet? Manche Internetanbieter oder Firewalls sperren den dafür nötigen Port 445."),
                1219 => ("Windows ist schon mit anderen Zugangsdaten mit der H.Storagebox verbunden.",
                     "Im Explorer verbundene Laufwerke zur H.Storagebox trennen oder den PC neu starten."),
                _ => ("Verbindung zur H.Storagebox fehlgeschlagen: " + ex.Message,
                     "In der Verwaltung der H.Storagebox „SMB-Unterstützung“ und „Externe Erreichbarkeit“ prüfen, dazu Benutzer und Passwort."),
            };
            throw new BackupException("STORAGEBOX", why + " (" + share + ")", hint, ex);
        }
        // The returned share is what the caller disconnects after the run or when creating the
        // folder fails.
        return share;
    }

    public static string Safe(string name)    // ungültige Zeichen im Ordnernamen durch _ ersetzen
    {
        // Slash, backslash and colon are added explicitly because the platform's invalid-character
        // list differs by operating system.
        var invalid = Path.GetInvalidFileNameChars().Concat(new[]{'/', '\\', ':'}).ToHashSet();
        // For example, " Job: 1. " becomes "Job_ 1". A name reduced to nothing, such as "...",
        // becomes Backup.
        var s = new string(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
        return s.Length>0? s : "Backup";
    }

    /// <summary>
    /// Only connection fields and the new subfolder are copied; Path and the USB settings stay at
    /// their defaults.
    /// </summary>
    private static TargetConfig CloneWithSub(TargetConfig t, string sub) => new() {
        Kind = t.Kind, Host = t.Host, Port = t.Port, Protocol = t.Protocol, FtpPassive = t.FtpPassive,
        User = t.User, PasswordProtected = t.PasswordProtected, SubFolder = sub };

    /// Freigabe-Wurzel eines UNC-Pfads (\\Server\Freigabe); andere Pfade bleiben unverändert.
    public static string ShareRoot(string unc)
    {
        // For example, \\nas\backup\pc1 gives \\nas\backup. A bare \\nas and non-UNC paths come
        // back unchanged.
        if (!unc.StartsWith(@"\\")) return unc;
        var p = unc.TrimStart('\\').Split('\\', StringSplitOptions.RemoveEmptyEntries);
        return p.Length < 2 ? unc : @"\\" + p[0] + @"\" + p[1];
    }

    // ── USB-Platte anhand der STABILEN PLATTEN-NUMMER wiedererkennen ──────
    public static string? FindUsbDrive(TargetConfig t)
    {
        string? fallback = null;
        // Drives are scanned in enumeration order. The preferred ID returns at once (or any known
        // ID when none is preferred); otherwise the first known disk is kept as the fallback.
        foreach (var d in SafeDrives())
        {
            var id = ReadDiskId(d.RootDirectory.FullName);
            if (id == null || !t.UsbDiskIds.Contains(id)) continue;
            if (string.IsNullOrEmpty(t.PreferUsbId) || id == t.PreferUsbId) return d.RootDirectory.FullName;
            fallback ??= d.RootDirectory.FullName;   // seine Nummer grad nicht da → eine der anderen verbundenen Backup-Platten!
        }
        // Label matching applies only when no IDs are stored, so a config with an ID list never
        // matches a foreign disk that happens to share the label.
        if (fallback != null) return fallback;
        // Konfigurationen OHNE Platten-Nummer (alt / von Hand angelegt): nach Bezeichnung
        if (!string.IsNullOrWhiteSpace(t.UsbLabel) && t.UsbDiskIds.Count == 0)
            foreach (var d in SafeDrives())
                if (string.Equals(SafeLabel(d), t.UsbLabel, StringComparison.OrdinalIgnoreCase)) return d.RootDirectory.FullName;
        return null;
    }

    public static List<string> PresentUsbDisks(TargetConfig t)
    {
        var present = new List<string>();
        foreach (var d in SafeDrives())
        {
            var id = ReadDiskId(d.RootDirectory.FullName);
            // Each known ID is listed once, even if two drives carry the same ID file.
            if (id != null && t.UsbDiskIds.Contains(id) && !present.Contains(id)) present.Add(id);
        }
        // noch nie eine Platte gemerkt: trifft der Name, zählt sie als vorhanden
        if (present.Count == 0 && t.UsbDiskIds.Count == 0 && !string.IsNullOrWhiteSpace(t.UsbLabel)
            && FindUsbDrive(t) != null) present.Add("");
        // A label-only match adds one empty string, so the count is one without any ID.
        return present;
    }

    public static string? ReadDiskId(string driveRoot)
    {
        try
        {
            var f = Path.Combine(driveRoot, MarkerFolder, DiskIdFile);
            // Trimming removes a trailing newline or spaces from the file. Any IO or access error
            // counts as no ID.
            return File.Exists(f) ? File.ReadAllText(f).Trim() : null;
        }
        catch { return null; }
    }

    /// Kennzeichnet eine Platte als Backup-Platte – gibt ihre Platten-Nummer zurück.
    /// Eine bereits vorhandene Nummer bleibt erhalten.
    public static string RegisterUsbDisk(string driveRoot)
    {
        var existing = ReadDiskId(driveRoot);
        // Keeping an existing ID means configs that already list this disk still recognize it.
        if (existing != null) return existing;
        // Format N gives 32 hex digits without hyphens.
        var id = Guid.NewGuid().ToString("N");
        var dir = Path.Combine(driveRoot, MarkerFolder);
        var di = Directory.CreateDirectory(dir);
        // If hiding the folder fails, that is ignored and the ID file is still written; write
        // errors below propagate to the caller.
        try { di.Attributes |= FileAttributes.Hidden; } catch { }
        File.WriteAllText(Path.Combine(dir, DiskIdFile), id);
        File.WriteAllText(Path.Combine(dir, "LIESMICH.txt"),
            "Diese Festplatte ist als Backup-Platte für DALNOZO-Backup eingerichtet." + "\r\n" +
            "Bitte diesen Ordner nicht löschen." + "\r\n" +
            "Service: service@support.example");
        return id;
    }

    public sealed record DriveCandidate(string Root, string Label, string Type, long TotalBytes, long FreeBytes, string? DiskId);
    public static List<DriveCandidate> ListDrives()
    {
        var r = new List<DriveCandidate>();
        foreach (var d in SafeDrives())
        {
            // A drive that throws while its size is read is left out instead of failing the whole
            // list.
            try { r.Add(new DriveCandidate(d.RootDirectory.FullName, SafeLabel(d), d.DriveType.ToString(),
                d.TotalSize, d.AvailableFreeSpace, ReadDiskId(d.RootDirectory.FullName))); } catch { }
        }
        return r;
    }

    private static IEnumerable<DriveInfo> SafeDrives()
    {
        DriveInfo[] all;
        // If enumerating drives itself fails, the sequence is empty.
        try { all = DriveInfo.GetDrives(); } catch { yield break; }
        foreach (var d in all)
        {
            bool ok;
            // Only ready removable or fixed drives are yielded. Network, optical and other drive
            // types never appear, and a drive that throws on query is skipped.
            try { ok = d.IsReady && (d.DriveType == DriveType.Removable || d.DriveType == DriveType.Fixed); } catch { ok = false; }
            if (ok) yield return d;
        }
    }
    private static string SafeLabel(DriveInfo d) { try { return d.VolumeLabel; } catch { return ""; } }
}
