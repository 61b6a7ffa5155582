using System.Buffers.Binary;

namespace TalriZa.Core;

/// <summary>Liest die Partitionstabelle einer Platte (GPT oder MBR) und ermittelt, bis wohin
/// die Platte belegt ist; ohne erkannte Tabelle gilt die ganze Platte als belegt.</summary>
public static class PartitionTable
{
    /// <param name="readAt">Lesefunktion (Offset, Länge) → Bytes; Länge = Vielfaches des
    /// Sektors.</param>
    public static Layout Read(Func<long, int, byte[]> readAt, int sectorSize, long diskSize)
    {
        // GPT: Primär-Header bei LBA 1
        var hdr = readAt(sectorSize, sectorSize);
        if (System.Text.Encoding.ASCII.GetString(hdr, 0, 8) == "EFI PART")
        {
            // GPT header fields: partition entry LBA at 72, entry count at 80 and entry size at
            // 84.
            ulong rawLba = BinaryPrimitives.ReadUInt64LittleEndian(hdr.AsSpan(72));
            uint rawCount = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(80));
            uint rawSize = BinaryPrimitives.ReadUInt32LittleEndian(hdr.AsSpan(84));
            // Eintragstabelle muss vollständig auf der Platte liegen und lesbar sein
            long diskSectors = diskSize / sectorSize;
            // Entries under 48 bytes could not hold the end LBA read at offset 40, and a table
            // starting past the last sector cannot be read.
            if (rawSize < 48 || rawLba >= (ulong)diskSectors)
                return new Layout("Unbekannt", diskSize, 0);
            long entriesLba = (long)rawLba;
            long tableBytes = (long)rawCount * rawSize;
            // Count times size fits in a long. The cap keeps RoundUp below int.MaxValue, and the
            // first bound keeps the read inside the disk.
            if (tableBytes > diskSize - entriesLba * sectorSize || tableBytes > int.MaxValue - sectorSize)
                return new Layout("Unbekannt", diskSize, 0);
            int count = (int)rawCount;
            int size = (int)rawSize;
            var tbl = readAt(entriesLba * sectorSize, RoundUp((int)tableBytes, sectorSize));
            if (tbl.Length < tableBytes)
                return new Layout("Unbekannt", diskSize, 0);
            long last = 0; int n = 0;
            for (int j = 0; j < count; j++)
            {
                var e = tbl.AsSpan(j * size, size);
                // An all-zero partition type GUID marks an unused slot.
                if (e[..16].IndexOfAnyExcept((byte)0) < 0) continue;
                n++;
                long end = (long)BinaryPrimitives.ReadUInt64LittleEndian(e[40..]);
                // The end LBA is inclusive, e.g. end 2047 with 512-byte sectors gives 2048 * 512 =
                // 1048576 bytes.
                last = Math.Max(last, (end + 1) * sectorSize);
            }
            return new Layout("GPT", last, n);
        }
        // MBR: Boot-Signatur + 4 Partitionen
        var mbr = readAt(0, sectorSize);
        // A boot signature of 0x55 0xAA at bytes 510 and 511 marks an MBR. The four 16-byte
        // entries start at 446.
        if (mbr[510] == 0x55 && mbr[511] == 0xAA)
        {
            long last = 0; int n = 0;
            for (int p = 0; p < 4; p++)
            {
                int e = 446 + p * 16;
                // A partition type byte of 0 marks an empty entry.
                if (mbr[e + 4] == 0) continue;
                n++;
                long lba = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(e + 8));
                long cnt = BinaryPrimitives.ReadUInt32LittleEndian(mbr.AsSpan(e + 12));
                // The start LBA plus the sector count is exclusive, so the product is the byte
                // just past the partition.
                last = Math.Max(last, (lba + cnt) * sectorSize);
            }
            return new Layout("MBR", last, n);
        }
        // If no table is recognized, the whole disk counts as used.
        return new Layout("Unbekannt", diskSize, 0);
    }

    private static int RoundUp(int v, int m) => (v + m - 1) / m * m;

    /// <param name="LastUsedByte">Ende des letzten belegten Bereichs in Bytes (nicht auf Block gerundet).</param>
    public sealed record Layout(string Style, long LastUsedByte, int Partitions);
}
