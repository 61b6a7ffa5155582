/*
 * Builds a dynamic VHDX image in one of two modes chosen by the constructor. In file mode it
 * creates the file, either plain or through ImageCrypto.Create when a password is given, and
 * writes the headers, region tables, empty log and metadata at once. It then records each block's
 * offset in an in-memory BAT as blocks arrive and writes that BAT in Finish. In parallel mode a
 * bool array of occupied blocks lets the whole BAT be computed up front, and the structures are
 * copied to the supplied stream before any payload. Both modes need blocks in strictly ascending
 * order through WriteBlock or MarkZero, packed one after another behind the BAT.
 */
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;

namespace TalriZa.Core;

/// <summary>
/// Schreibt eine dynamische VHDX (Standard-Blockgröße 4 MB) mit belegten Blöcken.
/// Null-Blöcke landen als 'Null' in der BAT (Lesen = Null). Nur aufsteigendes
/// Schreiben, am Ende einmalig die BAT.
/// Alle GUIDs sind Little-Endian (Microsoft GUID-Struktur), das MSFT-Dateiformat
/// ist durchgängig Little-Endian.
/// </summary>
public sealed class VhdxWriter : IDisposable
{
    /// <summary>
    /// These GUIDs tag the region-table entries and the metadata-table items written by
    /// WriteStructure and ParentLocator; readers locate each structure by them, so they must not
    /// change.
    /// </summary>
    private static readonly Guid BatGuid = new("2DC27766-F623-4200-9D64-115E9BFD4A08");
    private static readonly Guid MetadataGuid = new("8B7CA206-4790-4B9A-B8FE-575F050F886E");
    private static readonly Guid FileParamsGuid = new("CAA16737-FA36-4D43-B3B6-33F0AA44E76B");
    private static readonly Guid DiskSizeGuid = new("2FA54224-CD1B-4876-B211-5DBED83BF4B8");
    private static readonly Guid Page83Guid = new("BECA12AB-B2E6-4523-93EF-C309E000C746");
    private static readonly Guid LogicalSectorGuid = new("8141BF1D-A96F-4709-BA47-F233A8FAAB5F");
    private static readonly Guid PhysicalSectorGuid = new("CDA348C7-445D-4471-9CC9-E9885251C556");
    internal static readonly Guid ParentLocatorGuid = new("A8D35F2D-B30B-454D-ABF7-D3D84834AB0C");
    internal static readonly Guid ParentLocatorTypeVhdx = new("B04AEFB7-D19E-4A81-B789-25B8E9445913");

    /// <summary>
    /// Fixed layout: log at 1 MB, metadata at 2 MB, BAT at 3 MB, payload right after the BAT
    /// rounded up to whole MB.
    /// </summary>
    private const long LogOffset = 1 << 20;
    private const long LogLength = 1 << 20;
    private const long MetadataOffset = 2L << 20;
    private const long MetadataLength = 1 << 20;
    private const long BatOffset = 3L << 20;

    private readonly Stream _fs;
    /// <summary>
    /// One entry per payload block plus an interleaved bitmap slot; EntryIndex maps block numbers
    /// to positions here.
    /// </summary>
    private readonly ulong[] _bat;
    /// <summary>
    /// Null in file mode, set in parallel mode; most methods branch on this to choose the mode.
    /// </summary>
    private readonly bool[]? _present;
    private readonly long _chunkRatio;
    /// <summary>
    /// Next payload file offset; it starts MB-aligned and grows by BlockSize, which is itself a
    /// multiple of 1 MB, so pos / MB in a BAT entry is exact.
    /// </summary>
    private long _nextPayload;
    private bool _finished;
    private readonly VhdxParentLink? _parent;

    /// <summary>
    /// Non-null only while the parallel-mode constructor builds the structures in memory; WriteAt
    /// writes here instead of to _fs while it is set.
    /// </summary>
    private MemoryStream? _head;

    public const int MB = 1 << 20;
    public long DiskSize { get; }
    public int BlockSize { get; }
    public int LogicalSectorSize { get; }
    public long BlockCount { get; }
    /// <summary>
    /// Written into both headers; its value is what a differencing child's parent_linkage would
    /// name.
    /// </summary>
    public Guid DataWriteGuid { get; } = Guid.NewGuid();
    public long BlocksWritten { get; private set; }
    public long BytesStored { get; private set; }
    public long BlocksZeroed { get; private set; }
    /// <summary>
    /// Fed by WriteBlock with each block index followed by its unpadded data, so MarkZero blocks
    /// count only in parallel mode, where they go through WriteBlock.
    /// </summary>
    public IncrementalHash Hash { get; } = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
    /// <summary>
    /// Highest block handed to WriteBlock or MarkZero so far; -1 lets block 0 come first.
    /// </summary>
    private long _lastBlock = -1;
    private long _presentCount;

