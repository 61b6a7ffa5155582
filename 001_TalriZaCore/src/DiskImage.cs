/*
 * Turns a disk imaging session into a VHDX image and checks finished images by rehashing them. The
 * image can be a plain file, a differential image against a parent, or streamed straight into a
 * single ZIP entry. For each block, the builders clear a reusable buffer and copy in only the
 * parts of the offset-sorted regions that the region reports as used. They then write the block,
 * mark it zero, or leave it out. BlockMap records each block's state and truncated hash so a later
 * differential build can compare against it. It is persisted as gzip with a SHA-256 trailer and
 * loads as null on any mismatch.
 */
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Text.Json;
using Microsoft.Win32.SafeHandles;

namespace TalriZa.Core;

/// <summary>Zustand und gekürzte SHA-256-Prüfsumme je Block einer Platte; Grundlage für
/// differenzielle Abbilder. Gespeichert kompakt binär (<c>BIUBM1</c>, gzip, SHA-256-Trailer).</summary>
public sealed class BlockMap
{
    /// <summary>
    /// Hashes keep only the first 16 bytes of the SHA-256 digest, so each block occupies exactly 16
    /// bytes in Hashes at offset b * 16.
    /// </summary>
    public const int HashLen = 16;
    public int BlockSize { get; }
    public long DiskSize { get; }
    public long BlockCount { get; }
    public byte[] States { get; }
    public byte[] Hashes { get; }

    public BlockMap(long diskSize, int blockSize)
    {
        DiskSize = diskSize; BlockSize = blockSize;
        // Rounds up so a partial tail block still counts: a 10 MiB disk with 4 MiB blocks gives 3
        // blocks, the last covering 2 MiB.
        BlockCount = (diskSize + blockSize - 1) / blockSize;
        States = new byte[BlockCount]; Hashes = new byte[BlockCount * HashLen];
    }

    public static byte[] HashOf(ReadOnlySpan<byte> data) =>
        System.Security.Cryptography.SHA256.HashData(data)[..HashLen];

    public void Set(long b, VhdxBlockState st, ReadOnlySpan<byte> hash)
    {
        States[b] = (byte)st;
        // Any span that is not exactly 16 bytes long, such as the default passed for zero blocks,
        // updates only the state and leaves the stored hash bytes unchanged.
        if (hash.Length == HashLen) hash.CopyTo(Hashes.AsSpan((int)(b * HashLen), HashLen));
    }
    public VhdxBlockState State(long b) => (VhdxBlockState)States[b];
    public bool SameHash(long b, ReadOnlySpan<byte> hash) =>
        Hashes.AsSpan((int)(b * HashLen), HashLen).SequenceEqual(hash);

