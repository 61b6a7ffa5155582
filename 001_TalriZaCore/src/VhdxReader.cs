/*
 * Reads a VHDX disk image without writing to it. The constructor checks the file signature, picks
 * the newer intact header, finds the BAT and metadata regions through the region table, reads
 * geometry and the parent flag from metadata, and loads the whole block allocation table into
 * memory. For a differencing image it turns the parent locator into a file name, finds that file
 * next to the child, and opens it as a second reader. That reader must not be differencing and
 * must have a matching data-write GUID and geometry. OwnState, State and ReadBlock then index the
 * in-memory table by block and defer to the parent for blocks the child lacks.
 */
using System.Buffers.Binary;

namespace TalriZa.Core;

/// <summary>
/// Liest ein bildliches VHDX-Abbild – auch ein <b>Änderungs-Image</b>, das auf eine
/// Komplett-Sicherung (Parent) verweist. Blöcke ohne eigenen Eintrag kommen aus dem
/// Parent. Verpackte oder verschlüsselte Dateien werden über
/// <see cref="ImageFile.OpenLogical"/> geöffnet; das Original bleibt.
/// </summary>
public sealed class VhdxReader : IDisposable
{
    /// <summary>
    /// _bat holds every raw 64-bit table entry, with payload and sector-bitmap entries interleaved
    /// as on disk; _chunkRatio is the number of payload entries before each bitmap entry.
    /// </summary>
    private readonly Stream _fs; private readonly ulong[] _bat;
    private readonly long _chunkRatio; private readonly IDisposable? _owner;
    /// <summary>
    /// Set only for a differencing image opened with openParent; the parent itself is opened
    /// without a parent, so the chain is at most one level deep.
    /// </summary>
    private readonly VhdxReader? _parent;

    private static readonly Guid RegionGuidBat = new("2DC27766-F623-4200-9D64-115E9BFD4A08");
    private static readonly Guid RegionGuidMetadata = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
    private static readonly Guid MetaGuidFileParam = new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
    private static readonly Guid MetaGuidDiskSize = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
    private static readonly Guid MetaGuidLogicalSector = new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");

    public long DiskSize { get; }
    public int BlockSize { get; }
    public int LogicalSectorSize { get; }
    public long BlockCount { get; }
    /// <summary>Die Datei ist verschlüsselt.</summary>
    public bool Encrypted { get; }
    /// <summary>Die Datei wurde über eine verpackte Form geöffnet.</summary>
    public bool Zipped { get; }
    /// <summary>Kennung des Abbild-Stands (ein Änderungs-Image verweist darauf).</summary>
    public Guid DataWriteGuid { get; }
    /// <summary>Dies ist ein Änderungs-Image: Blöcke, die es nicht enthält, stehen
    /// unverändert in der Komplett-Sicherung, auf die es verweist.</summary>
    public bool IsDifferencing { get; }
    /// <summary>Verweis des Änderungs-Images auf die Komplett-Sicherung.</summary>
    public VhdxParentLink? ParentLink { get; }
    /// <summary>Pfad der geöffneten Komplett-Sicherung.</summary>
    public string? ParentPath { get; }

