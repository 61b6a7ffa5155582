using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Claims;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using TalriZa.Core;

namespace TalriZa.Service;

/// <summary>
/// Windows-Teil für den Kern (nur unter Windows erzeugt): Geheimnisse (DPAPI), Freigaben, Schattenkopien, Rechte, Energie, Netzwerke, Platten.
/// </summary>
public sealed class WindowsPlatform : IPlatform
{
    /// <summary>Registry-Schlüssel (HKLM) für die Merker der Lizenzprüfung.</summary>
    private const string MarkerKey = @"SOFTWARE\TalriZa\DALNOZO-Backup";

    /// <summary>
    /// The PowerShell query, with up to 60 s timeout, runs once on first access.
    /// </summary>
    private readonly Lazy<string?> _hardwareId = new(ReadHardwareId);
    /// <summary>
    /// One waitable timer serves the whole process lifetime. It is created on first use and then
    /// reused.
    /// </summary>
    private nint _wakeTimer;

    public string MachineName => Environment.MachineName;
    public string? HardwareId => _hardwareId.Value;
    /// <summary>
    /// Null if the key or the value is missing.
    /// </summary>
    [SupportedOSPlatform("windows")] public string? MachineKey { get { using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography"); return k?.GetValue("MachineGuid") as string; } }

    /// <summary>UUID und Seriennummer der Hauptplatine; null, wenn Windows sie nicht liefert.</summary>
    private static string? ReadHardwareId()
    {
        // Prints "UUID|Serial".
        var (code, outp) = WindowsDisk.PowerShell("$ErrorActionPreference='Stop'; $p = Get-CimInstance Win32_ComputerSystemProduct; $b = Get-CimInstance Win32_BaseBoard; \"$($p.UUID)|$($b.SerialNumber)\"", 60);
        // Length > 1 rejects a bare "|", which is what remains when Windows returns neither value.
        return code == 0 && outp.Trim().Length > 1 ? outp.Trim() : null;
    }

    // ----------------- Geheimnisse (DPAPI, Maschinen-Schlüssel) -----------------

    public string ProtectSecret(string plain) =>
        string.IsNullOrEmpty(plain) ? "" : Convert.ToBase64String(Dpapi(Encoding.UTF8.GetBytes(plain), true));

    public string UnprotectSecret(string protectedValue)
    {
        // Empty stays empty, matching ProtectSecret, so an unset password round-trips without
        // DPAPI.
        if (string.IsNullOrEmpty(protectedValue)) return "";
        // Win32Exception when DPAPI cannot decrypt, e.g. data protected on another PC.
        // FormatException for broken Base64.
        try { return Encoding.UTF8.GetString(Dpapi(Convert.FromBase64String(protectedValue), false)); }
        catch (Exception e) when (e is Win32Exception or FormatException)
        {
            throw new BackupException("PASSWORT", "Ein gespeichertes Passwort lässt sich auf diesem PC nicht entschlüsseln.",
                "Das Passwort in den Einstellungen neu eintragen und speichern.", e);
        }
    }

    private static unsafe byte[] Dpapi(byte[] data, bool protect)
    {
        // Pins the array so the pointer stays valid during the native call.
        fixed (byte* p = data)
        {
            var input = new DataBlob { Size = data.Length, Data = (nint)p };
            DataBlob output;
            // 0x1 = keine Rückfragen, 0x4 = Schlüssel des PCs (der Dienst läuft als SYSTEM)
            bool ok = protect ? CryptProtectData(ref input, null, 0, 0, 0, 0x5, out output)
                              : CryptUnprotectData(ref input, 0, 0, 0, 0, 0x1, out output);
            // Both imports set SetLastError, so the error code belongs to this call.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            // Windows allocates the output buffer. It is copied, then freed with LocalFree even if
            // the copy fails.
            try { var r = new byte[output.Size]; Marshal.Copy(output.Data, r, 0, output.Size); return r; }
            finally { LocalFree(output.Data); }
        }
    }

    // ----------------- Wach halten -----------------

    /// <summary>Energie-Anforderung statt SetThreadExecutionState: gilt für den Prozess, nicht für einen Thread.</summary>
    public IDisposable PreventSleep()
    {
        // Version 0 with a simple string. The reason is the text Windows lists for active power
        // requests.
        var ctx = new ReasonContext { Flags = 1, Reason = "DALNOZO-Backup sichert gerade" };   // POWER_REQUEST_CONTEXT_SIMPLE_STRING
        var h = PowerCreateRequest(ref ctx);
        // PowerCreateRequest returns -1 on failure. A hold is still returned so callers dispose it
        // the same way.
        if (h != -1) PowerSetRequest(h, 1);                                                     // PowerRequestSystemRequired
        return new PowerHold(h);
    }

    /// <summary>
    /// Closing the handle ends the request. Setting h to 0 makes a second Dispose do nothing.
    /// </summary>
    private sealed class PowerHold(nint h) : IDisposable
    {
        public void Dispose() { if (h != 0 && h != -1) CloseHandle(h); h = 0; }
    }

    // ----------------- Netzwerk-Freigaben -----------------

    public void ConnectShare(string share, string user, string? password)
    {
        // An empty user becomes null, so the connection uses the calling account's credentials.
        // Flags 0 keeps the connection non-persistent.
        var res = new NetResource { Type = 1, RemoteName = share };                             // RESOURCETYPE_DISK
        int rc = WNetAddConnection2W(ref res, password, string.IsNullOrEmpty(user) ? null : user, 0);
        if (rc != 0) throw new Win32Exception(rc);                                              // 1219 = anderer Benutzer am selben Server
    }

    /// <summary>
    /// force = true drops the connection even while files are open. The result is ignored.
    /// </summary>
    public void DisconnectShare(string share) => WNetCancelConnection2W(share, 0, true);

    // ----------------- Schattenkopie (VSS über WMI) -----------------

    public IShadowCopy? CreateShadowCopy(string path, Action<string> log)
    {
        // The shadow copy covers the whole volume, e.g. "C:\" for "C:\Daten\x".
        var vol = Path.GetPathRoot(Path.GetFullPath(path)) ?? "";
        var (code, outp) = WindowsDisk.PowerShell($$"""
            $r = (Get-WmiObject -List Win32_ShadowCopy).Create({{WindowsDisk.PsString(vol)}}, 'ClientAccessible')
            if ($r.ReturnValue -ne 0) { exit $r.ReturnValue }
            $s = Get-WmiObject Win32_ShadowCopy -Filter "ID='$($r.ShadowID)'"
            $s.ID; $s.DeviceObject
            """, 600);
        var lines = outp.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // dev < 1 also covers a device line that has no ID line before it.
        int dev = Array.FindIndex(lines, l => l.StartsWith(@"\\"));                                // Zeile vor dem Gerät = ID
        if (code != 0 || dev < 1)
        {
            log($"Schattenkopie für {vol} nicht möglich (Code {code}). {outp.Trim()}");
            return null;
        }
        return new ShadowCopy(lines[dev - 1], lines[dev], vol);
    }

    private sealed class ShadowCopy(string id, string device, string root) : IShadowCopy
    {
        public string Device => device;
        /// <summary>
        /// Cuts off the volume root including its backslash: root "C:\" and path "C:\Daten\a.txt"
        /// give device + "\Daten\a.txt". Only paths on that volume translate correctly.
        /// </summary>
        public string Translate(string path) => device + @"\" + Path.GetFullPath(path)[root.Length..];
        /// <summary>
        /// The exit code and output of vssadmin are ignored.
        /// </summary>
        public void Dispose() => RunTool("vssadmin.exe", $"delete shadows /shadow={id} /quiet", 120);
    }

    // ----------------- Zielordner schützen -----------------

    [SupportedOSPlatform("windows")]
    public void HardenTargetFolder(string root, Action<string> log)
    {
        // Every failure is only logged, so this method never throws.
        try
        {
            // The new rule set replaces the folder's rules. Inherited rules are dropped without
            // being copied.
            var ds = new DirectorySecurity();
            ds.SetAccessRuleProtection(true, false);                                            // geerbte Rechte entfernen
            // Each rule inherits to all subfolders and files.
            void Allow(IdentityReference who, FileSystemRights rights) => ds.AddAccessRule(new FileSystemAccessRule(who, rights,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
            Allow(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), FileSystemRights.FullControl);
            Allow(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), FileSystemRights.FullControl);
            Allow(WindowsIdentity.GetCurrent().User!, FileSystemRights.FullControl);              // das Dienstkonto
            Allow(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.ReadAndExecute);
            new DirectoryInfo(root).SetAccessControl(ds);
            log("Zielordner " + root + ": normale Benutzer dürfen dort nur noch lesen.");
        }
        catch (Exception e) { log("Schreibschutz für " + root + " nicht möglich: " + e.Message); }
    }

    // ----------------- USB-Platte auswerfen -----------------

    public bool EjectVolume(string drive, out string error)
    {
        error = "";
        try
        {
            // Accepts "E:" or "E:\" and opens \\.\E:.
            using var h = WindowsDisk.Open(@"\\.\" + drive.TrimEnd('\\', '/'), true);
            bool Io(uint code, byte[]? input = null) => DeviceIoControl(h, code, input, input?.Length ?? 0, null, 0, out _, 0);
            // Locking is retried up to 10 times, 500 ms apart, so about 5 seconds in all.
            bool locked = false;
            // Sperren gelingt erst, wenn keine Datei mehr offen ist
            for (int i = 0; i < 10 && !(locked = Io(0x00090018)); i++) Thread.Sleep(500);   // FSCTL_LOCK_VOLUME
            if (!locked) { error = "Das Laufwerk wird noch benutzt (eine Datei ist geöffnet)."; return false; }
            // The dismount and unlock results are ignored, and only the eject decides success. The
            // single zero byte means removal is allowed.
            Io(0x00090020);                                                                     // FSCTL_DISMOUNT_VOLUME
            Io(0x002D4804, new byte[1]);                                                        // IOCTL_STORAGE_MEDIA_REMOVAL: erlauben
            if (Io(0x002D4808)) return true;                                                    // IOCTL_STORAGE_EJECT_MEDIA
            // The error comes from the failed eject call.
            error = new Win32Exception(Marshal.GetLastWin32Error()).Message;
            return false;
        }
        catch (Exception e) { error = e.Message; return false; }
    }

    // ----------------- Platten -----------------

    public List<DiskInfo> ListDisks() => WindowsDisk.ListDisks();
    public DiskImagingSession OpenDiskForImaging(int diskNumber, Action<string> log) => WindowsDisk.OpenForImaging(this, diskNumber, log);

    public List<PhysicalDiskHealth> ReadDiskHealth()
    {
        // 'SilentlyContinue' lets missing reliability counters leave fields empty instead of
        // ending the script. The system disk is found through the drive letter of %SystemDrive%.
        var (code, outp) = WindowsDisk.PowerShell("""
            $ErrorActionPreference='SilentlyContinue'
            $sys = (Get-Partition -DriveLetter $env:SystemDrive[0]).DiskNumber
            $r = @(Get-PhysicalDisk | ForEach-Object {
              $c = $_ | Get-StorageReliabilityCounter; $n = [int]$_.DeviceId
              [pscustomobject]@{ Number=$n; Model="$($_.FriendlyName)".Trim(); Serial="$($_.SerialNumber)".Trim(); Bus="$($_.BusType)"; Media=$(if ("$($_.MediaType)" -in 'SSD','HDD') { "$($_.MediaType)" } else { '' }); Size=[int64]$_.Size
                Drives=@(Get-Partition -DiskNumber $n | Where-Object { $_.DriveLetter -match '[A-Z]' } | ForEach-Object { "$($_.DriveLetter):" }); Health="$($_.HealthStatus)"; Status=@($_.OperationalStatus | ForEach-Object { "$_" })
                Temperature=$c.Temperature; TemperatureMax=$c.TemperatureMax; Wear=$c.Wear; PowerOnHours=$c.PowerOnHours; ReadErrors=$c.ReadErrorsUncorrected; WriteErrors=$c.WriteErrorsUncorrected; IsSystem=($n -eq $sys) } })
            ConvertTo-Json -InputObject $r -Depth 3 -Compress
            """, 180);
        // Any output before the JSON array is skipped.
        var start = outp.IndexOf('[');
        if (code != 0 || start < 0) throw new BackupException("SMART", "Windows hat keine Platten-Werte geliefert: " + outp.Trim(), "");
        return JsonSerializer.Deserialize<List<PhysicalDiskHealth>>(outp[start..], WebJson) ?? new();
    }

    private static readonly JsonSerializerOptions WebJson = new(JsonSerializerDefaults.Web);

    // ----------------- Merker der Lizenzprüfung -----------------

    [SupportedOSPlatform("windows")]
    public string? ReadMarker(string name)
    {
        // Null when the key or value is missing, or the value is not a string.
        using var k = Registry.LocalMachine.OpenSubKey(MarkerKey);
        return k?.GetValue(name) as string;
    }

    [SupportedOSPlatform("windows")]
    public void WriteMarker(string name, string value)
    {
        // Creates the key if it is missing.
        using var k = Registry.LocalMachine.CreateSubKey(MarkerKey);
        k.SetValue(name, value);
    }

    // ----------------- Desktop-Symbole -----------------

    public string CommonDesktop => Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);

    [SupportedOSPlatform("windows")]
    public string CreateShortcut(string link, string exe, string args, string icon, string description)
    {
        // Returns "" on success and the message otherwise. The COM object is released in every
        // case.
        object? com = null;
        try
        {
            com = new ShellLink();
            var sl = (IShellLinkW)com;
            sl.SetPath(exe);
            sl.SetArguments(args);
            // The working directory is the program's own folder.
            sl.SetWorkingDirectory(Path.GetDirectoryName(exe) ?? "");
            sl.SetIconLocation(icon, 0);
            sl.SetDescription(description);
            ((IPersistFile)com).Save(link, true);
            return "";
        }
        catch (Exception e) { return "Verknüpfung konnte nicht angelegt werden: " + e.Message; }
        finally { if (com != null) Marshal.ReleaseComObject(com); }
    }

    // ----------------- DALNOZO-Transfer -----------------

    [SupportedOSPlatform("windows")]
    public List<DalnozoTransferInstall> FindDalnozoTransfer()
    {
        using var k = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\ProfileList");
        // ProfilesDirectory holds variables such as %SystemDrive%, hence the expansion. The
        // fallback uses the same form.
        return DalnozoTransfer.ScanProfiles(Environment.ExpandEnvironmentVariables(k?.GetValue("ProfilesDirectory") as string ?? @"%SystemDrive%\Users"));
    }

    // ----------------- Netzwerke -----------------

    public List<CurrentNetwork> CurrentNetworks()
    {
        var list = new List<CurrentNetwork>();
        // netsh runs at most once, and only if a Wi-Fi adapter qualifies.
        Dictionary<string, string>? ssids = null;
        foreach (var ni in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (ni.OperationalStatus != OperationalStatus.Up || ni.NetworkInterfaceType is not (NetworkInterfaceType.Ethernet
                    or NetworkInterfaceType.GigabitEthernet or NetworkInterfaceType.Wireless80211)) continue;
            var ip = ni.GetIPProperties();
            // Ohne Router kein Netzwerk im Sinne der Regel (z. B. virtuelle Adapter)
            var gw = ip.GatewayAddresses.Select(g => g.Address).FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork && !a.Equals(IPAddress.Any));
            if (gw is null) continue;
            // Wi-Fi networks are identified by SSID, LAN networks by the router's MAC.
            if (ni.NetworkInterfaceType == NetworkInterfaceType.Wireless80211)
            {
                ssids ??= WlanSsids();
                // The name is empty if netsh does not list this adapter.
                list.Add(new CurrentNetwork { Kind = "Wlan", Name = ssids.GetValueOrDefault(ni.Name, ""), Adapter = ni.Name });
            }
            else list.Add(new CurrentNetwork { Kind = "Lan", Name = ip.DnsSuffix, Id = RouterMac(gw), Adapter = ni.Name });
        }
        return list;
    }

    /// <summary>Adaptername → SSID aus „netsh wlan show interfaces“.</summary>
    private static Dictionary<string, string> WlanSsids()
    {
        // Adapter names compare case-insensitively.
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        string name = "";
        foreach (var line in RunTool("netsh.exe", "wlan show interfaces", 15).output.Split('\n'))
        {
            // Splitting at the first colon only keeps SSIDs that contain ':' whole.
            int i = line.IndexOf(':');
            if (i < 0) continue;
            var key = line[..i].Trim();
            // The exact key match keeps "BSSID" out. Each SSID goes to the last Name line above
            // it.
            if (key == "Name") name = line[(i + 1)..].Trim();
            else if (key == "SSID") map[name] = line[(i + 1)..].Trim();
        }
        return map;
    }

    private static string RouterMac(IPAddress gw)
    {
        // len goes in as the buffer size and comes out as the number of bytes written.
        var mac = new byte[6]; int len = mac.Length;
        // SendARP expects the address in network byte order, so the bytes are passed as they lie
        // in memory. The result looks like "AA-BB-CC-DD-EE-FF", or "" on failure.
        return SendARP(BitConverter.ToUInt32(gw.GetAddressBytes()), 0, mac, ref len) == 0
            ? string.Join("-", mac.Take(len).Select(b => b.ToString("X2"))) : "";
    }

    // ----------------- Zeit, Wecken, Energie -----------------

    public DateTime BootUtc => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Time in sleep or hibernate is excluded. The unit is 100 ns, so 36,000,000,000 gives
    /// 3,600,000 ms = 1 hour.
    /// </summary>
    public long AwakeMilliseconds { get { QueryUnbiasedInterruptTime(out var t); return (long)(t / 10_000); } }

    public string EnsureWakeTimersAllowed()
    {
        // Energieoptionen › Energiesparen › Zeitgeber zur Aktivierung zulassen (Netzbetrieb)
        var (code, outp) = RunTool("powercfg.exe", "/setacvalueindex SCHEME_CURRENT SUB_SLEEP RTCWAKE 1", 30);
        // Only the mains value is changed. /setactive applies it to the running scheme.
        if (code == 0) (code, outp) = RunTool("powercfg.exe", "/setactive SCHEME_CURRENT", 30);
        return code == 0 ? "" : "Weck-Timer konnten in den Energieoptionen nicht erlaubt werden: " + outp.Trim();
    }

    public string SetWakeTimer(DateTime? utc)
    {
        // A manual-reset timer. If creation fails, the handle stays 0 and the next call tries
        // again.
        if (_wakeTimer == 0) _wakeTimer = CreateWaitableTimerW(0, true, null);
        // Null cancels a pending wake.
        if (utc is null) { CancelWaitableTimer(_wakeTimer); return ""; }
        // A positive due time is absolute UTC in FILETIME units. resume = true wakes the PC, and
        // period 0 fires once.
        long due = utc.Value.ToFileTimeUtc();
        return SetWaitableTimer(_wakeTimer, ref due, 0, 0, 0, true) ? ""
            : "Der Weck-Timer konnte nicht gesetzt werden (Fehler " + Marshal.GetLastWin32Error() + ").";
    }

    public string PowerAction(string action)
    {
        // Any action other than "shutdown" or "hibernate" means sleep.
        if (action == "shutdown")
        {
            var (code, outp) = RunTool("shutdown.exe", "/s /t 0", 30);
            return code == 0 ? "PC wird heruntergefahren." : "Herunterfahren fehlgeschlagen: " + outp.Trim();
        }
        bool hibernate = action == "hibernate";
        // SetSuspendState needs this privilege enabled in the token. If enabling fails, that shows
        // up as its error.
        EnablePrivilege("SeShutdownPrivilege");
        // kehrt erst nach dem Aufwachen zurück
        return SetSuspendState(hibernate, false, false)
            ? (hibernate ? "PC war im Ruhezustand." : "PC war im Energiesparmodus.")
            : (hibernate ? "Ruhezustand" : "Energiesparmodus") + " nicht möglich (Fehler " + Marshal.GetLastWin32Error() + ").";
    }

    private static void EnablePrivilege(string name)
    {
        // -1 is the pseudo-handle of the current process.
        if (!OpenProcessToken(-1, 0x28, out var token)) return;                              // TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY
        try
        {
            if (!LookupPrivilegeValueW(null, name, out var luid)) return;
            var tp = new TokenPrivilege { Count = 1, Luid = luid, Attributes = 2 };               // SE_PRIVILEGE_ENABLED
            AdjustTokenPrivileges(token, false, ref tp, 0, 0, 0);
        }
        finally { CloseHandle(token); }
    }

    // ----------------- Anrufer der Schnittstelle -----------------

    [SupportedOSPlatform("windows")]
    public ApiCaller Caller(int remotePort, int localPort)
    {
        // Any exception ends as Unknown.
        try
        {
            // TCP-Tabelle (IPv4) mit Prozess-Nummer; gesucht ist die Seite des Anrufers: lokal remotePort → entfernt localPort
            var t = Array.Empty<byte>(); int size = 0;
            // The first call, with an empty buffer, returns 122 and the needed size. The loop
            // repeats if the table grew in between.
            for (uint rc; (rc = GetExtendedTcpTable(t, ref size, false, 2, 5, 0)) != 0; t = new byte[size])
                if (rc != 122) return Unknown;                                                  // 122 = Puffer zu klein
            // A port sits big-endian in the first two bytes of its field: 0x1F 0x90 gives 8080.
            int Port(int o) => t[o] << 8 | t[o + 1];
            // The first 4 bytes hold the row count. Each 24-byte row holds state, local address,
            // local port (+8), remote address, remote port (+16) and process ID (+20).
            for (int i = 0, n = BitConverter.ToInt32(t, 0); i < n; i++)
            {
                int o = 4 + i * 24;                                                             // MIB_TCPROW_OWNER_PID
                if (Port(o + 8) != remotePort || Port(o + 16) != localPort) continue;
                var proc = OpenProcess(0x1000, false, BitConverter.ToInt32(t, o + 20));         // PROCESS_QUERY_LIMITED_INFORMATION
                if (proc == 0) return Unknown;
                try
                {
                    if (!OpenProcessToken(proc, 0xA, out var token)) return Unknown;            // TOKEN_QUERY | TOKEN_DUPLICATE
                    try
                    {
                        // S-1-5-32-544 is the Administrators group. A filtered UAC token lists it
                        // as deny-only, so both claim types count.
                        using var id = new WindowsIdentity(token);
                        // Administrator auch ohne erhöhte Rechte (UAC: Gruppe nur zum Verweigern)
                        var admin = id.Claims.Any(c => c.Value == "S-1-5-32-544" && c.Type is ClaimTypes.GroupSid or ClaimTypes.DenyOnlySid);
                        // The first matching row decides.
                        return new ApiCaller(true, admin, id.Name);
                    }
                    finally { CloseHandle(token); }
                }
                finally { CloseHandle(proc); }
            }
        }
        catch { }
        return Unknown;
    }

    /// <summary>
    /// Caller not identified and not an administrator.
    /// </summary>
    private static readonly ApiCaller Unknown = new(false, false, "");

    // ----------------- Programme aufrufen -----------------

    /// <summary>Startet ein Kommandozeilen-Programm ohne Fenster; liefert Exit-Code und Ausgabe (stdout + stderr). -1 = Zeit abgelaufen.</summary>
    public static (int code, string output) RunTool(string exe, string args, int timeoutSeconds, CancellationToken ct = default)
    {
        // Console tools write in the OEM code page. CodePagesEncodingProvider supplies code pages
        // .NET lacks by default, with UTF-8 if none is found.
        var oem = CodePagesEncodingProvider.Instance.GetEncoding(System.Globalization.CultureInfo.CurrentCulture.TextInfo.OEMCodePage) ?? Encoding.UTF8;
        var psi = new ProcessStartInfo(exe, args)
        {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true,
            StandardOutputEncoding = oem, StandardErrorEncoding = oem,
        };
        using var p = Process.Start(psi)!;
        // Both streams are read asynchronously before waiting. Otherwise a full pipe would block
        // the tool and the wait with it.
        var stdout = p.StandardOutput.ReadToEndAsync();
        var stderr = p.StandardError.ReadToEndAsync();
        // Cancellation kills the whole process tree. The wait then returns and the token throws
        // below.
        using (ct.Register(() => { try { p.Kill(true); } catch { } }))
        {
            if (!p.WaitForExit(timeoutSeconds * 1000))
            {
                try { p.Kill(true); } catch { }
                p.WaitForExit();
                // A cancellation that raced the timeout still throws instead of returning -1.
                ct.ThrowIfCancellationRequested();
                return (-1, stdout.Result + stderr.Result + $"\n(nach {timeoutSeconds} Sekunden abgebrochen)");
            }
            // The untimed wait makes sure redirected output has been read to the end.
            p.WaitForExit();
        }
        ct.ThrowIfCancellationRequested();
        return (p.ExitCode, stdout.Result + stderr.Result);
    }

    // ----------------- Windows-Schnittstellen -----------------

    [StructLayout(LayoutKind.Sequential)]
    private struct DataBlob { public int Size; public nint Data; }

    /// <summary>
    /// Field order must match NETRESOURCEW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NetResource { public int Scope, Type, DisplayType, Usage; public string? LocalName, RemoteName, Comment, Provider; }

    /// <summary>
    /// Matches REASON_CONTEXT with its simple-string member.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct ReasonContext { public int Version, Flags; public string Reason; }

    /// <summary>
    /// Pack = 4 keeps Luid directly after Count, as in TOKEN_PRIVILEGES with one entry.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 4)]
    private struct TokenPrivilege { public int Count; public long Luid; public int Attributes; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref DataBlob input, string? description, nint entropy, nint reserved, nint prompt, int flags, out DataBlob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref DataBlob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out DataBlob output);

    [DllImport("kernel32.dll")]
    private static extern nint LocalFree(nint mem);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint h);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint PowerCreateRequest(ref ReasonContext context);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool PowerSetRequest(nint request, int type);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2W(ref NetResource resource, string? password, string? user, int flags);