    public void Save(string path)
    {
        using var ms = new MemoryStream();
        using (var w = new BinaryWriter(ms, Encoding.ASCII, leaveOpen: true))
        {
            // Body layout: 6-byte magic, int32 block size, int64 disk size and int64 block count
            // (26 bytes in all, little-endian), then one state byte per block, then 16 hash bytes
            // per block. Byte arrays are written raw, without length prefixes.
            w.Write(Encoding.ASCII.GetBytes("BIUBM1"));
            w.Write(BlockSize); w.Write(DiskSize); w.Write(BlockCount);
            w.Write(States); w.Write(Hashes);
        }
        var body = ms.ToArray();
        // Writing to a temporary file and moving it over the target afterwards means an
        // interrupted save leaves the previous map in place.
        string tmp = path + ".tmp";
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using (var f = new FileStream(tmp, FileMode.Create, FileAccess.Write))
        using (var gz = new GZipStream(f, CompressionLevel.Fastest))
        {
            // The 32-byte SHA-256 of the uncompressed body is appended inside the gzip stream, so
            // Load finds it as the last 32 decompressed bytes.
            gz.Write(body); gz.Write(System.Security.Cryptography.SHA256.HashData(body)); // Trailer
        }
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>null = fehlt oder ungültig.</summary>
    public static BlockMap? Load(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            using var f = File.OpenRead(path); using var gz = new GZipStream(f, CompressionMode.Decompress);
            using var ms = new MemoryStream(); gz.CopyTo(ms);
            var all = ms.ToArray();
            // 58 is the smallest valid size: the 26-byte header plus the 32-byte trailer for a map
            // with zero blocks.
            if (all.Length < 58) return null;
            var body = all.AsSpan(0, all.Length - 32);
            if (!System.Security.Cryptography.SHA256.HashData(body).AsSpan().SequenceEqual(
                    all.AsSpan(all.Length - 32))) return null;           // Trailer-Prüfung
            if (Encoding.ASCII.GetString(body[..6]) != "BIUBM1") return null;
            // Field offsets follow the header layout written by Save: block size at 6, disk size
            // at 10, block count at 18.
            int bs = BinaryPrimitives.ReadInt32LittleEndian(body[6..]);
            long ds = BinaryPrimitives.ReadInt64LittleEndian(body[10..]);
            long n = BinaryPrimitives.ReadInt64LittleEndian(body[18..]);
            var bm = new BlockMap(ds, bs);
            // The stored count must equal the count recomputed from disk and block size, and the
            // body must hold exactly 26 + n + 16n bytes. For n = 3 that is 77 bytes.
            if (bm.BlockCount != n || body.Length != 26 + n + n * HashLen) return null;
            body.Slice(26, (int)n).CopyTo(bm.States);
            body.Slice(26 + (int)n, (int)(n * HashLen)).CopyTo(bm.Hashes);
            return bm;
        }
        catch { return null; }
    }
}

/// <summary>Ergebnis eines Abbilds inkl. Datensatz-ID des Ziels (DataWriteGuid).
/// ChangedBlocks/TotalBlocks = Umfang der geschriebenen Änderungen.</summary>
public sealed record ImageBuildResult(
    long Stored, string Sha256, Guid DataWriteGuid, long ChangedBlocks, long TotalBlocks);

/// <summary>Schreibt eine Platte als VHDX (voll, differenziell oder ZIP-verpackt) und prüft
/// fertige Abbilder per Hash.</summary>
public static class DiskImageBuilder
{
    /// <summary>Legacy-Wrapper. Neuer Code soll BuildEx nutzen.</summary>
    public static (long Stored, string Sha256) Build(
        DiskImagingSession s, string vhdxPath, Action<long, long> progress, CancellationToken ct,
        int blockSize = 4 * 1024 * 1024, string? password = null)
    {
        // Produces a full, non-differential image without recording a block map.
        var r = BuildEx(s, vhdxPath, progress, ct, blockSize, password, record: null, parent: null, parentMap: null);
        return (r.Stored, r.Sha256);
    }

