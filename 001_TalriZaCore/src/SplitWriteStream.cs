namespace TalriZa.Core;

/// <summary>
/// Schreibt fortlaufend Bytes in Teile (Datei.001, Datei.002 …) mit fester Größe.
/// So darf ein Archiv größer sein, als das Ziel pro Datei erlaubt (FAT32: 4 GB pro Datei).
///
/// Jedes Teil wird, sobald es voll ist (und beim Abschluss das letzte), über
/// <c>onPartDone</c> gemeldet.
/// </summary>
public sealed class SplitWriteStream : Stream
{
    private readonly string            _baseFile;
    private readonly long              _partSize;
    private readonly Action<string,int> _onPartDone;
    private FileStream? _current;
    private int         _index;
    private long        _inPart;
    private long        _total;
    /// <summary>
    /// When false, everything goes into one file named after the base name and partSize is ignored.
    /// </summary>
    private readonly    bool _split;
    public int Parts => _index;
    public long TotalBytes => _total;

    public SplitWriteStream(string baseFile, long partSize, bool split,
        Action<string,int> onPartDone)
    {
        _baseFile = baseFile; _partSize = partSize; _split = split; _onPartDone = onPartDone;
        Open();
    }

    /// <summary>Name eines Teils: ohne Aufteilung der Basisname selbst, sonst .001, .002 …</summary>
    public static string PartName(string baseName, int index, bool split)
        => split ? $"{baseName}.{index:000}" : baseName;

    private void Open()
    {
        // Part numbers start at 1, so the first file is .001; Parts therefore equals the number of
        // opened files.
        _index++; _inPart = 0;
        var path = PartName(_baseFile, _index, _split);
        // FileMode.Create overwrites a part left from an earlier run under the same name.
        _current = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1024*1024);
    }

    private void Finish()
    {
        if (_current is null) return;
        var path = _current.Name;
        _current.Dispose();
        _current = null;
        // Reported only after the file is closed, so the callback can read or upload the complete
        // part.
        _onPartDone(path, _index);
    }

    public override void Write(byte[] buffer, int offset, int count)
    {
        while (count > 0)
        {
            // A new part is opened only when more bytes arrive, so an exact fit never leaves an
            // empty trailing part.
            if (_split && _inPart >= _partSize) { Finish(); Open(); }
            // A partSize of 0 gives room 0 and the loop never ends, a negative one makes Write throw;
            // callers must pass a positive size when splitting.
            int room = _split ? (int)Math.Min((long)count, _partSize - _inPart) : count;
            _current!.Write(buffer, offset, room);
            _inPart += room; _total += room;
            offset += room; count -= room;
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Disposing reports the last part too, even one that got no bytes.
        if (disposing) Finish();
        base.Dispose(disposing);
    }

    // Pflicht-Interface
    public override bool CanRead  => false;
    public override bool CanSeek  => false;
    public override bool CanWrite => true;
    public override long Length    => _total;
    public override long Position  { get => _total; set => throw new NotSupportedException(); }
    public override void Flush()   => _current?.Flush();
    public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
    public override long Seek(long o, SeekOrigin s)  => throw new NotSupportedException();
    public override void SetLength(long v)           => throw new NotSupportedException();
}