    [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2W(string name, int flags, bool force);

    /// <summary>
    /// A SafeFileHandle keeps the handle alive for the duration of the call.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, int inSize, byte[]? outBuf, int outSize, out int returned, nint overlapped);

    [DllImport("iphlpapi.dll")]
    private static extern int SendARP(uint destination, uint source, byte[] mac, ref int length);

    [DllImport("iphlpapi.dll")]
    private static extern uint GetExtendedTcpTable(byte[] table, ref int size, bool sort, int family, int tableClass, int reserved);

    [DllImport("kernel32.dll")]
    private static extern bool QueryUnbiasedInterruptTime(out ulong time);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern nint CreateWaitableTimerW(nint attributes, bool manualReset, string? name);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetWaitableTimer(nint timer, ref long due, int period, nint routine, nint arg, bool resume);

    [DllImport("kernel32.dll")]
    private static extern bool CancelWaitableTimer(nint timer);

    /// <summary>
    /// U1 because the native BOOLEAN is one byte.
    /// </summary>
    [DllImport("powrprof.dll", SetLastError = true)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool SetSuspendState([MarshalAs(UnmanagedType.U1)] bool hibernate, [MarshalAs(UnmanagedType.U1)] bool force, [MarshalAs(UnmanagedType.U1)] bool wakeupEventsDisabled);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool OpenProcessToken(nint process, int access, out nint token);

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool LookupPrivilegeValueW(string? system, string name, out long luid);

    [DllImport("advapi32.dll", SetLastError = true)]
    private static extern bool AdjustTokenPrivileges(nint token, bool disableAll, ref TokenPrivilege state, int length, nint previous, nint returned);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern nint OpenProcess(int access, bool inherit, int pid);

    [ComImport, Guid("00021401-0000-0000-C000-000000000046")]
    private class ShellLink { }

    /// <summary>
    /// Method order must match the native vtable, unused getters included. Removing or moving one
    /// makes calls land on the wrong method.
    /// </summary>
    [ComImport, Guid("000214F9-0000-0000-C000-000000000046"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellLinkW
    {
        void GetPath(nint file, int max, nint data, int flags);
        void GetIDList(out nint pidl);
        void SetIDList(nint pidl);
        void GetDescription(nint name, int max);
        void SetDescription([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetWorkingDirectory(nint dir, int max);
        void SetWorkingDirectory([MarshalAs(UnmanagedType.LPWStr)] string dir);
        void GetArguments(nint args, int max);
        void SetArguments([MarshalAs(UnmanagedType.LPWStr)] string args);
        void GetHotkey(out short key);
        void SetHotkey(short key);
        void GetShowCmd(out int cmd);
        void SetShowCmd(int cmd);
        void GetIconLocation(nint path, int max, out int index);
        void SetIconLocation([MarshalAs(UnmanagedType.LPWStr)] string path, int index);
        void SetRelativePath([MarshalAs(UnmanagedType.LPWStr)] string path, int reserved);
        void Resolve(nint hwnd, int flags);
        void SetPath([MarshalAs(UnmanagedType.LPWStr)] string file);
    }
}