    /// <summary>Öffnet ein .vhdx oder eine verpackte Form.</summary>
    /// <param name="openParent">Komplett-Sicherung automatisch im selben Ordner suchen und öffnen.</param>
    public VhdxReader(string path, string? password = null, bool openParent = true)
    {
        Encrypted = ImageCrypto.IsEncrypted(path);
        // OpenLogical returns the readable image stream plus an optional owner object; a non-null
        // owner is what sets Zipped, and this reader disposes that owner together with the stream.
        _fs = ImageFile.OpenLogical(path, password, out _owner);
        Zipped = _owner != null;

        // Everything after opening runs under one guard, so a file that is rejected or damaged
        // leaves no stream open.
        try
        {
            // The first 8 bytes of a VHDX file carry the ASCII file type identifier.
            byte[] h = Read(0, 8);
            if (System.Text.Encoding.ASCII.GetString(h) != "vhdxfile")
                throw new BackupException("VHDX-FORMAT", "Die Datei ist kein VHDX-Festplatten-Image.",
                    "Eine .vhdx-Datei von DALNOZO-Backup auswählen.");

            // Kopf: zwei Exemplare (64 KB und 128 KB), nimm das gültige mit der höheren SequenceNumber.
            // Ist ein Exemplar beschädigt, das andere nehmen, statt das Image abzulehnen.
            byte[]? bestHeader = null; ulong bestSeq = 0;
            foreach (long offset in new long[] { 65536, 131072 })
            {
                byte[] hb = Read(offset, 4096);
                if (System.Text.Encoding.ASCII.GetString(hb, 0, 4) != "head") continue;
                // The header checksum is CRC-32C over the 4 KiB header with its own checksum field
                // (bytes 4–7) zeroed, so a cleared copy is what gets checked.
                uint crc = BinaryPrimitives.ReadUInt32LittleEndian(hb.AsSpan(4));
                byte[] tmp = (byte[])hb.Clone();
                Array.Clear(tmp, 4, 4);
                if (Crc32C.Compute(tmp) != crc) continue;
                ulong seq = BinaryPrimitives.ReadUInt64LittleEndian(hb.AsSpan(8));
                // Example: if both copies are valid with sequence numbers 5 and 6, the copy with 6
                // wins; if that copy fails its checksum, the copy with 5 is used.
                if (bestHeader == null || seq > bestSeq) { bestHeader = hb; bestSeq = seq; }
            }
            if (bestHeader == null)
                throw new BackupException("VHDX-DEFEKT", "Der Kopf der VHDX-Datei ist beschädigt.",
                    "Eine andere Image-Datei verwenden.");

            // DataWriteGuid sits at header offset 32; a differencing image's parent link must
            // carry this same value, which is checked when a parent is opened.
            DataWriteGuid = new Guid(bestHeader.AsSpan(32, 16));
            // LogGuid == 0 (alle Bytes) nötig für ein konsistentes Image
            if (!bestHeader.AsSpan(48, 16).ToArray().All(b => b == 0))
                throw new BackupException("VHDX-LOG", "Das Image wurde zuletzt nicht sauber geschlossen (z. B. aus einer laufenden virtuellen Maschine).",
                    "Die virtuelle Maschine ordentlich herunterfahren oder eine unveränderte Kopie des Images verwenden.");

            // Region-Tabelle an 192 KB, Backup bei 256 KB
            byte[] rt = Read(3 * 64 * 1024, 64 * 1024);
            // When the primary table lacks its signature, the backup table at 256 KiB is used
            // without its own signature test; the count check below still applies.
            if (System.Text.Encoding.ASCII.GetString(rt, 0, 4) != "regi")
                rt = Read(4 * 64 * 1024, 64 * 1024);
            uint cntRaw = BinaryPrimitives.ReadUInt32LittleEndian(rt.AsSpan(8));
            // Entries are 32 bytes starting at offset 16 in a 64 KiB table, so at most 2047 fit; a
            // larger count is treated as damage.
            Check(cntRaw <= (uint)((rt.Length - 16) / 32));
            int cnt = (int)cntRaw;
            long fileLen = _fs.Length;
            long batOff = 0, metaOff = 0; int batLen = 0, metaLen = 0;
            for (int i = 0; i < cnt; i++)
            {
                int o = 16 + i * 32;
                var guid = new Guid(rt.AsSpan(o, 16));
                ulong offRaw = BinaryPrimitives.ReadUInt64LittleEndian(rt.AsSpan(o + 16));
                uint len = BinaryPrimitives.ReadUInt32LittleEndian(rt.AsSpan(o + 24));
                // Only the BAT and metadata regions are range-checked, since only they are read:
                // each must lie inside the file and fit into one byte array.
                if (guid == RegionGuidBat || guid == RegionGuidMetadata)
                    Check(len <= int.MaxValue && offRaw <= (ulong)fileLen && len <= (ulong)fileLen - offRaw);
                long off = (long)offRaw;
                if (guid == RegionGuidBat) { batOff = off; batLen = (int)len; }
                if (guid == RegionGuidMetadata) { metaOff = off; metaLen = (int)len; }
            }

            // A missing metadata region leaves metaLen at 0 and fails here, because at least the
            // 32-byte table header is needed.
            Check(metaLen >= 32);
            byte[] md = Read(metaOff, metaLen);
            // The entry count sits at offset 10, and 32-byte entries follow the 32-byte header;
            // each item offset is relative to the region start, which is how md is indexed.
            int entries = BinaryPrimitives.ReadUInt16LittleEndian(md.AsSpan(10));
            Check(32L + entries * 32L <= md.Length);
            long diskSize = 0; int blockSize = 0, sectorSize = 512; bool diff = false;
            int locOff = -1, locLen = 0;
            for (int i = 0; i < entries; i++)
            {
                int o = 32 + i * 32;
                var guid = new Guid(md.AsSpan(o, 16));
                uint off = BinaryPrimitives.ReadUInt32LittleEndian(md.AsSpan(o + 16));
                if (guid == MetaGuidFileParam)
                {
                    // MetaItem checks that the offset plus the bytes about to be read stay inside
                    // md before returning the offset.
                    int p = MetaItem(md, off, 8);
                    blockSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(md.AsSpan(p));
                    // Flag bit value 2 marks an image that has a parent, which makes it a
                    // differencing image.
                    diff = (BinaryPrimitives.ReadUInt32LittleEndian(md.AsSpan(p + 4)) & 2) != 0;
                }
                if (guid == MetaGuidDiskSize) diskSize = (long)BinaryPrimitives.ReadUInt64LittleEndian(md.AsSpan(MetaItem(md, off, 8)));
                // Without a logical-sector item the sector size stays at 512.
                if (guid == MetaGuidLogicalSector) sectorSize = (int)BinaryPrimitives.ReadUInt32LittleEndian(md.AsSpan(MetaItem(md, off, 4)));
                if (guid == VhdxWriter.ParentLocatorGuid)
                {
                    // The parent locator has a variable size, so its length comes from the entry's
                    // length field at offset 20.
                    uint l = BinaryPrimitives.ReadUInt32LittleEndian(md.AsSpan(o + 20));
                    locOff = MetaItem(md, off, l); locLen = (int)l;
                }
            }

            // blockSize stays 0 when the file parameter item is missing, which fails here; the
            // upper bound on diskSize keeps the rounding addition below from overflowing.
            Check(blockSize > 0 && sectorSize > 0 && diskSize >= 0 && diskSize <= long.MaxValue - blockSize);
            ulong ratio = 8388608UL * (ulong)sectorSize / (ulong)blockSize;
            // One sector-bitmap block covers 2^23 sectors, so the ratio counts payload blocks per
            // bitmap entry: 512-byte sectors and 32 MiB blocks give 8388608 × 512 / 33554432 =
            // 128. A block larger than 2^23 sectors would give 0 and a later division by zero.
            Check(ratio > 0);
            // Rounded up: a 100 MiB disk with 32 MiB blocks has 4 blocks.
            long blockCount = (diskSize + blockSize - 1) / blockSize;
            long lastBlock = blockCount - 1;
            // The BAT must reach the last payload entry, counting one interleaved bitmap entry per
            // full chunk, so lookups for any block below BlockCount stay in range; 4 blocks with
            // ratio 128 need more than 3 entries.
            Check(blockCount == 0 || batLen / 8 > lastBlock + lastBlock / (long)ratio);

            DiskSize = diskSize; BlockSize = blockSize; LogicalSectorSize = sectorSize;
            if (diff)
            {
                IsDifferencing = true;
                // A differencing image without a usable locator throws even when openParent is
                // false.
                ParentLink = ReadLocator(md, locOff, locLen);
                if (openParent)
                {
                    try
                    {
                        ParentPath = FindParent(path, ParentLink.RelativeName);
                        _parent = new VhdxReader(ParentPath, password, openParent: false);
                        if (_parent.IsDifferencing)
                            throw new BackupException("VHDX-ELTERN", "Die Komplett-Sicherung zu diesem Änderungs-Image ist selbst ein Änderungs-Image.",
                                "Ein anderes Image wählen.");
                        // The parent's DataWriteGuid must equal the linkage stored in the child,
                        // so a replaced or rewritten full backup is refused.
                        if (_parent.DataWriteGuid != ParentLink.ParentDataWriteGuid)
                            throw new BackupException("VHDX-ELTERN", $"Die Komplett-Sicherung „{Path.GetFileName(ParentPath)}“ passt nicht zu diesem Änderungs-Image (sie wurde ersetzt oder verändert).",
                                "Ein anderes Image wählen – oder die passende Komplett-Sicherung in denselben Ordner legen.");
                        // Child and parent share block numbers, so disk size, block size and
                        // sector size must all be equal.
                        if (_parent.DiskSize != diskSize || _parent.BlockSize != blockSize || _parent.LogicalSectorSize != sectorSize)
                            throw new BackupException("VHDX-ELTERN", "Die Komplett-Sicherung hat eine andere Plattengröße als das Änderungs-Image.",
                                "Ein anderes Image wählen.");
                    }
                    catch { _parent?.Dispose(); _fs.Dispose(); _owner?.Dispose(); throw; }
                }
            }
            BlockCount = blockCount;
            _chunkRatio = (long)ratio;

            // The whole BAT is loaded once; every later block lookup uses only this array.
            byte[] bat = Read(batOff, batLen);
            _bat = new ulong[batLen / 8];
            for (int i = 0; i < _bat.Length; i++) _bat[i] = BinaryPrimitives.ReadUInt64LittleEndian(bat.AsSpan(i * 8));
        }
        catch { _fs.Dispose(); _owner?.Dispose(); throw; }
    }

