namespace TalriZa.Core;

/// <summary>
/// Spielt ein VHDX-Abbild zurueck auf eine Ziel-Platte.
/// </summary>
public static class DiskRestorer
{
    /// <summary>
    /// Spielt das Image zurueck. Die Ziel-Platte muss mindestens so gross sein wie die
    /// belegten Partitionen; die unbelegte Flaeche am Ende wird nicht geschrieben.
    /// </summary>
    /// <param name="target">
    /// Schreibender, positionierbarer Stream auf das rohe Laufwerk (z.B. \\.\PhysicalDrive1)
    /// oder eine normale Datei.
    /// </param>
    public static void Restore(VhdxReader img, Stream target, long targetSize,
        int targetSectorSize, Action<long, long>? progress, CancellationToken ct)
    {
        if (targetSectorSize != img.LogicalSectorSize)
            throw new BackupException("SEKTOR",
                $"Die Ziel-Festplatte hat eine andere Sektorgröße ({targetSectorSize} statt {img.LogicalSectorSize} Byte).",
                "Eine Festplatte mit gleicher Sektorgröße verwenden (fast alle Platten haben 512 Byte) oder das Image in einer virtuellen Maschine starten.");

        // The reader only copies from a single block, so a read that crosses a block boundary
        // returns zeros for its tail.
        var info = PartitionTable.Read((off, len) =>
        {
            var b = new byte[len];
            long blk = off / img.BlockSize;
            int o = (int)(off % img.BlockSize);
            var t = new byte[img.BlockSize];
            img.ReadBlock(blk, t);
            Array.Copy(t, o, b, 0, Math.Min(len, img.BlockSize - o));
            return b;
        }, img.LogicalSectorSize, img.DiskSize);

        // 34 sectors leave room for the backup header plus a 32-sector entry array of the common
        // size.
        long usedEnd = info.Style == "GPT"
            ? info.LastUsedByte + 34L * img.LogicalSectorSize // Platz fuer die zweite GPT
            : info.LastUsedByte;
        if (targetSize < usedEnd)
            throw new BackupException("ZU-KLEIN",
                $"Die Ziel-Festplatte ist zu klein: {Format.Bytes(targetSize)} vorhanden, mindestens {Format.Bytes(usedEnd)} nötig.",
                "Eine Festplatte verwenden, die mindestens so groß ist wie die belegten Partitionen der Original-Platte.");

        // For GPT, copying stops at the last used byte; the old backup GPT from the source end is
        // not copied and is rebuilt by Relocate.
        long copyLimit = Math.Min(targetSize,
            info.Style == "GPT" ? Math.Min(img.DiskSize, info.LastUsedByte) : img.DiskSize);

        var buf = new byte[img.BlockSize];
        for (long b = 0; b < img.BlockCount; b++)
        {
            ct.ThrowIfCancellationRequested();
            long offset = b * img.BlockSize;
            if (offset >= copyLimit)
                break;
            // Blocks with state 0 hold no data and are skipped, so the target keeps its previous
            // content there.
            if (img.State(b) == VhdxBlockState.NotPresent)
                continue; // unbelegt
            img.ReadBlock(b, buf);

            int len = (int)Math.Min(img.BlockLength(b), copyLimit - offset);
            target.Position = offset;
            target.Write(buf, 0, len);
            // Progress is reported every 8th block only.
            if ((b & 7) == 0) progress?.Invoke(offset, copyLimit);
        }
        target.Flush();

        // GPT-Struktur fuer die neue Plattengroesse anpassen, falls noetig.
        if (info.Style == "GPT")
            GptTool.Relocate(target, targetSectorSize, targetSize);

        progress?.Invoke(copyLimit, copyLimit);
    }
}