    /// <summary>
    /// Parallel-Modus: 'output' ist ein vorbelegter Stream, die belegten Blöcke
    /// (aufsteigend, genau belegt) werden dort abgelegt; der Writer schreibt Header
    /// und BAT vorab. Kein verschlüsseltes Zielbild.
    /// </summary>
    public VhdxWriter(Stream output, bool[] present, long diskSize,
        int logicalSectorSize = 512, int physicalSectorSize = 4096,
        int blockSize = 4 << 20)
        : this(null, diskSize, logicalSectorSize, physicalSectorSize, blockSize, null, output, present)
    { }

    public VhdxWriter(string path, long diskSize, int logicalSectorSize = 512,
        int physicalSectorSize = 4096, int blockSize = 4 << 20,
        string? password = null, VhdxParentLink? parent = null)
        : this(path, diskSize, logicalSectorSize, physicalSectorSize, blockSize,
            password, null, null, parent)
    { }

    private VhdxWriter(string? path, long diskSize, int logicalSectorSize, int physicalSectorSize,
        int blockSize, string? password, Stream? output, bool[]? present, VhdxParentLink? parent = null)
    {
        _parent = parent;
        // The power-of-two test works because x & (x - 1) clears the lowest set bit, e.g. 4 MB
        // gives 0 but 3 MB does not.
        if (blockSize is < 1 << 20 or > (256 << 20) || (blockSize & (blockSize - 1)) != 0)
            throw new ArgumentException("Blockgröße muss 1–256 MB und eine Zweierpotenz sein.");
        if (logicalSectorSize != 512 && logicalSectorSize != 4096)
            throw new ArgumentException("Sektorgröße muss 512 oder 4096 sein.");
        // Plattengröße auf ganze logische Sektoren abrunden
        if (diskSize % logicalSectorSize != 0)
            diskSize -= diskSize % logicalSectorSize;
        DiskSize = diskSize;
        BlockSize = blockSize;
        LogicalSectorSize = logicalSectorSize;
        // Rounds up, so 10 MB at 4 MB blocks gives 3 blocks, the last one partly beyond DiskSize.
        BlockCount = (diskSize + blockSize - 1) / blockSize;
        // For 512-byte sectors and 4 MB blocks: 2^23 · 512 / 2^22 = 1024 payload blocks per bitmap
        // slot.
        _chunkRatio = (0x800000L * logicalSectorSize) / blockSize; // 2^23 · sector / block

        // BAT-Einträge: Nutzdaten-Blöcke + ein Bitmap-Eintrag je _chunkRatio Blöcke
        long entries = BlockCount + (BlockCount - 1) / _chunkRatio;
        _bat = new ulong[entries];
        long batLength = RoundUp(entries * 8, MB);
        _nextPayload = BatOffset + batLength;

        if (output is not null)
        {
            // The array must cover exactly BlockCount blocks, since both the BAT precomputation
            // and WriteBlock index it by block number.
            if (present is null || present.Length != BlockCount)
                throw new ArgumentException("Belegte Blöcke fehlen.");
            _fs = output;
            _present = present;
            _head = new MemoryStream();    // Strukturen zunächst im Speicher aufbauen
            WriteStructure(physicalSectorSize, batLength);
            // BAT: Layout der belegten Blöcke hinter den Strukturen vorausberechnen (aufsteigend)
            long pos = _nextPayload;
            for (long i = 0; i < BlockCount; i++)
                if (present[i])
                {
                    _bat[EntryIndex(i)] = (ulong)VhdxBlockState.FullyPresent | ((ulong)(pos / MB) << 20);
                    pos += BlockSize;
                    _presentCount++;
                }
            var batBuffer = new byte[batLength];
            for (int i = 0; i < _bat.Length; i++)
                BinaryPrimitives.WriteUInt64LittleEndian(batBuffer.AsSpan(i * 8), _bat[i]);
            WriteAt(BatOffset, batBuffer);
            // Header, Metadaten und BAT in den Ausgabestrom kopieren
            _head.SetLength(BatOffset + batLength);
            _head.Position = 0;
            // Later WriteBlock calls in this mode do not seek, so the blocks land where
            // precomputed only because they continue from the stream position this copy leaves.
            _head.CopyTo(_fs);
            // From here on WriteAt targets _fs directly.
            _head = null;
            return;
        }

        // The constructor takes ownership of the stream it opens; Dispose closes it.
        _fs = string.IsNullOrEmpty(password)
            ? new FileStream(path!, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20)
            : ImageCrypto.Create(path!, password, 200000);
        WriteStructure(physicalSectorSize, batLength);
    }

