/*
 * Fits a GPT disk layout to a new disk size after DiskRestorer.Restore has copied an image onto
 * the target. Relocate reads the primary header at LBA 1 and checks its fields against the target
 * size. It then confirms every used partition ends before the new last usable LBA and rewrites the
 * primary header. After that it writes a copy of the entry array and a backup header at the end of
 * the disk, and widens a protective MBR entry if one is present. The CRC32 helper is the standard
 * reflected CRC-32 that GPT uses for both its header checksum and its entry-array checksum.
 */
using System.Buffers.Binary;
using System.Linq;
using System.Text;

namespace TalriZa.Core;

/// <summary>
/// Berechnet die Prüfsummen des GPT neu (CRC32) und verschiebt die zweite GPT an das Ende
/// der Platte. Noetig, wenn ein Image auf eine andere als die Quellgroesse zurueckgespielt
/// wird.
/// </summary>
public static class GptTool
{
    /// <summary>
    /// Lookup table for the reflected polynomial 0xEDB88320, built once with one entry per possible
    /// byte value.
    /// </summary>
    private static readonly uint[] Crc32Table = Enumerable.Range(0, 256).Select(i =>
    {
        uint c = (uint)i;
        for (int k = 0; k < 8; k++)
            c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
        return c;
    }).ToArray();

    public static uint Crc32(ReadOnlySpan<byte> d)
    {
        // Starts from all ones and inverts at the end, as standard CRC-32 requires.
        uint c = 0xFFFFFFFF;
        foreach (byte b in d)
            c = Crc32Table[(int)(c ^ b) & 0xFF] ^ (c >> 8);
        return ~c;
    }

    private static byte[] Read(Stream disk, long off, int len)
    {
        var b = new byte[len];
        disk.Position = off;
        disk.ReadExactly(b);
        return b;
    }

    private static void Write(Stream disk, long off, byte[] data)
    {
        disk.Position = off;
        disk.Write(data);
    }

    private static void SetHeaderCrc(byte[] h, int hsize)
    {
        // GPT defines the header CRC with its own field set to zero, so the field is cleared
        // before the header is hashed.
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), 0);
        BinaryPrimitives.WriteUInt32LittleEndian(h.AsSpan(16), Crc32(h.AsSpan(0, hsize)));
    }

    /// <summary>
    /// Schreibt auf der bereits geoeffneten Ziel-Platte eine korrekt plazierte GPT.
    /// Gibt false zurueck, wenn keine GPT vorhanden ist.
    /// </summary>
    public static bool Relocate(Stream disk, int ss, long diskSize)
    {
        byte[] primary = Read(disk, ss, ss); // LBA 1: Primaerer GPT-Header
        // Without the signature, nothing is written and false is returned.
        if (Encoding.ASCII.GetString(primary, 0, 8) != "EFI PART")
            return false;

        uint rawHsize = BinaryPrimitives.ReadUInt32LittleEndian(primary.AsSpan(12));
        ulong entryLba = BinaryPrimitives.ReadUInt64LittleEndian(primary.AsSpan(72));
        uint rawCount = BinaryPrimitives.ReadUInt32LittleEndian(primary.AsSpan(80));
        uint rawSize = BinaryPrimitives.ReadUInt32LittleEndian(primary.AsSpan(84));
        // Rounds the entry array up to whole sectors; with 128 entries of 128 bytes and 512-byte
        // sectors that gives 16384 bytes, or 32 sectors.
        long rawTableBytes = ((long)rawCount * rawSize + ss - 1) / ss * ss;
        // Example: a disk of 1,000,204,886,016 bytes with 512-byte sectors gives lastLba
        // 1,953,525,167.
        long lastLba = diskSize / ss - 1;

        // Range checks run before any cast to int or any seek, so that out-of-range header values
        // cannot overflow or read outside the disk.
        if (rawHsize < 92 || rawHsize > (uint)ss || rawSize < 128
            || rawTableBytes > int.MaxValue
            || entryLba < 2 || entryLba > (ulong)lastLba
            || (long)entryLba * ss + rawTableBytes > diskSize
            || lastLba - rawTableBytes / ss - 1 < 2)
            throw new BackupException("GPT-DEFEKT",
                "Die GPT-Partitionstabelle im Image ist beschädigt.",
                "Ein anderes Image verwenden oder das Image mit dem Original-Programm prüfen.");

        int hsize = (int)rawHsize;
        int count = (int)rawCount;
        int size = (int)rawSize;
        int tableBytes = (int)rawTableBytes;

        byte[] entries = Read(disk, (long)entryLba * ss, tableBytes);
        long tableSectors = tableBytes / ss;
        // The entry copy and backup header take the last sectors; with the example above, last
        // usable LBA = 1,953,525,167 − 32 − 1 = 1,953,525,134.
        long lastUsableLba = lastLba - tableSectors - 1;

        // Die Partitionen muessen auf der kleineren Platte noch Platz haben.
        for (int i = 0; i < count; i++)
        {
            var entry = entries.AsSpan((int)((long)i * size), size);
            // An all-zero partition type GUID marks an unused slot.
            if (entry[..16].IndexOfAnyExcept((byte)0) < 0)
                continue; // leerer Eintrag
            // Bytes 40–47 of an entry hold the partition's ending LBA.
            if ((long)BinaryPrimitives.ReadUInt64LittleEndian(entry[40..]) > lastUsableLba)
                throw new BackupException("ZU-KLEIN",
                    "Die Ziel-Festplatte ist zu klein für die Partitionen im Image.",
                    "Eine größere Festplatte verwenden.");
        }

        BinaryPrimitives.WriteUInt64LittleEndian(primary.AsSpan(32), (ulong)lastLba);
        BinaryPrimitives.WriteUInt64LittleEndian(primary.AsSpan(48), (ulong)lastUsableLba);
        // The checksum covers count × size bytes only, not the sector padding.
        BinaryPrimitives.WriteUInt32LittleEndian(primary.AsSpan(88),
            Crc32(entries.AsSpan(0, count * size)));
        SetHeaderCrc(primary, hsize);
        Write(disk, ss, primary);

        // The backup swaps its own LBA and alternate LBA, and points to the entry copy placed just
        // before it.
        byte[] backup = (byte[])primary.Clone();
        BinaryPrimitives.WriteUInt64LittleEndian(backup.AsSpan(24), (ulong)lastLba);
        BinaryPrimitives.WriteUInt64LittleEndian(backup.AsSpan(32), 1);
        BinaryPrimitives.WriteUInt64LittleEndian(backup.AsSpan(72), (ulong)(lastLba - tableSectors));
        SetHeaderCrc(backup, hsize);

        Write(disk, (lastLba - tableSectors) * ss, entries);
        Write(disk, lastLba * ss, backup);

        // Die Schutz-MBR: den GPT-Schutzeintrag auf die neue Plattengroesse anpassen.
        byte[] mbr = Read(disk, 0, ss);
        if (mbr[450] == 0xEE)
        {
            // The size field is 32-bit, so disks beyond its range are capped at 0xFFFFFFFF
            // sectors.
            BinaryPrimitives.WriteUInt32LittleEndian(mbr.AsSpan(458), (uint)Math.Min(lastLba, 0xFFFFFFFFu));
            Write(disk, 0, mbr);
        }

        disk.Flush();
        return true;
    }
}