    /// <param name="record">Block-Bitmap des Ziels mitschneiden (null = kein Mitschnitt).</param>
    /// <param name="parent">Differenzielle VHDX: nur vom Vorgänger abweichende Blöcke,
    /// Gleichheit über die Prüfsummen des Vorgängers (parentMap).</param>
    public static ImageBuildResult BuildEx(
        DiskImagingSession s, string vhdxPath, Action<long, long> progress, CancellationToken ct,
        int blockSize, string? password, BlockMap? record,
        VhdxParentLink? parent, BlockMap? parentMap)
    {
        // Because && binds tighter than ||, the size check fails only if the parent map's disk
        // size matches neither the sector-aligned size nor the raw size. For a 1000-byte disk with
        // 512-byte sectors, either 512 or 1000 is accepted.
        if (parent is not null
            && (parentMap is null || parentMap.BlockSize != blockSize
                || parentMap.DiskSize != s.DiskSize - s.DiskSize % s.SectorSize && parentMap.DiskSize != s.DiskSize))
            throw new BackupException("IMAGE-AENDERUNG",
                "Die Prüfsummen der Komplett-Sicherung passen nicht zur Platte.",
                "Es wird eine neue Komplett-Sicherung erstellt.");
        var regions = s.Regions.OrderBy(r => r.Offset).ToList();
        using var w = new VhdxWriter(vhdxPath, s.DiskSize, s.SectorSize, s.PhysicalSectorSize,
            blockSize, password, parent);
        // This second check runs after the writer exists because it compares against the writer's
        // own block count.
        if (parentMap is not null && parentMap.BlockCount != w.BlockCount)
            throw new BackupException("IMAGE-AENDERUNG",
                "Die Prüfsummen der Komplett-Sicherung passen nicht zur Platte.",
                "Es wird eine neue Komplett-Sicherung erstellt.");
        var block = new byte[blockSize];
        long changed = 0;
        for (long b = 0; b < w.BlockCount; b++)
        {
            ct.ThrowIfCancellationRequested();
            long off = b * blockSize;
            int len = (int)Math.Min(blockSize, w.DiskSize - off);
            long end = off + len;
            bool any = false;
            // Clearing the buffer ensures gaps between regions and unused ranges read as zero
            // bytes.
            Array.Clear(block);
            foreach (var rg in regions)
            {
                long rs = rg.Offset, re = rg.Offset + rg.Length;
                if (re <= off || rs >= end) continue;
                // Intersection of region and block. Example: a region at 3 MiB with length 2 MiB
                // meets block 0 ([0, 4 MiB)) at [3 MiB, 4 MiB). It is read from region-relative
                // offset 0 into buffer offset 3 MiB.
                long os = Math.Max(rs, off), oe = Math.Min(re, end);
                // Freiraum-Filter je Bereich: freie Bytes bleiben 0
                long ls = os - rg.Offset;
                // A region without an IsUsed filter counts as fully used.
                if (rg.IsUsed is null || rg.IsUsed(ls, oe - os))
                { rg.Source.Read(rg.SourceOffset + ls, block.AsSpan((int)(os - off), (int)(oe - os))); any = true; }
            }
            // Blocks touched by no used range are neither written nor marked, and no state is
            // recorded for them.
            if (any)
            {
                var data = block.AsSpan(0, len);
                bool z = data.IndexOfAnyExcept((byte)0) < 0;
                // In a full image, every touched block is either marked zero or written with its
                // hash recorded. The block map is filled only on this path.
                if (parentMap is null)
                {
                    if (z) { w.MarkZero(b); record?.Set(b, VhdxBlockState.Zero, default); }
                    else { w.WriteBlock(b, data); record?.Set(b, VhdxBlockState.FullyPresent, BlockMap.HashOf(data)); }
                }
                else if (z)
                {
                    // differenziell: explizite Nullvariante nur wo der Vorgänger Inhalt hatte
                    if (parentMap.State(b) != VhdxBlockState.Zero) { w.MarkZero(b); changed++; }
                }
                else
                {
                    // differenziell: nur bei NEUER Prüfsumme voll schreiben
                    byte[] h = BlockMap.HashOf(data);
                    // A non-zero block is rewritten if the parent did not hold it fully or held
                    // different content. Otherwise the parent's data is inherited and the block
                    // does not count as changed.
                    if (parentMap.State(b) != VhdxBlockState.FullyPresent || !parentMap.SameHash(b, h))
                    { w.WriteBlock(b, data); changed++; }
                }
            }
            // Reports progress at blocks 0, 16, 32 and so on, i.e. every 16th block.
            if ((b & 0xF) == 0) progress?.Invoke(end, w.DiskSize);
        }
        w.Finish();
        progress?.Invoke(w.DiskSize, w.DiskSize);
        var hash = Convert.ToHexString(w.Hash.GetHashAndReset());
        // For a full image, the change count is every block written or zeroed. For a differential
        // image, it is only the blocks that differ from the parent.
        long ch = parentMap is null ? w.BlocksWritten + w.BlocksZeroed : changed;
        return new ImageBuildResult(w.BytesStored, hash, w.DataWriteGuid, ch, w.BlockCount);
    }

