/*
 * Serves as the platform layer when not running on Windows. It reports the machine name and
 * machine id, and encrypts secrets with AES-GCM under a key file in the data folder. Test disks
 * come from files in a folder named by an environment variable and are parsed into GPT or MBR
 * partitions; SMART data comes from a JSON file. Markers live in a machine-wide folder or, when
 * that is not writable, a per-user one. Local TCP callers are identified from the /proc socket
 * tables and /etc/passwd. Windows-only features return a message, an empty value or a no-op.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using TalriZa.Core;

namespace TalriZa.Service;

/// <summary>
/// Plattform für jedes Betriebssystem außer Windows (steht dort für WindowsPlatform). Echt: Rechnername,
/// Geheimnisse (AES-GCM, Schlüssel im Datenordner), lokale Ordner als Ziel, Netzwerke, Anrufer aus /proc/net/tcp.
/// Nur unter Windows (Freigaben, Schattenkopien, Verknüpfungen, Wecker, Energie) gibt es eine Meldung oder nichts.
/// Platten: die Plattendateien im Ordner DALNOZO_TEST_DISKS; SMART-Werte: die JSON-Datei DALNOZO_TEST_SMART.
/// </summary>
public sealed class BasicPlatform : IPlatform
{
    /// <summary>
    /// The key is loaded or created on the first encrypt or decrypt, not at construction, and the
    /// same bytes serve every later call on this instance.
    /// </summary>
    private readonly Lazy<byte[]> _key = new(LoadKey);

    private static byte[] LoadKey()
    {
        var f = Path.Combine(AppPaths.DataRoot, "geheimnis.key");
        // An existing key file is returned as stored, so every secret protected earlier stays
        // readable.
        if (File.Exists(f)) return File.ReadAllBytes(f);
        Directory.CreateDirectory(AppPaths.DataRoot);
        // A new key is 32 random bytes, which makes AesGcm use AES-256.
        var k = RandomNumberGenerator.GetBytes(32);
        File.WriteAllBytes(f, k);
        // Limits the new key file to owner read and write so other local accounts cannot read it.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(f, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        return k;
    }

    /// <summary>
    /// Read from disk on every access with surrounding whitespace trimmed; null when the file is
    /// absent.
    /// </summary>
    private static string? MachineId => File.Exists("/etc/machine-id") ? File.ReadAllText("/etc/machine-id").Trim() : null;

    public string MachineName => Environment.MachineName;
    /// <summary>
    /// The hardware id and the machine key are the same value, so both are null together.
    /// </summary>
    public string? HardwareId => MachineId;
    public string? MachineKey => MachineId;

    /// <summary>Base64 aus Nonce (12) + Prüfwert (16) + Geheimtext.</summary>
    public string ProtectSecret(string plain)
    {
        // Empty input maps to empty output, and UnprotectSecret maps it back, so AES is never run
        // on zero bytes.
        if (plain.Length == 0) return "";
        var data = Encoding.UTF8.GetBytes(plain);
        // Layout: bytes 0–11 nonce, 12–27 tag, then ciphertext of the same length as the UTF-8
        // input; "abc" gives 3 + 28 = 31 bytes, which is 44 Base64 characters.
        var buf = new byte[28 + data.Length];
        // A fresh random nonce per call means the same text gives a different result each time,
        // and a nonce is never reused under this key.
        RandomNumberGenerator.Fill(buf.AsSpan(0, 12));
        using var aes = new AesGcm(_key.Value, 16);
        aes.Encrypt(buf.AsSpan(0, 12), data, buf.AsSpan(28), buf.AsSpan(12, 16));
        return Convert.ToBase64String(buf);
    }

    public string UnprotectSecret(string protectedValue)
    {
        if (protectedValue.Length == 0) return "";
        var buf = Convert.FromBase64String(protectedValue);
        // The ciphertext length is the decoded length minus the 28 bytes of nonce and tag.
        var plain = new byte[buf.Length - 28];
        using var aes = new AesGcm(_key.Value, 16);
        // Decrypt checks the tag, so altered data or a different key throws instead of returning
        // text.
        aes.Decrypt(buf.AsSpan(0, 12), buf.AsSpan(28), buf.AsSpan(12, 16), plain);
        return Encoding.UTF8.GetString(plain);
    }

    /// <summary>
    /// Returns a no-op disposable so callers can wrap work in using on every platform.
    /// </summary>
    public IDisposable PreventSleep() => new Nothing();
    private sealed class Nothing : IDisposable { public void Dispose() { } }

    public void ConnectShare(string share, string user, string? password)
    {
        // Only UNC-style paths (two leading backslashes or slashes) are refused; any other value
        // is accepted with nothing to connect.
        if (share.StartsWith(@"\\") || share.StartsWith("//"))
            throw new BackupException("NETZ", $"Die Netzwerkfreigabe {share} lässt sich nur unter Windows verbinden.",
                "Die Freigabe im System einbinden und ihren lokalen Ordner als Ziel eintragen.");
    }

    public void DisconnectShare(string share) { }
    public IShadowCopy? CreateShadowCopy(string path, Action<string> log) => null;
    public void HardenTargetFolder(string root, Action<string> log) => log("Die Rechte am Zielordner werden nur unter Windows gesetzt.");

    public bool EjectVolume(string drive, out string error)
    {
        error = "Auswerfen geht nur unter Windows.";
        return false;
    }

    private static string[] DiskFiles()
    {
        var dir = Environment.GetEnvironmentVariable("DALNOZO_TEST_DISKS");
        // Ordinal sorting keeps the file order stable, so an index here is the disk Number in
        // ListDisks and the index used again in OpenDiskForImaging. A missing variable or folder
        // yields no disks.
        return string.IsNullOrEmpty(dir) || !Directory.Exists(dir) ? [] : Directory.GetFiles(dir).Order(StringComparer.Ordinal).ToArray();
    }

    private static byte[] ReadAt(IRandomReader r, long offset, int length)
    {
        var b = new byte[length];
        r.Read(offset, b);
        return b;
    }

    public List<DiskInfo> ListDisks()
    {
        var files = DiskFiles();
        var list = new List<DiskInfo>();
        for (int i = 0; i < files.Length; i++)
        {
            var size = new FileInfo(files[i]).Length;
            using var r = new FileRandomReader(files[i]);
            // The partition table is read through a callback over the open file with 512-byte
            // sectors; any style other than GPT or MBR is reported as RAW.
            var style = PartitionTable.Read((o, n) => ReadAt(r, o, n), 512, size).Style;
            style = style is "GPT" or "MBR" ? style : "RAW";
            // Partitions are read while the reader is still open; it is disposed at the end of
            // each loop pass.
            list.Add(new DiskInfo { Number = i, Model = Path.GetFileName(files[i]), Size = size, Style = style, Bus = "Datei", Partitions = Partitions(r, style) });
        }
        return list;
    }

    /// <summary>Einträge der GPT bzw. des MBR (Sektoren zu 512 Byte).</summary>
    private static List<PartitionInfo> Partitions(IRandomReader r, string style)
    {
        var list = new List<PartitionInfo>();
        if (style == "GPT")
        {
            // GPT header at LBA 1; offset 72 holds the entry array LBA, 80 the entry count and 84
            // the entry size.
            var h = ReadAt(r, 512, 512);
            long lba = BitConverter.ToInt64(h, 72);
            // At most 128 entries are read, and only entry sizes from 128 to 4096 bytes are
            // accepted; otherwise the list stays empty.
            int count = Math.Min(BitConverter.ToInt32(h, 80), 128), size = BitConverter.ToInt32(h, 84);
            if (size < 128 || size > 4096) return list;
            var t = ReadAt(r, lba * 512, count * size);
            for (int i = 0; i < count; i++)
            {
                var e = t.AsSpan(i * size, 128);
                // Entries whose type GUID is all zero bytes are unused slots and skipped, but
                // Number keeps the slot index, so numbering can have gaps.
                if (e[..16].IndexOfAnyExcept((byte)0) < 0) continue;
                long first = BitConverter.ToInt64(e[32..]), last = BitConverter.ToInt64(e[40..]);
                // The last LBA is inclusive: first 2048, last 4095 gives offset 1,048,576 and size
                // 2048 × 512 = 1,048,576 bytes. The name is UTF-16LE in bytes 56–127 with trailing
                // NULs trimmed.
                list.Add(new PartitionInfo { Number = i + 1, Offset = first * 512, Size = (last - first + 1) * 512,
                    Label = Encoding.Unicode.GetString(e[56..128]).TrimEnd('\0'), Type = new Guid(e[..16]).ToString() });
            }
        }
        else if (style == "MBR")
        {
            var m = ReadAt(r, 0, 512);
            for (int i = 0; i < 4; i++)
            {
                // The four MBR entries start at byte 446 and take 16 bytes each; a type byte of
                // zero at +4 marks an empty entry.
                int e = 446 + i * 16;
                if (m[e + 4] == 0) continue;
                // Start and count are 32-bit sector numbers multiplied as long to avoid overflow:
                // start 2048, count 204800 gives offset 1,048,576 and size 104,857,600. The type
                // is written as two hex digits.
                list.Add(new PartitionInfo { Number = i + 1, Offset = BitConverter.ToUInt32(m, e + 8) * 512L, Size = BitConverter.ToUInt32(m, e + 12) * 512L, Type = m[e + 4].ToString("X2") });
            }
        }
        return list;
    }

    /// <summary>Wie WindowsDisk.OpenForImaging, aber die ganze Plattendatei als ein Bereich.</summary>
    public DiskImagingSession OpenDiskForImaging(int diskNumber, Action<string> log)
    {
        // The disk is found by Number, which equals its position in the sorted file list used on
        // the next lines.
        var disk = ListDisks().FirstOrDefault(d => d.Number == diskNumber) ?? throw new BackupException("PLATTE-404",
            $"Datenträger {diskNumber} wurde nicht gefunden.", "Unter „Welche Festplatte?“ die richtige Platte auswählen.");
        var s = new DiskImagingSession { DiskSize = disk.Size, SectorSize = disk.SectorSize, PhysicalSectorSize = disk.PhysicalSectorSize, Description = disk.Text };
        var raw = new FileRandomReader(DiskFiles()[diskNumber]);
        // The session takes ownership of the reader and disposes it in its cleanup.
        s.Cleanup.Add(raw);
        foreach (var p in disk.Partitions) s.Partitions.Add(new { p.Number, p.Offset, p.Size, p.Letter, p.FileSystem, p.Label, p.Type });
        // One region covers the whole file from offset 0, so every byte is imaged whatever the
        // partition layout.
        s.Regions.Add(new DiskRegion("Platte", 0, disk.Size, raw, 0));
        log(disk.Model + ": wird komplett gelesen (" + Format.Bytes(disk.Size) + ").");
        return s;
    }

    // Rechnerweit wie HKLM unter Windows, nicht im (verschiebbaren) Datenordner; ohne Schreibrecht
    // dort (Start ohne root) im Anwendungsdaten-Ordner des Benutzers.
    private const string MachineMarkers = "/var/lib/dalnozo-backup";
    private static readonly Lazy<string> MarkerDir = new(() =>
    {
        const string machine = MachineMarkers;
        // Creates and immediately deletes a probe file to test write access. Only IO and access
        // errors trigger the per-user fallback; because the result is cached, the folder is chosen
        // once per process.
        try { Directory.CreateDirectory(machine); File.Create(Path.Combine(machine, ".probe"), 1, FileOptions.DeleteOnClose).Dispose(); return machine; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "dalnozo-backup"); }
    });
    /// <summary>
    /// Builds the file name as merker-&lt;name&gt;.txt in the given folder, or in the folder chosen
    /// above.
    /// </summary>
    private static string MarkerFile(string name, string? dir = null) => Path.Combine(dir ?? MarkerDir.Value, "merker-" + name + ".txt");

    /// <summary>Schreibt der Dienst in den Ordner des Benutzers, zählen die lesbaren Merker des Rechners mit („|"-getrennt).</summary>
    public string? ReadMarker(string name)
    {
        // Distinct collapses the two paths when the chosen folder is the machine folder. An
        // unreadable file counts as an empty value, while a missing file is left out.
        var found = new[] { MarkerFile(name), MarkerFile(name, MachineMarkers) }.Distinct().Where(File.Exists)
            .Select(f => { try { return File.ReadAllText(f); } catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return ""; } }).ToList();
        // A user value "a" and a machine value "b" give "a|b"; null only when neither file exists.
        return found.Count == 0 ? null : string.Join("|", found);
    }

    public void WriteMarker(string name, string value)
    {
        Directory.CreateDirectory(MarkerDir.Value);
        // Writes only to the chosen folder and replaces any earlier value there.
        File.WriteAllText(MarkerFile(name), value);
    }

    public string CommonDesktop => "";
    public string CreateShortcut(string link, string exe, string args, string icon, string description) => "Desktop-Symbole gibt es nur unter Windows.";
    public List<DalnozoTransferInstall> FindDalnozoTransfer() => new();

    /// <summary>
    /// Only interfaces that are up and not loopback are listed; wireless becomes "Wlan" and every
    /// other type "Lan", with the MAC address in hex as the Id.
    /// </summary>
    public List<CurrentNetwork> CurrentNetworks() => NetworkInterface.GetAllNetworkInterfaces()
        .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
        .Select(n => new CurrentNetwork { Kind = n.NetworkInterfaceType == NetworkInterfaceType.Wireless80211 ? "Wlan" : "Lan", Name = n.Name, Id = n.GetPhysicalAddress().ToString(), Adapter = n.Description })
        .ToList();

    /// <summary>
    /// Boot time is the current UTC time minus the uptime tick count, so it can shift by a few
    /// milliseconds between reads.
    /// </summary>
    public DateTime BootUtc => DateTime.UtcNow - TimeSpan.FromMilliseconds(Environment.TickCount64);
    public long AwakeMilliseconds => Environment.TickCount64;
    public string EnsureWakeTimersAllowed() => "";
    /// <summary>
    /// Clearing a wake timer (null) succeeds with an empty message; setting one only returns the
    /// explanation.
    /// </summary>
    public string SetWakeTimer(DateTime? utc) => utc == null ? "" : "Den PC für ein Backup wecken geht nur unter Windows.";
    public string PowerAction(string action) => "Energiesparen, Ruhezustand und Herunterfahren gibt es hier nicht – nur unter Windows.";

    public List<PhysicalDiskHealth> ReadDiskHealth()
    {
        var f = Environment.GetEnvironmentVariable("DALNOZO_TEST_SMART");
        // With the variable unset, or with a file that deserializes to null, the result is an
        // empty list.
        return string.IsNullOrEmpty(f) ? new() : Json.Read<List<PhysicalDiskHealth>>(f) ?? new();
    }

    /// <summary>Besitzer des Sockets, dessen lokaler Port remotePort und Gegenport localPort ist.</summary>
    public ApiCaller Caller(int remotePort, int localPort)
    {
        // IPv4 and IPv6 tables are both searched, and the first matching row wins.
        foreach (var table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
        {
            if (!File.Exists(table)) continue;
            // The first line of each table is the column header.
            foreach (var line in File.ReadLines(table).Skip(1))
            {
                var c = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                // This is the caller's own socket row: its local port is the client port and its
                // remote port is this service's port. Column 7 is the owning uid; uid 0 marks the
                // caller as root.
                if (c.Length > 7 && Port(c[1]) == remotePort && Port(c[2]) == localPort && int.TryParse(c[7], out var uid))
                    return new ApiCaller(true, uid == 0, UserName(uid));
            }
        }
        // No matching row gives an unknown caller with no user name.
        return new ApiCaller(false, false, "");
    }

    /// <summary>
    /// Ports are hex after the last colon, so "…:1F90" gives 8080.
    /// </summary>
    private static int Port(string address) => Convert.ToInt32(address[(address.LastIndexOf(':') + 1)..], 16);

    /// <summary>
    /// The uid is matched against the third field of /etc/passwd and the first field is returned;
    /// the numeric uid is used when there is no entry or no file.
    /// </summary>
    private static string UserName(int uid) => File.Exists("/etc/passwd")
        ? File.ReadLines("/etc/passwd").Select(l => l.Split(':')).FirstOrDefault(p => p.Length > 2 && p[2] == uid.ToString())?[0] ?? uid.ToString()
        : uid.ToString();
}
