/*
 * Finds the computer's physical disks, copies a disk into imaging regions, writes an image back
 * onto a disk, mounts images and boots them in a virtual machine on Windows. ListDisks asks the
 * kernel through IOCTLs first and falls back to a PowerShell/CIM query if that fails or finds
 * nothing. OpenForImaging and RestoreAsync both look up their disk through ListDisks and then work
 * on the raw device, the first through DeviceReader and the second through DeviceStream. External
 * tools (diskpart, PowerShell) are run through WindowsPlatform.RunTool, with PowerShell scripts
 * passed Base64-encoded.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;
using TalriZa.Core;

namespace TalriZa.Service;

/// <summary>
/// Image auf eine physische Festplatte zurückschreiben (Windows-Teil).
/// </summary>
public static class WindowsDisk
{
    /// <summary>
    /// SetLastError is needed so that Marshal.GetLastWin32Error after a failed call returns this
    /// call's error code, which Open, Ioctl and BuildUsedMap rely on.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern SafeFileHandle CreateFileW(string name, uint access, uint share, nint sec, uint disposition, uint flags, nint template);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool DeviceIoControl(SafeFileHandle h, uint code, byte[]? inBuf, int inSize, byte[]? outBuf, int outSize, out int returned, nint overlapped);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern uint GetDriveTypeW(string root);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool GetVolumeInformationW(string root, System.Text.StringBuilder label, int labelLen,
        out uint serial, out uint maxComp, out uint flags, System.Text.StringBuilder fs, int fsLen);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint SetErrorMode(uint mode);

    /// <summary>
    /// SHARE_RW allows other handles to read and write the same device while it is open, which a
    /// disk in use by Windows needs.
    /// </summary>
    private const uint GENERIC_READ = 0x80000000, GENERIC_WRITE = 0x40000000, SHARE_RW = 3;
    private const uint OPEN_EXISTING = 3, FSCTL_GET_VOLUME_BITMAP = 0x0009006F, IOCTL_DISK_UPDATE_PROPERTIES = 0x00070140;
    /// <summary>
    /// Ioctl treats this code, like 122, as a request to retry with a larger buffer; BuildUsedMap
    /// accepts it as a partial success.
    /// </summary>
    private const int ERROR_MORE_DATA = 234;                                                 // die Antwort passt nicht in den Puffer

    /// <summary>
    /// Opens a disk, volume or shadow-copy device for reading, or for reading and writing; failure
    /// is never returned as an invalid handle but thrown as Win32Exception with the Windows error
    /// code.
    /// </summary>
    public static SafeFileHandle Open(string path, bool write)
    {
        var h = CreateFileW(path, GENERIC_READ | (write ? GENERIC_WRITE : 0), SHARE_RW, nint.Zero, OPEN_EXISTING, 0, nint.Zero);
        if (h.IsInvalid) throw new Win32Exception(Marshal.GetLastWin32Error(), "Kein Zugriff auf " + path);
        return h;
    }

    /// <summary>Festplatten werden über das Windows-Kernel-Interface abgefragt (IOCTL) – geht auch aus Session 0.</summary>
    public static List<DiskInfo> ListDisks()
    {
        // Keeps the reason the native query gave no result, so that the final error can name both
        // failures.
        var native = "";
        try
        {
            // An empty list is treated like a failure and also leads to the PowerShell fallback.
            var n = ListDisksNative();
            if (n.Count > 0) return n;
            native = "Windows hat keine Festplatte gemeldet.";
        }
        catch (Exception e) { native = e.Message; }

        // Notausgang: über PowerShell/CIM
        try { return ListDisksPowerShell(); }
        catch (Exception pe) { throw new BackupException("PLATTEN", "Die Festplatten konnten nicht ermittelt werden. (" + native + " / " + (pe is BackupException b ? b.Reason : pe.Message) + ")", "Bitte prüfen, ob der Dienst „DALNOZO-Backup“ läuft (Windows-Dienste). Sonst bitte die Support-Datei an support@vendor.example schicken."); }
    }

    /// <summary>IOCTL mit wachsendem Ausgabe-Puffer (Windows meldet „noch mehr Daten“)</summary>
    private static byte[]? Ioctl(SafeFileHandle h, uint code, byte[]? input, int size)
    {
        // The buffer grows fourfold per attempt, for at most six attempts: 256, 1024, 4096, 16384,
        // 65536, 262144 bytes when starting at 256.
        for (int i = 0; i < 6; i++, size *= 4)
        {
            var buf = new byte[size];
            // On success only the bytes Windows actually returned are kept, so callers check the
            // length before reading fixed offsets.
            if (DeviceIoControl(h, code, input, input?.Length ?? 0, buf, buf.Length, out var r, nint.Zero)) return buf[..r];
            var e = Marshal.GetLastWin32Error();
            // Any other error ends the attempts at once; the caller receives null and must handle
            // the missing answer.
            if (e != 122 && e != ERROR_MORE_DATA) return null;   // ERROR_INSUFFICIENT_BUFFER / ERROR_MORE_DATA
        }
        return null;
    }

    /// <summary>Partitions-Typ-GUID → lesbarer Name</summary>
    private static string GuidType(Guid g) => g.ToString().ToLowerInvariant() switch
    {
        "c12a7328-f81f-11d2-ba4b-00a0c93ec93b" => "System",
        "e3c9e316-0b5c-4db8-817d-f92df00215ae" => "Reserved",
        "ebd0a0a2-b9e5-4433-87c0-68b6b72699c7" => "Basic",
        "de94bba4-06d1-4d40-a16a-bfd50179d6ac" => "Recovery",
        _ => "Unknown",
    };

    /// <summary>STORAGE_BUS_TYPE</summary>
    private static string BusName(uint b) => b switch
    {
        1 => "SCSI", 3 => "ATA", 7 => "USB", 8 => "RAID", 10 => "SAS", 11 => "SATA", 12 => "SD", 13 => "MMC", 14 or 15 => "Virtual", 17 => "NVMe", 18 => "SCM", 19 => "UFS",
        _ => "Unknown",
    };

    // IOCTLs (winioctl.h)
    private const uint IOCTL_DISK_GET_DRIVE_GEOMETRY_EX = 0x000700A0;
    private const uint IOCTL_DISK_GET_DRIVE_LAYOUT_EX   = 0x00070050;
    private const uint IOCTL_STORAGE_QUERY_PROPERTY     = 0x002D1400;
    private const uint IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS = 0x00560000;

    /// <summary>
    /// Builds the disk list in two passes: first a map from (disk number, partition start) to drive
    /// letter, file system and label, then one pass over the PhysicalDriveN devices that reads
    /// geometry, model, sector sizes and partition table and attaches the letters through that map.
    /// </summary>
    private static List<DiskInfo> ListDisksNative()
    {
        SetErrorMode(1);   // keine Dialoge
        // Partitions-Anfang → Laufwerksbuchstabe
        var letters = new Dictionary<(int disk, long offset), (string letter, string fs, string label)>();
        // A and B are left out; only letters C to Z are checked.
        foreach (var L in "CDEFGHIJKLMNOPQRSTUVWXYZ")
        {
            var root = L + ":\\";
            var t = GetDriveTypeW(root);
            if (t != 2 && t != 3) continue;   // nur feste/entfernbare Laufwerke
            // Access 0 opens the volume for queries only, without read or write rights.
            using var h = CreateFileW("\\\\.\\" + L + ":", 0, SHARE_RW, nint.Zero, OPEN_EXISTING, 0, nint.Zero);
            if (h.IsInvalid) continue;
            var ext = Ioctl(h, IOCTL_VOLUME_GET_VOLUME_DISK_EXTENTS, null, 256);   // VOLUME_DISK_EXTENTS
            if (ext is null || ext.Length < 32) continue;
            // Only volumes with exactly one extent are mapped; a volume spread over several
            // extents gets no letter in the list.
            if (BitConverter.ToUInt32(ext, 0) != 1) continue;
            // erster Extent: Plattennummer (Offset 8), Startversatz (Offset 16)
            var labelBuf = new System.Text.StringBuilder(261); var fsBuf = new System.Text.StringBuilder(261);
            GetVolumeInformationW(root, labelBuf, labelBuf.Capacity, out _, out _, out _, fsBuf, fsBuf.Capacity);
            // The key must match the partition entry later, so disk number and start offset come
            // from the same extent and are compared exactly with the layout's partition offset.
            letters[((int)BitConverter.ToUInt32(ext, 8), BitConverter.ToInt64(ext, 16))] = (L.ToString(), fsBuf.ToString(), labelBuf.ToString());
        }

        // The first character of the Windows folder is taken as its drive letter; if the path
        // comes back empty, C is assumed.
        var winDrive = char.ToUpperInvariant(Environment.GetFolderPath(Environment.SpecialFolder.Windows).FirstOrDefault('C')).ToString();
        var list = new List<DiskInfo>();
        int missing = 0;
        // Stops after 64 drive numbers or after 16 numbers in a row that cannot be opened; with
        // drives 0 and 1 present, numbers 2 to 17 fail and the loop ends after 17.
        for (int n = 0; n < 64 && missing < 16; n++)
        {
            using var h = CreateFileW("\\\\.\\PhysicalDrive" + n, 0, SHARE_RW, nint.Zero, OPEN_EXISTING, 0, nint.Zero);
            if (h.IsInvalid) { missing++; continue; }
            // The counter is reset on each drive found, so gaps shorter than 16 numbers do not end
            // the search.
            missing = 0;

            var geo = Ioctl(h, IOCTL_DISK_GET_DRIVE_GEOMETRY_EX, null, 256);
            if (geo is null || geo.Length < 32) continue;
            // Bytes per sector are read at offset 20 and the disk size at offset 24 of the
            // geometry answer.
            var d = new DiskInfo
            {
                Number = n,
                SectorSize = (int)BitConverter.ToUInt32(geo, 20),
                Size = BitConverter.ToInt64(geo, 24),
            };
            // Devices that report no size, for example an empty card reader, are left out of the
            // list.
            if (d.Size <= 0) continue;

            // Modell + Bus-Art
            var q = new byte[12];   // StoragePropertyId.Device
            // An all-zero 12-byte query asks for the device descriptor; on failure desc is null
            // and the model stays empty.
            var desc = Ioctl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, 1024);
            // Reads a string whose start offset is stored as a 32-bit value at pos; an offset of 0
            // or past the end gives an empty string, and the text runs up to the next zero byte or
            // the end of the answer. It is only called after desc was checked for null.
            string Str(int pos) { var off = (int)BitConverter.ToUInt32(desc!, pos); if (off <= 0 || off >= desc!.Length) return ""; var end = Array.IndexOf(desc, (byte)0, off); return System.Text.Encoding.ASCII.GetString(desc, off, (end < 0 ? desc.Length : end) - off).Trim(); }
            if (desc is not null && desc.Length >= 32)
            {
                // Joins the two descriptor strings at offsets 12 and 16, dropping empty ones and
                // ones that are just "0".
                d.Model = string.Join(" ", new[] { Str(12), Str(16) }.Where(x => x.Length > 0 && x != "0")).Trim();
                d.Bus = BusName(BitConverter.ToUInt32(desc, 28));
            }
            // A disk without a readable model gets a generic name, so Model is never empty.
            if (d.Model.Length == 0) d.Model = "Festplatte";

            // Physikalische Sektorgröße (4K-Platten!)
            q = new byte[12]; BitConverter.GetBytes((uint)6).CopyTo(q, 0);   // StorageAccessAlignmentProperty
            // The same query with property id 6 asks for the alignment data that holds the
            // physical sector size.
            var align = Ioctl(h, IOCTL_STORAGE_QUERY_PROPERTY, q, 64);
            // Without an answer, 4096 bytes are assumed, or the logical size if that is larger;
            // with an answer, the physical size is never smaller than the logical one.
            d.PhysicalSectorSize = align is not null && align.Length >= 24 ? Math.Max(d.SectorSize, (int)BitConverter.ToUInt32(align, 20)) : Math.Max(4096, d.SectorSize);   // Offset 20 = BytesPerPhysicalSector

            // Partitionstabelle
            var lay = Ioctl(h, IOCTL_DISK_GET_DRIVE_LAYOUT_EX, null, 4096);
            // 48 bytes is the size of the layout header before the first partition entry.
            if (lay is not null && lay.Length >= 48)
            {
                // Style 0 is MBR, 1 is GPT; any other value marks the disk as RAW.
                uint style = BitConverter.ToUInt32(lay, 0);
                d.Style = style switch { 0 => "MBR", 1 => "GPT", _ => "RAW" };
                int count = (int)BitConverter.ToUInt32(lay, 4);
                // Entries are 144 bytes each and follow the header; the loop also stops when an
                // entry would run past the returned bytes, even if count claims more.
                for (int i = 0; i < count && 48 + i * 144 + 144 <= lay.Length; i++)
                {
                    int o = 48 + i * 144;
                    // Each entry holds its start offset at +8, length at +16 and partition number
                    // at +24.
                    long off = BitConverter.ToInt64(lay, o + 8), len = BitConverter.ToInt64(lay, o + 16);
                    int pno = (int)BitConverter.ToUInt32(lay, o + 24);
                    // On MBR, partition number 0 marks empty slots and extended container entries;
                    // empty slots are skipped together with entries of zero length.
                    if (len <= 0 || (pno == 0 && style == 0 && lay[o + 32] is not (0x05 or 0x0F))) continue;
                    // The entry's own style at +0 decides between a GPT type GUID at +32 and an
                    // MBR type byte at +32; unknown MBR bytes become a hex text such as "0x83".
                    string type = BitConverter.ToUInt32(lay, o) == 1 ? GuidType(new Guid(lay.AsSpan(o + 32, 16))) : lay[o + 32] switch
                    {
                        0x07 => "IFS", 0x27 => "Recovery", 0xEF => "System", 0x0B or 0x0C => "FAT32", 0x05 or 0x0F => "Extended",
                        _ => $"0x{lay[o + 32]:X2}",
                    };
                    // Erweiterter Container selbst ist keine Datenpartition: nur sein erster Sektor mit
                    // der Kette der logischen Laufwerke wird mitgenommen
                    if (type == "Extended") { d.Partitions.Add(new PartitionInfo { Offset = off, Size = d.SectorSize, Type = type }); continue; }
                    // Letter, file system and label are only set when a volume started exactly at
                    // this disk and offset.
                    var pi = new PartitionInfo { Number = pno, Offset = off, Size = len, Type = type };
                    if (letters.TryGetValue((n, off), out var lf)) { pi.Letter = lf.letter; pi.FileSystem = lf.fs; pi.Label = lf.label; }
                    d.Partitions.Add(pi);
                }
            }
            // Partitions are sorted by start offset because OpenForImaging takes the first entry
            // as the end of the leading gap.
            d.Partitions = d.Partitions.OrderBy(x => x.Offset).ToList();
            // Platte mit dem Windows-Laufwerk = System-/Startplatte
            d.IsBoot = d.Partitions.Any(x => x.Letter == winDrive);
            // Both flags are set from the same test, so RestoreAsync refuses any disk that holds
            // the Windows drive.
            d.IsSystem = d.IsBoot;
            list.Add(d);
        }
        return list;
    }

    /// <summary>
    /// Fallback that asks Windows storage cmdlets for disks and partitions and gets one compressed
    /// JSON object with the two arrays "disks" and "parts".
    /// </summary>
    private static List<DiskInfo> ListDisksPowerShell()
    {
        // SilentlyContinue keeps a failing Get-Volume for one partition from ending the whole
        // script; such partitions get empty file system and label fields.
        var (code, outp) = PowerShell("""
            $ErrorActionPreference='SilentlyContinue'
            $d = Get-Disk | ForEach-Object { [pscustomobject]@{ Number=$_.Number; Model="$($_.FriendlyName)"; Size=[int64]$_.Size; SectorSize=[int]$_.LogicalSectorSize; PhysicalSectorSize=[int]$_.PhysicalSectorSize; Style="$($_.PartitionStyle)"; Bus="$($_.BusType)"; IsSystem=[bool]$_.IsSystem; IsBoot=[bool]$_.IsBoot } }
            $p = Get-Partition | ForEach-Object { $v = $_ | Get-Volume; [pscustomobject]@{ Disk=$_.DiskNumber; Number=$_.PartitionNumber; Offset=[int64]$_.Offset; Size=[int64]$_.Size; Letter=("$($_.DriveLetter)").Trim([char]0); FileSystem="$($v.FileSystemType)"; Label="$($v.FileSystemLabel)"; Type="$($_.Type)" } }
            @{ disks=@($d); parts=@($p) } | ConvertTo-Json -Depth 4 -Compress
            """, 120);

        // PowerShell kann vor dem JSON noch Text ausgeben – nur den JSON-Teil werten
        if (code != 0 || outp.Trim().IndexOf('{') is var jstart && jstart < 0)
            throw new BackupException("PLATTEN", "Die Festplatten konnten nicht ermittelt werden: " + outp.Trim(),
                "Läuft der DALNOZO-Backup-Dienst mit Administratorrechten?");
        // Parsing starts at the first '{', so text printed before the JSON does not break the
        // parser.
        using var doc = JsonDocument.Parse(outp.Trim()[outp.Trim().IndexOf('{')..]);
        var list = new List<DiskInfo>();
        // @() in the script makes disks and parts arrays even when there is only one item, so
        // EnumerateArray works for a single disk.
        foreach (var e in doc.RootElement.GetProperty("disks").EnumerateArray())
            list.Add(new DiskInfo
            {
                Number = e.GetProperty("Number").GetInt32(), Model = e.GetProperty("Model").GetString() ?? "",
                Size = e.GetProperty("Size").GetInt64(), SectorSize = e.GetProperty("SectorSize").GetInt32(),
                PhysicalSectorSize = Math.Max(512, e.GetProperty("PhysicalSectorSize").GetInt32()), Style = e.GetProperty("Style").GetString() ?? "",
                Bus = e.GetProperty("Bus").GetString() ?? "", IsSystem = e.GetProperty("IsSystem").GetBoolean(), IsBoot = e.GetProperty("IsBoot").GetBoolean(),
            });
        // Partitions whose disk number is not in the disk list are dropped through the
        // null-conditional call.
        foreach (var e in doc.RootElement.GetProperty("parts").EnumerateArray())
        {
            var d = list.FirstOrDefault(x => x.Number == e.GetProperty("Disk").GetInt32());
            d?.Partitions.Add(new PartitionInfo
            {
                Number = e.GetProperty("Number").GetInt32(), Offset = e.GetProperty("Offset").GetInt64(), Size = e.GetProperty("Size").GetInt64(),
                Letter = e.GetProperty("Letter").GetString() ?? "", FileSystem = e.GetProperty("FileSystem").GetString() ?? "",
                Label = e.GetProperty("Label").GetString() ?? "", Type = e.GetProperty("Type").GetString() ?? "",
            });
        }
        foreach (var d in list)
            d.Partitions = d.Partitions.OrderBy(x => x.Offset).ToList();
        // Unlike the native path, the result is sorted by disk number.
        return list.OrderBy(d => d.Number).ToList();
    }

    // ----------------- Image ziehen (Dienst liest die Platte) -----------------

    /// <summary>
    /// Platte für das Sichern vorbereiten: NTFS-Partitionen laufen live weiter (Schattenkopie), der Rest wird direkt gelesen.
    /// Aufrufer entsorgt die Sitzung, wenn die Kopie fertig ist.
    /// </summary>
    public static DiskImagingSession OpenForImaging(WindowsPlatform platform, int diskNumber, Action<string> log)
    {
        // The disk is looked up afresh so that the partition layout matches the moment of imaging.
        var disk = ListDisks().FirstOrDefault(d => d.Number == diskNumber) ?? throw new BackupException("PLATTE-404",
            $"Datenträger {diskNumber} wurde nicht gefunden.", "Unter „Welche Festplatte?“ die richtige Platte auswählen.");
        // The session owns every reader and shadow copy in Cleanup; the caller disposes it after
        // the copy.
        var s = new DiskImagingSession { DiskSize = disk.Size, SectorSize = disk.SectorSize, PhysicalSectorSize = disk.PhysicalSectorSize, Description = disk.Text };
        // If anything fails while building the regions, the catch disposes the session, releasing
        // every handle and shadow copy added so far, and rethrows.
        try
        {
            var raw = new DeviceReader("\\\\.\\PhysicalDrive" + diskNumber);
            s.Cleanup.Add(raw);
            // Partitionstabelle + Platz vor der ersten Partition
            long gapEnd = disk.Partitions.Count > 0 ? disk.Partitions[0].Offset : Math.Min(disk.Size, 1048576);
            // Covers the disk from byte 0 up to the first partition; without partitions it covers
            // the first MiB, or the whole disk if that is smaller.
            s.Regions.Add(new DiskRegion("Partitionstabelle", 0, gapEnd, raw, 0));
            foreach (var p in disk.Partitions)
            {
                // Partition data is stored as anonymous objects, apparently for serialising the
                // layout alongside the image.
                s.Partitions.Add(new { p.Number, p.Offset, p.Size, p.Letter, p.FileSystem, p.Label, p.Type });
                var name = $"Partition {p.Number}" + (p.Letter.Length > 0 ? " (" + p.Letter + ":)" : "") + (p.Label.Length > 0 ? " „" + p.Label + "“" : "");
                // Only NTFS partitions that have a drive letter are copied from a shadow copy;
                // everything else is read from the raw disk while in use.
                if (p.Letter.Length > 0 && p.FileSystem.Equals("NTFS", StringComparison.OrdinalIgnoreCase))
                {
                    // A missing shadow copy stops the whole imaging instead of falling back to a
                    // raw read of a live NTFS volume.
                    var shadow = platform.CreateShadowCopy(p.Letter + ":\\", log) ?? throw new BackupException("VSS",
                        "Für Laufwerk " + p.Letter + ": konnte keine Schattenkopie erstellt werden.",
                        "Der Dienst „Volumeschattenkopie“ muss laufen und auf dem Laufwerk muss etwas Platz frei sein (mind. 10 %).");
                    s.Cleanup.Add(shadow);
                    var dev = new DeviceReader(shadow.Device);
                    s.Cleanup.Add(dev);
                    // If no usage map can be built, used stays null and the region is copied in
                    // full.
                    Func<long, long, bool>? used = BuildUsedMap(dev, p.Size, log, p.Letter);
                    log(name + ": Schattenkopie, " + (used is null ? "alle Sektoren" : "nur belegte Bereiche"));
                    // The shadow device begins at the partition's first byte, so it is read from 0
                    // while raw regions are read from the raw disk at p.Offset.
                    s.Regions.Add(new DiskRegion(name, p.Offset, p.Size, dev, 0, used));
                }
                else
                {
                    if (p.Letter.Length > 0) log($"WARNUNG {name}: Dateisystem {p.FileSystem} – wird ohne Schattenkopie direkt gelesen.");
                    else log(name + ": wird komplett kopiert (" + Format.Bytes(p.Size) + ").");
                    s.Regions.Add(new DiskRegion(name, p.Offset, p.Size, raw, p.Offset));
                }
            }
            // Ersatz-Partitionstabelle am Ende der Platte
            long tail = (disk.SectorSize == 512 ? 33 : 6) * disk.SectorSize;
            // The last 33 sectors on 512-byte disks (16896 bytes) or 6 sectors on others (6 × 4096
            // = 24576 bytes) are copied raw, ending exactly at the disk size.
            s.Regions.Add(new DiskRegion("Ersatz-Partitionstabelle", disk.Size - tail, tail, raw, disk.Size - tail));
            return s;
        }
        catch { s.Dispose(); throw; }
    }

    /// <summary>
    /// NTFS-Belegungs-Karte der Schattenkopie (FSCTL_GET_VOLUME_BITMAP).
    /// Liefert null, wenn keine Karte verfügbar ist – dann wird alles kopiert.
    /// Das letzte MB der Partition gilt immer als belegt.
    /// </summary>
    private static Func<long, long, bool>? BuildUsedMap(DeviceReader dev, long partSize, Action<string> log, string letter)
    {
        // Any exception, including a failed bitmap IOCTL, leads to null and thus a full copy of
        // the partition.
        try
        {
            var boot = new byte[512];
            dev.Read(0, boot);
            // Bytes 3 to 6 of the boot sector must read "NTFS"; otherwise no map is built.
            if (System.Text.Encoding.ASCII.GetString(boot, 3, 4) != "NTFS") return null;
            int bps = BitConverter.ToUInt16(boot, 11);
            int spc = boot[13];
            // A sectors-per-cluster byte up to 128 is taken as the count; larger values are a
            // power of two, so 244 gives 1 << 12 = 4096 sectors. With 512 bytes per sector and 8
            // sectors, a cluster is 4096 bytes.
            long cluster = bps * (spc <= 128 ? spc : 1L << (256 - spc));
            long total = partSize / cluster;

            var input = new byte[8];                                               // StartingLcn = 0
            // 16 header bytes, one bit per cluster, and 64 bytes of slack; a 100 GiB partition
            // with 4 KiB clusters needs about 3.3 MB.
            var output = new byte[16 + total / 8 + 64];
            if (!DeviceIoControl(dev.Handle, FSCTL_GET_VOLUME_BITMAP, input, 8, output, output.Length, out _,
                    nint.Zero) && Marshal.GetLastWin32Error() != ERROR_MORE_DATA) throw new Win32Exception();
            // Only the clusters the answer covers are looked up; anything at or past have counts
            // as used.
            long have = BitConverter.ToInt64(output, 8);                           // BitmapSize in Bits ab Cluster 0
            // A partition smaller than 1 MiB gives a negative tailStart, so every range counts as
            // used.
            long tailStart = partSize - 1_048_576;                                 // letztes MB immer kopieren
            log($"Laufwerk {letter}: Belegungs-Karte gelesen ({Format.Bytes(cluster)} Cluster).");

            // 8 Cluster je Byte; im Zweifel „belegt“ – nie umgekehrt
            return (rel, len) =>
            {
                // rel and len are relative to the partition start; any range reaching into the
                // last MiB is copied.
                if (rel + len > tailStart) return true;
                // Covers every cluster the byte range touches; a range of 4096 bytes at 6144 with
                // 4 KiB clusters checks clusters 1 and 2.
                long from = rel / cluster, to = Math.Min((rel + len - 1) / cluster, have - 1);
                if (from >= have) return true;
                for (long c = from; c <= to; c++)
                {
                    // At a byte boundary with at least eight more clusters to check, a zero bitmap
                    // byte skips those eight clusters at once.
                    if ((c & 7) == 0 && c + 8 <= to && output[16 + c / 8] == 0) { c += 7; continue; }
                    // Bit c mod 8 of byte c/8 after the 16-byte header marks cluster c as in use.
                    if ((output[16 + c / 8] & (1 << (int)(c & 7))) != 0) return true;
                }
                // Only a range whose every cluster is free is reported as unused and may be
                // skipped.
                return false;
            };
        }
        catch (Exception e)
        {
            log($"Belegungs-Karte für {letter}: nicht verfügbar ({e.Message}) – es wird alles kopiert.");
            return null;
        }
    }

    // ----------------- Platte zurückschreiben -----------------

    public static async Task RestoreAsync(string vhdxPath, int diskNumber, Action<long, long> progress, Action<string> log, CancellationToken ct, string? password = null)
    {
        // Looked up again so the checks below use the current partitions and drive letters.
        var disk = ListDisks().FirstOrDefault(d => d.Number == diskNumber) ?? throw new BackupException("PLATTE-404", $"Datenträger {diskNumber} wurde nicht gefunden.", "Platte anstecken und die Liste aktualisieren.");

        // Sicherheit: nie die Platte überschreiben, von der Windows gerade läuft
        if (disk.IsSystem || disk.IsBoot)
            throw new BackupException("SYSTEMPLATTE", "Auf die Platte, von der Windows gerade läuft, kann nicht geschrieben werden.",
                "Die Ziel-Platte an einen anderen PC anstecken (z. B. per USB-Adapter) und dort mit DALNOZO-Backup beschreiben – oder das Image in einer virtuellen Maschine starten.");

        // Das Image darf nicht auf der Ziel-Platte liegen
        string imgRoot = Path.GetPathRoot(Path.GetFullPath(vhdxPath))?.TrimEnd('\\', ':') ?? "";
        // Compares the image file's drive letter with the target disk's partitions, e.g.
        // "D:\\img.vhdx" gives "D"; a UNC path yields no letter and never matches.
        if (disk.Partitions.Any(p => p.Letter.Length > 0 && p.Letter.Equals(imgRoot, StringComparison.OrdinalIgnoreCase)))
            throw new BackupException("GLEICHE-PLATTE", "Das Image liegt auf genau der Platte, die beschrieben werden soll.", "Eine andere Ziel-Platte wählen.");

        // Image vor dem Leeren der Platte öffnen – fehlende Datei oder falsches Passwort bricht vorher ab
        using var img = new VhdxReader(vhdxPath, password, true);
        // Everything up to here only reads; the diskpart step below is the first that changes the
        // disk.
        log("Ziel: " + disk.Text + ". Alle Daten darauf werden gelöscht.");
        // Schreibschutz aufheben, Platte online schalten und leeren
        string scr = Path.Combine(Path.GetTempPath(), "dalnozo-diskpart-" + Guid.NewGuid().ToString("N") + ".txt");
        // The script selects the disk, clears the read-only flag, brings it online and cleans it;
        // noerr keeps the first two steps from ending the script on disks where they do not apply.
        File.WriteAllText(scr, $"select disk {diskNumber}\r\nattributes disk clear readonly noerr\r\nonline disk noerr\r\nclean\r\n", System.Text.Encoding.ASCII);
        try
        {
            // Waits up to 300 seconds and can be cancelled through ct.
            var (code, outp) = WindowsPlatform.RunTool("diskpart.exe", $"/s \"{scr}\"", 300, ct);
            if (code != 0) throw new BackupException("DISKPART", "Die Ziel-Platte konnte nicht vorbereitet werden: " + outp.Trim(),
                "Platte neu anstecken und erneut versuchen.");
        }
        finally { try { File.Delete(scr); } catch { } }
        // From here on the target disk is empty; a later failure leaves it without partitions.
        log("Ziel-Platte geleert, Image wird geschrieben …");

        await Task.Run(() =>
        {
            // Write access is opened only after clean, so the disk no longer has volumes mounted
            // on it.
            using var h = Open($"\\\\.\\PhysicalDrive{diskNumber}", true);
            using var s = new DeviceStream(h, disk.Size);
            // The disk size and sector size passed here come from the lookup made before cleaning.
            DiskRestorer.Restore(img, s, disk.Size, disk.SectorSize, progress, ct);
            // Asks Windows to re-read the new partition table; its result is not checked.
            DeviceIoControl(h, IOCTL_DISK_UPDATE_PROPERTIES, null, 0, null, 0, out _, nint.Zero);
        }, ct);

        string scr2 = Path.Combine(Path.GetTempPath(), "dalnozo-diskpart-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(scr2, "rescan\r\n", System.Text.Encoding.ASCII);
        // A final rescan makes Windows detect the written partitions; its result is ignored and it
        // cannot be cancelled.
        try { WindowsPlatform.RunTool("diskpart.exe", $"/s \"{scr2}\"", 120); } finally { try { File.Delete(scr2); } catch { } }
        log("Fertig. Die Platte kann jetzt in den Ziel-PC eingebaut werden.");
    }

    // ----------------- Image einhängen -----------------

    /// <summary>
    /// Image einhängen (read-only) oder auswerfen. Liefert den Laufwerksbuchstaben(n).
    /// </summary>
    public static string Mount(string vhdxPath, bool mount)
    {
        // The path is passed as a Base64 expression so spaces or quotes in it cannot break the
        // PowerShell script.
        var p = PsString(vhdxPath);
        if (!mount)
        {
            // Dismounting prints "ok" so that a successful run has output; only the exit code is
            // checked.
            var (c, o) = PowerShell($"Dismount-DiskImage -ImagePath {p} | Out-Null; 'ok'", 60);
            if (c != 0) throw new BackupException("SCHLIESSEN", "Das Image konnte nicht geschlossen werden: " + o.Trim(), "");
            return "";
        }
        // With Stop, any cmdlet error ends the script with a non-zero code that the check below
        // turns into an error.
        var (code, outp) = PowerShell($$"""
            $ErrorActionPreference='Stop'
            $d = Mount-DiskImage -ImagePath {{p}} -Access ReadOnly -PassThru | Get-Disk
            Start-Sleep -Seconds 2
            ($d | Get-Partition | Where-Object { $_.DriveLetter } | ForEach-Object { "$($_.DriveLetter):" }) -join ', '
            """, 120);
        // The result is the mounted drive letters joined with ", ", such as "E:, F:", or empty if
        // the image has no lettered partition.
        if (code != 0) throw new BackupException("OEFFNEN", "Das Image konnte nicht geöffnet werden: " + outp.Trim(),
            "Ist die Datei vollständig? Liegt sie auf einem erreichbaren Laufwerk?");
        return outp.Trim();
    }

    /// <summary>Wert als PowerShell-Ausdruck (Base64) – kein Quoting im Skript nötig</summary>
    internal static string PsString(string value) =>
        "([System.Text.Encoding]::UTF8.GetString([System.Convert]::FromBase64String('" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(value)) + "')))";

    /// <summary>
    /// Runs a script in a fresh PowerShell without profile or prompts and returns the exit code and
    /// output from RunTool.
    /// </summary>
    internal static (int code, string outp) PowerShell(string script, int timeoutSeconds, CancellationToken ct = default)
    {
        // -EncodedCommand expects Base64 of UTF-16LE text, which Encoding.Unicode produces.
        var b64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(script));   // Base64 vermeidet Quoting-Probleme
        return WindowsPlatform.RunTool("powershell.exe", "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + b64, timeoutSeconds, ct);
    }

    // ----------------- In Hyper-V starten -----------------

    /// <summary>
    /// Prüft Hyper-V, legt eine Kopie des Images an (das Original bleibt unverändert) und startet damit eine Generation-2-Maschine.
    /// </summary>
    public static async Task<string> StartInHyperVAsync(string vhdxPath, string vmName, Action<string> log, CancellationToken ct, string? password = null)
    {
        // The check script exits with 3 if the New-VM cmdlet is missing; any non-zero code is read
        // as Hyper-V not installed.
        var (checkCode, _) = PowerShell("if (Get-Command New-VM -ErrorAction SilentlyContinue) { 'ja' } else { exit 3 }", 60);
        if (checkCode != 0) throw new BackupException("HYPERV", "Hyper-V ist auf diesem PC nicht installiert.",
            "Hyper-V in den Windows-Features einschalten (Windows Pro) – oder VirtualBox verwenden: neue VM mit „EFI aktivieren“ anlegen und die .vhdx-Datei als Festplatte auswählen.");

        // Strips the encryption extension and then ".zip", so "pc.vhdx.zip" becomes "pc.vhdx".
        var baseName = Path.GetFileName(vhdxPath); if (baseName.EndsWith(ImageCrypto.Extension, StringComparison.OrdinalIgnoreCase)) baseName = baseName[..^ImageCrypto.Extension.Length]; if (baseName.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)) baseName = baseName[..^4];
        // GetFileNameWithoutExtension removes one more extension, so "pc.vhdx" becomes
        // "pc-VM.vhdx" in the image's folder; an existing file of that name is overwritten.
        var copy = Path.Combine(Path.GetDirectoryName(vhdxPath)!, Path.GetFileNameWithoutExtension(baseName) + "-VM.vhdx");
        log("Kopie für die virtuelle Maschine wird erstellt: " + copy);
        // Difference images, encrypted and zipped images are all written out through CopyPlain as
        // a complete plain image; only a plain image is copied byte for byte.
        if (ImageFile.IsDiffName(vhdxPath))
        {
            log("Das ist ein Änderungs-Image – die Kopie wird mit der zugehörigen Komplett-Sicherung zu einem vollständigen Image zusammengesetzt" + (ImageCrypto.IsEncrypted(vhdxPath) ? " und dabei entschlüsselt (sie liegt unverschlüsselt neben dem Image; nach dem Test bitte löschen)." : "."));
            await Task.Run(() => { using var dst = new FileStream(copy, FileMode.Create, FileAccess.Write, FileShare.None, 1_048_576); ImageFile.CopyPlain(vhdxPath, password, dst, null, ct); }, ct);
        }
        else if (ImageCrypto.IsEncrypted(vhdxPath) || ImageFile.IsZip(vhdxPath))
        {
            log(ImageCrypto.IsEncrypted(vhdxPath) ? "Das Image ist verschlüsselt – die Kopie wird dabei entschlüsselt (sie liegt unverschlüsselt neben dem Image; nach dem Test bitte löschen)." : "Das Image ist gepackt – die Kopie wird dabei entpackt.");
            await Task.Run(() => { using var dst = new FileStream(copy, FileMode.Create, FileAccess.Write, FileShare.None, 1_048_576); ImageFile.CopyPlain(vhdxPath, password, dst, null, ct); }, ct);
        }
        else
        {
            // Plain images are copied asynchronously in 1 MiB blocks, cancellable through ct.
            await using var src = new FileStream(vhdxPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1_048_576, true);
            await using var dst = new FileStream(copy, FileMode.Create, FileAccess.Write, FileShare.None, 1_048_576, true);
            await src.CopyToAsync(dst, 1_048_576, ct);
        }

        // Both values go into the script as Base64 expressions, so the VM name and path need no
        // quoting.
        var name = PsString(vmName);
        var vhd = PsString(copy);
        // Creates a generation 2 VM with 4 GB memory and two processors, turns on Secure Boot,
        // connects the first virtual switch if one exists and starts it.
        var (code, outp) = PowerShell($$"""
            $ErrorActionPreference='Stop'
            $vm = New-VM -Name {{name}} -Generation 2 -MemoryStartupBytes 4GB -VHDPath {{vhd}}
            Set-VMProcessor -VM $vm -Count 2
            Set-VMFirmware -VM $vm -EnableSecureBoot On -SecureBootTemplate MicrosoftWindows
            $sw = Get-VMSwitch | Select-Object -First 1
            if ($sw) { Connect-VMNetworkAdapter -VMName {{name}} -SwitchName $sw.Name }
            Start-VM -VM $vm
            'ok'
            """, 300, ct);
        // A failed VM creation leaves the copied image file in place.
        if (code != 0) throw new BackupException("HYPERV", "Die virtuelle Maschine konnte nicht angelegt werden: " + outp.Trim(), "Im Hyper-V-Manager nachsehen.");
        return "Die virtuelle Maschine „" + vmName + "“ läuft. Öffnen im Hyper-V-Manager (Doppelklick). Das Original-Image bleibt unverändert.";
    }

    // ----------------- Hilfstypen -----------------

    /// <summary>Liest direkt von einer Platte / Partition (roh) – braucht Administratorrechte, liefert hinter dem Ende Nullen.</summary>
    public sealed class DeviceReader(string path) : IRandomReader, IDisposable
    {
        /// <summary>
        /// The handle is opened read-only when the object is created, so a missing device or
        /// missing rights throw from the constructor.
        /// </summary>
        private readonly SafeFileHandle _h = Open(path, false);
        public SafeFileHandle Handle => _h;
        /// <summary>
        /// Fills the whole buffer in several reads if needed; if the device returns nothing, the
        /// rest of the buffer is zeroed, which makes reads past the end return zeros.
        /// </summary>
        public void Read(long offset, Span<byte> buffer)
        {
            int read = 0;
            while (read < buffer.Length)
            {
                int n = RandomAccess.Read(_h, buffer[read..], offset + read);
                if (n <= 0) { buffer[read..].Clear(); return; }   // über das Ende lesen → Nullen
                read += n;
            }
        }
        public void Dispose() => _h.Dispose();
    }

    /// <summary>Schreib-/Lese-Strom über eine Platte (wahlfreier Zugriff über das Handle)</summary>
    public sealed class DeviceStream(SafeFileHandle h, long length) : Stream
    {
        public override bool CanRead => true;
        public override bool CanSeek => true;
        public override bool CanWrite => true;
        public override long Length => length;
        public override long Position { get; set; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            // Reads at the current position and advances it by the bytes actually read; 0 means
            // nothing more was returned.
            int n = RandomAccess.Read(h, buffer.AsSpan(offset, count), Position);
            Position += n; return n;
        }
        public override void Write(byte[] buffer, int offset, int count)
        {
            // The position advances by the full count, as RandomAccess.Write writes the whole span
            // or throws.
            RandomAccess.Write(h, buffer.AsSpan(offset, count), Position);
            Position += count;
        }
        public override void Write(ReadOnlySpan<byte> buffer) { RandomAccess.Write(h, buffer, Position); Position += buffer.Length; }
        /// <summary>
        /// SeekOrigin.End counts from the length passed in, not from a size asked of the device.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => Position = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => Position + offset,
            _ => length + offset,
        };
        /// <summary>
        /// Flush does nothing; writes go straight to the handle through RandomAccess.
        /// </summary>
        public override void Flush() { }
        /// <summary>
        /// The disk size is fixed, so the stream cannot be resized.
        /// </summary>
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