    /// <summary>
    /// One error serves all structural checks, so any damaged field gives the same code and
    /// message.
    /// </summary>
    static BackupException Defect() => new("VHDX-DEFEKT", "Die Verwaltungsdaten der VHDX-Datei sind beschädigt.",
        "Eine andere Image-Datei verwenden.");

    static void Check(bool ok)
    {
        if (!ok) throw Defect();
    }

    static int MetaItem(byte[] md, uint off, uint need)
    {
        Check((ulong)off + need <= (ulong)md.Length);
        return (int)off;
    }

    /// <summary>
    /// Parses the parent locator: a 20-byte header with the key-value count at offset 18, then
    /// 12-byte entries holding key offset, value offset, key length and value length. Offsets are
    /// relative to the locator start, and strings are UTF-16.
    /// </summary>
    static VhdxParentLink ReadLocator(byte[] md, int off, int len)
    {
        if (off < 0 || len < 20)
            throw new BackupException("VHDX-ELTERN", "Im Änderungs-Image fehlt der Verweis auf die Komplett-Sicherung.",
                "Ein anderes Image wählen.");
        Check((long)off + len <= md.Length);
        var p = md.AsSpan(off, len);
        int cnt = BinaryPrimitives.ReadUInt16LittleEndian(p.Slice(18));
        Check(20L + cnt * 12L <= len);
        Guid linkage = Guid.Empty; string relative = "";
        for (int i = 0; i < cnt; i++)
        {
            int e = 20 + i * 12;
            uint keyOffRaw = BinaryPrimitives.ReadUInt32LittleEndian(p.Slice(e)),
                valOffRaw = BinaryPrimitives.ReadUInt32LittleEndian(p.Slice(e + 4));
            int keyLen = BinaryPrimitives.ReadUInt16LittleEndian(p.Slice(e + 8)),
                valLen = BinaryPrimitives.ReadUInt16LittleEndian(p.Slice(e + 10));
            Check((ulong)keyOffRaw + (ulong)keyLen <= (ulong)len && (ulong)valOffRaw + (ulong)valLen <= (ulong)len);
            int keyOff = (int)keyOffRaw, valOff = (int)valOffRaw;
            string key = System.Text.Encoding.Unicode.GetString(p.Slice(keyOff, keyLen));
            string val = System.Text.Encoding.Unicode.GetString(p.Slice(valOff, valLen));
            // An unparsable parent_linkage leaves linkage empty, which is rejected below; keys
            // must match exactly, and a later duplicate overwrites an earlier one.
            if (key == "parent_linkage") Guid.TryParse(val, out linkage);
            if (key == "relative_path") relative = val;
        }
        // nur der Dateiname zählt – gesucht wird im Ordner des Images
        // (Sicherungen können verschoben werden)
        string name = relative.Replace('/', '\\');
        // Keeps only the last path segment: "../Voll/abc.vhdx" becomes "abc.vhdx", and a name with
        // no separator is kept whole.
        name = name[(name.LastIndexOf('\\') + 1)..];
        if (linkage == Guid.Empty || name.Length == 0)
            throw new BackupException("VHDX-ELTERN", "Der Verweis auf die Komplett-Sicherung ist unvollständig.",
                "Ein anderes Image wählen.");
        return new VhdxParentLink(linkage, name);
    }