    /// <summary>Verpackt eine FERTIGE VHDX als einzigen Eintrag in ein ZIP (optional
    /// verschlüsselt), ohne die Platte neu zu lesen.</summary>
    public static long PackZip(string vhdxPath, string zipPath, string entryName,
        CompressionLevel level, string? password, Action<long, long>? progress, CancellationToken ct)
    {
        // Without a password, a plain file with a 1 MiB buffer is the target. Otherwise the ZIP is
        // written through ImageCrypto's stream.
        using (Stream fs = string.IsNullOrEmpty(password)
            ? new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20)
            // 200000 Iterationen
            : ImageCrypto.Create(zipPath, password, 200_000))
        {
            // leaveOpen keeps the target stream alive after the archive closes, so the flush below
            // can still run on it.
            using (var archive = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: true))
            {
                var entry = archive.CreateEntry(entryName, level);
                entry.LastWriteTime = DateTimeOffset.Now;
                using var dst = entry.Open();
                using var src = new FileStream(vhdxPath, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
                var buf = new byte[4 << 20]; long done = 0; int n;
                while ((n = src.Read(buf)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    dst.Write(buf, 0, n);
                    // Progress is measured against the source VHDX length after each 4 MiB chunk.
                    progress?.Invoke(done += n, src.Length);
                }
            }
            // Erst nach dem Schließen des Archivs: offene Puffer des Ziel-Streams auf die Platte bringen.
            if (fs is ImageCrypto.CtrStream ctr) ctr.FlushToDisk();
            else if (fs is FileStream w) w.Flush(true);
        }
        // Measured after the target stream is disposed, so the returned length is the final ZIP
        // size.
        return new FileInfo(zipPath).Length;
    }

    /// <summary>Legacy-Wrapper.</summary>
    public static (long Stored, string Sha256) BuildZip(
        DiskImagingSession s, string zipPath, string entryName, CompressionLevel level,
        Action<long, long> progress, CancellationToken ct,
        int blockSize = 4 * 1024 * 1024, string? password = null)
    {
        var r = BuildZipEx(s, zipPath, entryName, level, progress, ct, blockSize, password, null);
        return (r.Stored, r.Sha256);
    }