    private static long RoundUp(long v, long m) => (v + m - 1) / m * m;

    /// <summary>Header, Regionstabelle, Metadaten — ohne BAT (kommt bei Finish).</summary>
    private void WriteStructure(int physicalSectorSize, long batLength)
    {
        // The first 64 KB holds the "vhdxfile" signature and a UTF-16 creator string at offset 8.
        var headerBuffer = new byte[64 * 1024];
        Encoding.ASCII.GetBytes("vhdxfile").CopyTo(headerBuffer, 0);
        Encoding.Unicode.GetBytes("DALNOZO-Backup 1.0").CopyTo(headerBuffer, 8);
        WriteAt(0, headerBuffer);

        var fileWriteGuid = Guid.NewGuid();
        var dataWriteGuid = DataWriteGuid;
        // Two header copies with sequence numbers 1 and 2; both share the same file and data write
        // GUIDs.
        for (int i = 0; i < 2; i++)
        {
            var header = new byte[4096];
            Encoding.ASCII.GetBytes("head").CopyTo(header, 0);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(8), (ulong)(i + 1));
            fileWriteGuid.ToByteArray().CopyTo(header, 16);
            dataWriteGuid.ToByteArray().CopyTo(header, 32);
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(64), 0);           // LogVersion
            BinaryPrimitives.WriteUInt16LittleEndian(header.AsSpan(66), 1);           // Version
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(68), (uint)LogLength);
            BinaryPrimitives.WriteUInt64LittleEndian(header.AsSpan(72), LogOffset);
            // The checksum is computed while its own field is still zero, then stored at offset 4.
            BinaryPrimitives.WriteUInt32LittleEndian(header.AsSpan(4), Crc32C.Compute(header));
            WriteAt((1 + i) * 64L * 1024, header);                                    // Offset 64K / 128K
        }

        var regionTable = new byte[64 * 1024];                              // Offset 192K + 256K
        void Entry(int idx, Guid guid, long off, long len)
        {
            int b = 16 + idx * 32;
            guid.ToByteArray().CopyTo(regionTable, b);
            BinaryPrimitives.WriteUInt64LittleEndian(regionTable.AsSpan(b + 16), (ulong)off);
            BinaryPrimitives.WriteUInt32LittleEndian(regionTable.AsSpan(b + 24), (uint)len);
            BinaryPrimitives.WriteUInt32LittleEndian(regionTable.AsSpan(b + 28), 1);  // required
        }
        Encoding.ASCII.GetBytes("regi").CopyTo(regionTable, 0);
        // Entry count 2: BAT and metadata; the checksum below again covers the table with its
        // field still zero.
        BinaryPrimitives.WriteUInt32LittleEndian(regionTable.AsSpan(8), 2);
        Entry(0, BatGuid, BatOffset, batLength);
        Entry(1, MetadataGuid, MetadataOffset, MetadataLength);
        BinaryPrimitives.WriteUInt32LittleEndian(regionTable.AsSpan(4), Crc32C.Compute(regionTable));
        // The same table is written twice, at the primary and backup positions.
        WriteAt(0x30000, regionTable);
        WriteAt(0x40000, regionTable);

        WriteAt(LogOffset, new byte[LogLength]);                             // leeres Log

        var md = new byte[MetadataLength];
        Encoding.ASCII.GetBytes("metadata").CopyTo(md, 0);
        // Item count written into the table header: 5 items, or 6 when a parent locator is added.
        BinaryPrimitives.WriteUInt16LittleEndian(md.AsSpan(10), (ushort)(_parent is null ? 5 : 6));
        // Item values are stored from 64 KB into the region, after the 32-byte entry table.
        int dataOff = 64 * 1024;
        int idx = 0;

        // File-Parameters: Blockgröße, Flags (HasParent bei Differencing)
        var fpBytes = new byte[8];
        BinaryPrimitives.WriteUInt32LittleEndian(fpBytes.AsSpan(), (uint)BlockSize);
        // Flag value 2 in the second dword marks the image as having a parent.
        if (_parent is not null) BinaryPrimitives.WriteUInt32LittleEndian(fpBytes.AsSpan(4), 2);
        Item(FileParamsGuid, fpBytes, flags: 4);

        var sizeBytes = new byte[8];
        BinaryPrimitives.WriteUInt64LittleEndian(sizeBytes.AsSpan(), (ulong)DiskSize);
        Item(DiskSizeGuid, sizeBytes, flags: 6);

        Item(Page83Guid, Guid.NewGuid().ToByteArray(), flags: 6);

        var logicalSectorBytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(logicalSectorBytes.AsSpan(), (uint)LogicalSectorSize);
        Item(LogicalSectorGuid, logicalSectorBytes, flags: 6);

        var physicalSectorBytes = new byte[4];
        BinaryPrimitives.WriteUInt32LittleEndian(physicalSectorBytes.AsSpan(), (uint)physicalSectorSize);
        Item(PhysicalSectorGuid, physicalSectorBytes, flags: 6);

        if (_parent is not null)
            Item(ParentLocatorGuid, ParentLocator(_parent), flags: 4); // required

        WriteAt(MetadataOffset, md);
        // The explicit return separates the body from the local function Item below, which shares
        // idx and dataOff with it.
        return;

        void Item(Guid guid, byte[] value, uint flags)
        {
            // Entries start at 32 and are 32 bytes each; idx advances per item so the order of the
            // Item calls sets entry order.
            int b = 32 + idx++ * 32;
            guid.ToByteArray().CopyTo(md, b);
            BinaryPrimitives.WriteUInt32LittleEndian(md.AsSpan(b + 16), (uint)dataOff);
            BinaryPrimitives.WriteUInt32LittleEndian(md.AsSpan(b + 20), (uint)value.Length);
            BinaryPrimitives.WriteUInt32LittleEndian(md.AsSpan(b + 24), flags);
            value.CopyTo(md, dataOff);
            // Values are padded to 8 bytes: the 8-byte file parameters sit at 64K, disk size at
            // 64K+8, the 16-byte page-83 value at 64K+16.
            dataOff += (value.Length + 7) / 8 * 8;
        }
    }

    /// <summary>
    /// Parent-Locator-Item (MS-VHDX): KeyValueCount, Entries, danach alle
    /// UTF-16-Strings. Keys: parent_linkage = DataWriteGuid des Vorgänger-Images,
    /// relative_path = Dateiname relativ zur Differencing-Datei.
    /// </summary>
    private static byte[] ParentLocator(VhdxParentLink p)
    {
        var pairs = new List<(string K, string V)>
        {
            ("parent_linkage", p.ParentDataWriteGuid.ToString("B")),
            ("relative_path", ".\\" + p.RelativeName),
        };
        const int headerSize = 20;
        int count = pairs.Count;
        // Header is 20 bytes (type GUID, then the count at 18), followed by a 12-byte entry per
        // pair, so two pairs put the strings at offset 44.
        int stringBase = headerSize + count * 12;

        var strings = new MemoryStream();
        var layout = new List<(int KeyOff, int ValOff, int KeyLen, int ValLen)>();
        foreach (var (key, value) in pairs)
        {
            var kb = Encoding.Unicode.GetBytes(key);
            var vb = Encoding.Unicode.GetBytes(value);
            // Offsets are relative to the item start: "parent_linkage" is 28 bytes, so its key
            // sits at 44 and its value at 72.
            int ko = stringBase + (int)strings.Length;
            strings.Write(kb);
            int vo = stringBase + (int)strings.Length;
            strings.Write(vb);
            layout.Add((ko, vo, kb.Length, vb.Length));
        }

        var item = new byte[stringBase + strings.Length];
        ParentLocatorTypeVhdx.ToByteArray().CopyTo(item, 0);
        // Bytes 16–17 stay zero; only the count at 18 is filled.
        BinaryPrimitives.WriteUInt16LittleEndian(item.AsSpan(18), (ushort)count);
        for (int i = 0; i < count; i++)
        {
            int o = headerSize + i * 12;
            BinaryPrimitives.WriteUInt32LittleEndian(item.AsSpan(o), (uint)layout[i].KeyOff);
            BinaryPrimitives.WriteUInt32LittleEndian(item.AsSpan(o + 4), (uint)layout[i].ValOff);
            BinaryPrimitives.WriteUInt16LittleEndian(item.AsSpan(o + 8), (ushort)layout[i].KeyLen);
            BinaryPrimitives.WriteUInt16LittleEndian(item.AsSpan(o + 10), (ushort)layout[i].ValLen);
        }

        strings.ToArray().CopyTo(item, stringBase);
        return item;
    }

    private void WriteAt(long offset, byte[] data)
    {
        // Routes writes to the in-memory buffer while the parallel constructor is still building,
        // otherwise seeks the output stream.
        if (_head is not null)
        {
            _head.Position = offset;
            _head.Write(data);
        }
        else
        {
            _fs.Position = offset;
            _fs.Write(data, 0, data.Length);
        }
    }

    /// <summary>BAT-Index inkl. der je <see cref="_chunkRatio"/> Blöcke einen Bitmap-Eintrag.</summary>
    private long EntryIndex(long block) => block + block / _chunkRatio;

    /// <summary>
    /// Checks order, range and, in parallel mode, that the block was planned as occupied, before
    /// anything is written.
    /// </summary>
    public void WriteBlock(long block, ReadOnlySpan<byte> data)
    {
        if (block <= _lastBlock)
            throw new InvalidOperationException("Blöcke müssen aufsteigend geschrieben werden.");
        if (block >= BlockCount)
            throw new ArgumentOutOfRangeException(nameof(block));
        if (_present is not null && !_present[block])
            throw new InvalidOperationException("Block ist nicht als belegt vermerkt.");
        _lastBlock = block;

        // In file mode each block is placed at _nextPayload; in parallel mode the stream position
        // is trusted.
        if (_present is null) _fs.Position = _nextPayload; // Parallel-Modus: Position bereits gesetzt
        _fs.Write(data);
        // A short last block is zero-padded to BlockSize so the next offset stays block-aligned.
        if (data.Length < BlockSize)                        // letzter Block auffüllen
            _fs.Write(new byte[BlockSize - data.Length]);
        Hash.AppendData(BitConverter.GetBytes(block));
        Hash.AppendData(data);
        if (_present is null)
            _bat[EntryIndex(block)] = (ulong)VhdxBlockState.FullyPresent | ((ulong)(_nextPayload / MB) << 20);
        _nextPayload += BlockSize;
        BlocksWritten++;
        // Counts the padded size, not data.Length.
        BytesStored += BlockSize;
    }

    /// <summary>
    /// Block in der BAT als Null kennzeichnen. Im Parallel-Modus ist der Block bereits
    /// als belegt eingeplant; dort wird stattdessen ein Nullblock geschrieben.
    /// </summary>
    public void MarkZero(long block)
    {
        if (_present is not null)
        {
            // Only the part inside DiskSize is written: for 10 MB and 4 MB blocks, block 2 gets 2
            // MB of zeros, which WriteBlock pads.
            long remainder = DiskSize - block * BlockSize;
            WriteBlock(block, new byte[(int)Math.Min(BlockSize, remainder)]);
            return;
        }
        if (block <= _lastBlock)
            throw new InvalidOperationException("Blöcke müssen aufsteigend geschrieben werden.");
        // Advances the order check without writing data or moving _nextPayload, so zero blocks
        // take no file space.
        _lastBlock = block;
        _bat[EntryIndex(block)] = (ulong)VhdxBlockState.Zero;   // PAYLOAD_BLOCK_ZERO
        BlocksZeroed++;
    }

    public void Finish()
    {
        // Repeated calls, including the one from Dispose, do nothing after the first.
        if (_finished) return;
        _finished = true;

        if (_present is not null)
        {                                                   // Parallel-Modus: nur Strukturen
            // Every block marked present must have arrived through WriteBlock or MarkZero, or the
            // precomputed BAT would point at unwritten space.
            if (BlocksWritten != _presentCount)
                throw new InvalidOperationException($"Es fehlen Blöcke ({BlocksWritten} von {_presentCount}).");
            _fs.Flush();
            return;
        }

        var batBuffer = new byte[RoundUp(_bat.Length * 8L, MB)];
        for (int i = 0; i < _bat.Length; i++)
            BinaryPrimitives.WriteUInt64LittleEndian(batBuffer.AsSpan(i * 8), _bat[i]);
        WriteAt(BatOffset, batBuffer);

        // When no block was written, _nextPayload equals the BAT end, so the file ends right after
        // the BAT.
        _fs.SetLength(Math.Max(_nextPayload, BatOffset + batBuffer.Length));
        if (_fs is FileStream fs) fs.Flush(true);
        else if (_fs is ImageCrypto.CtrStream enc) enc.FlushToDisk();
    }

    public void Dispose()
    {
        // The stream is disposed even when Finish throws, in both modes, including a stream passed
        // in by the caller.
        try { Finish(); }
        finally { _fs.Dispose(); }
    }
}