    /// <summary>Komplett-Sicherung zu einem Änderungs-Image im selben Ordner suchen: erst der
    /// eingebettete Name, dann derselbe Name mit .zip/.biuenc.</summary>
    public static string FindParent(string childPath, string relativeName)
    {
        string dir = Path.GetDirectoryName(Path.GetFullPath(childPath)) ?? "";
        // Candidates are tried in this order in the child's folder: the plain name, with .zip,
        // with the encryption extension, then with both. The first file that exists wins.
        foreach (string cand in new[] { relativeName, relativeName + ".zip", relativeName + ImageCrypto.Extension, relativeName + ".zip" + ImageCrypto.Extension })
        {
            string p = Path.Combine(dir, cand);
            if (File.Exists(p)) return p;
        }
        throw new BackupException("VHDX-ELTERN",
            $"Zu diesem Änderungs-Image fehlt die Komplett-Sicherung „{relativeName}“.",
            "Die Komplett-Sicherung muss im selben Ordner liegen wie das Änderungs-Image. Ohne sie lässt sich dieser Stand nicht wiederherstellen – bitte eine andere Komplett-Sicherung wählen.");
    }

    /// <summary>
    /// Each read moves the single shared stream position, so overlapping calls on one instance
    /// would interfere; ReadExactly throws at end of stream instead of returning short data.
    /// </summary>
    byte[] Read(long offset, int length)
    {
        var b = new byte[length];
        _fs.Position = offset;
        _fs.ReadExactly(b);
        return b;
    }