    /// <summary>Schreibt die VHDX direkt als einzigen Eintrag in ein ZIP, ohne Zwischendatei.
    /// Nur Blöcke, die genutzte Bereiche berühren (<c>IsUsed</c>), werden gelesen und geschrieben.
    /// record: Block-Bitmap des Ziels.</summary>
    public static ImageBuildResult BuildZipEx(
        DiskImagingSession s, string zipPath, string entryName, CompressionLevel level,
        Action<long, long> progress, CancellationToken ct, int blockSize, string? password, BlockMap? record)
    {
        // Vorab: welche Blöcke überhaupt genutzte Bereiche berühren (gleiche Prüfung wie beim Schreiben unten).
        var regions = s.Regions.OrderBy(r => r.Offset).ToList();
        // The block count uses the disk size rounded down to whole sectors. With 512-byte sectors,
        // a remainder of 100 bytes is dropped before rounding up to blocks.
        long bc = (s.DiskSize - s.DiskSize % s.SectorSize + blockSize - 1) / blockSize;
        var used = new bool[bc];
        for (long b = 0; b < bc; b++)
        {
            long off = b * blockSize, end = Math.Min(off + blockSize, s.DiskSize);
            foreach (var rg in regions)
            {
                long rs = rg.Offset, re = rg.Offset + rg.Length;
                if (re <= off || rs >= end) continue;
                long os = Math.Max(rs, off), oe = Math.Min(re, end);
                // Stops at the first used overlap. One used byte is enough to mark the whole
                // block.
                if (rg.IsUsed is null || rg.IsUsed(os - rg.Offset, oe - os)) { used[b] = true; break; }
            }
        }
        using Stream fs = string.IsNullOrEmpty(password)
            ? new FileStream(zipPath, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20)
            // 200000 Iterationen
            : ImageCrypto.Create(zipPath, password, 200_000);
        // The archive leaves the target stream open so it can be flushed after the central
        // directory is written.
        using var archive = new ZipArchive(fs, ZipArchiveMode.Create, leaveOpen: true);
        var entry = archive.CreateEntry(entryName, level);
        entry.LastWriteTime = DateTimeOffset.Now;
        long blocks, blocksChanged; string hash; Guid wg;
        // The VHDX is written directly into the ZIP entry stream, and the writer is given the
        // used-block table before any data.
        using (var sink = entry.Open())
        using (var w = new VhdxWriter(sink, used, s.DiskSize, s.SectorSize, s.PhysicalSectorSize, blockSize))
        {
            var block = new byte[blockSize];
            for (long b = 0; b < w.BlockCount; b++)
            {
            ct.ThrowIfCancellationRequested();
            long off = b * blockSize;
            int len = (int)Math.Min(blockSize, w.DiskSize - off);
            // Unlike BuildEx, used blocks that are entirely zero are still written in full here.
            // They are only recorded as Zero in the block map.
            if (used[b])
            {
                Array.Clear(block);
                long end = off + len;
                foreach (var rg in regions)
                {
                    long rs = rg.Offset, re = rg.Offset + rg.Length;
                    if (re <= off || rs >= end) continue;
                    long os = Math.Max(rs, off), oe = Math.Min(re, end), ls = os - rg.Offset;
                    if (rg.IsUsed is null || rg.IsUsed(ls, oe - os))
                        rg.Source.Read(rg.SourceOffset + ls, block.AsSpan((int)(os - off), (int)(oe - os)));
                }
                var data = block.AsSpan(0, len);
                w.WriteBlock(b, data);
                if (record is not null)
                {
                    if (data.IndexOfAnyExcept((byte)0) < 0) record.Set(b, VhdxBlockState.Zero, default);
                    else record.Set(b, VhdxBlockState.FullyPresent, BlockMap.HashOf(data));
                }
            }
            if ((b & 0xF) == 0) progress?.Invoke(off + len, s.DiskSize);
            }
            // Finishing and reading the hash happen inside the using block, so the VHDX is
            // complete before the entry stream closes.
            w.Finish();
            hash = Convert.ToHexString(w.Hash.GetHashAndReset());
            wg = w.DataWriteGuid; blocks = w.BlockCount; blocksChanged = w.BlocksWritten;
        }
        // Archiv abschließen (Verzeichnis schreiben), bevor der Ziel-Stream geleert wird
        archive.Dispose();
        // Offene Puffer des Ziel-Streams auf die Platte bringen.
        if (fs is ImageCrypto.CtrStream ctr) ctr.FlushToDisk();
        else if (fs is FileStream file) file.Flush(true);
        // Final progress is reported only after the archive is closed and the target stream
        // flushed.
        progress?.Invoke(s.DiskSize, s.DiskSize);
        return new ImageBuildResult(new FileInfo(zipPath).Length, hash, wg, blocksChanged, blocks);
    }

    /// <summary>Prüft ein Abbild: SHA-256 über Index und Inhalt aller eigenen, voll vorhandenen
    /// Blöcke muss dem erwarteten Hash entsprechen.</summary>
    public static bool Verify(string vhdxPath, string expectedSha256, Action<long, long> progress,
        CancellationToken ct, string? password = null)
    {
        using var r = new VhdxReader(vhdxPath, password, false);
        using var h = System.Security.Cryptography.IncrementalHash.CreateHash(
            System.Security.Cryptography.HashAlgorithmName.SHA256);
        var block = new byte[r.BlockSize];
        for (long b = 0; b < r.BlockCount; b++)
        {
            ct.ThrowIfCancellationRequested();
            // Only blocks this image holds fully are hashed. Zero, absent and parent-inherited
            // blocks are skipped.
            if (r.OwnState(b) != VhdxBlockState.FullyPresent) continue;
            // The last block may be shorter than the block size, and only its real length enters
            // the hash.
            int len = r.BlockLength(b);
            r.ReadBlock(b, block);
            // The block index (8 bytes, machine byte order) is hashed before the content, so
            // identical data at a different position yields a different digest.
            h.AppendData(BitConverter.GetBytes(b));
            h.AppendData(block, 0, len);
            if ((b & 0xF) == 0) progress?.Invoke(b * r.BlockSize, r.DiskSize);
        }
        // Convert.ToHexString yields uppercase hex, and the comparison ignores case so lowercase
        // expected hashes also match.
        return string.Equals(Convert.ToHexString(h.GetHashAndReset()), expectedSha256,
            StringComparison.OrdinalIgnoreCase);
    }
}