    /// <summary>
    /// Looks only at this image's entry: one bitmap entry follows each chunk, so block 300 is entry
    /// 302 with ratio 128. State 7 (partially present) counts as present here, and ReadBlock
    /// handles it separately. block must be below BlockCount.
    /// </summary>
    public VhdxBlockState OwnState(long block)
    {
        ulong entry = _bat[block + block / _chunkRatio];
        // The low three bits hold the block state: 6 and 7 mean present, 2 and 3 read as zeros,
        // and any other value counts as not present.
        return (entry & 7) switch
        {
            6 or 7 => VhdxBlockState.FullyPresent,
            2 or 3 => VhdxBlockState.Zero,
            _ => VhdxBlockState.NotPresent
        };
    }

    /// <summary>Zustand unter Berücksichtigung der Komplett-Sicherung (Parent).</summary>
    public VhdxBlockState State(long block)
    {
        VhdxBlockState own = OwnState(block);
        // The parent is consulted only for a block this image does not hold.
        if (own != VhdxBlockState.NotPresent || _parent == null) return own;
        return _parent.State(block);
    }

    /// <summary>Liest einen Block, fehlende Blöcke aus der Komplett-Sicherung. Null- und
    /// fehlende Blöcke werden nullgefüllt; false = Block nicht vorhanden.</summary>
    public bool ReadBlock(long block, Span<byte> buffer)
    {
        // Returns false only when the block is absent here and in any parent; a zero block returns
        // true with a cleared buffer. The full-read path fills exactly buffer.Length bytes, so
        // callers size it with BlockLength.
        ulong entry = _bat[block + block / _chunkRatio];
        VhdxBlockState own = OwnState(block);
        if (own == VhdxBlockState.NotPresent && _parent != null)
            return _parent.ReadBlock(block, buffer);
        if (own != VhdxBlockState.FullyPresent) { buffer.Clear(); return own == VhdxBlockState.Zero; }
        // The upper 44 bits give the block's file offset in units of VhdxWriter.MB.
        long fileOffset = (long)(entry >>> 20) * VhdxWriter.MB;
        // A partially present block with no parent falls through to a plain whole-block read
        // below.
        if ((entry & 7) == 7 && _parent != null)
        {
            // Teilweise vorhanden: nur die Sektoren, deren Bit im Sektor-Bitfeld des Abschnitts
            // gesetzt ist, stehen hier; alle anderen kommen aus der Komplett-Sicherung.
            _parent.ReadBlock(block, buffer);
            // The sector-bitmap entry is the last entry of this block's chunk: with ratio 128,
            // block 300 lies in chunk 2, so the entry is 2 × 129 + 128 = 386.
            ulong bitmap = _bat[(block / _chunkRatio) * (_chunkRatio + 1) + _chunkRatio];
            // first is the block's starting bit in that bitmap block: 32 MiB blocks of 512-byte
            // sectors hold 65536 sectors, so block 300 starts at bit 44 × 65536, and 8192 bitmap
            // bytes are read.
            long perBlock = BlockSize / LogicalSectorSize, first = (block % _chunkRatio) * perBlock;
            byte[] bits = Read((long)(bitmap >>> 20) * VhdxWriter.MB + first / 8, (int)((perBlock + 7) / 8));
            // Bits are read least significant first within each byte; each set bit replaces that
            // sector of the parent data with this image's sector, and the last slice is clipped at
            // the buffer's end.
            for (int i = 0; i * LogicalSectorSize < buffer.Length; i++)
                if ((bits[i / 8] & (1 << (i % 8))) != 0)
                {
                    var sector = buffer.Slice(i * LogicalSectorSize, Math.Min(LogicalSectorSize, buffer.Length - i * LogicalSectorSize));
                    _fs.Position = fileOffset + (long)i * LogicalSectorSize;
                    _fs.ReadExactly(sector);
                }
            return true;
        }
        _fs.Position = fileOffset;
        _fs.ReadExactly(buffer);
        return true;
    }

    /// <summary>
    /// The last block can be shorter: at 100 MiB with 32 MiB blocks, block 3 has 4 MiB.
    /// </summary>
    public int BlockLength(long block) => (int)Math.Min((long)BlockSize, DiskSize - block * BlockSize);

    /// <summary>
    /// Releases this image's stream, then its owner, then the parent reader.
    /// </summary>
    public void Dispose()
    {
        _fs.Dispose();
        _owner?.Dispose();
        _parent?.Dispose();
    }
}
