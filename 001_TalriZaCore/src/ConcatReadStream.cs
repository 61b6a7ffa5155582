/*
 * Presents a queue of stream factories as one read-only stream. Each factory is called only when
 * the previous source runs dry, and each exhausted source is disposed before moving on, so only
 * one source is open at a time.
 */
namespace TalriZa.Core;

public sealed class ConcatReadStream : Stream
{
    private readonly System.Collections.Generic.Queue<Func<Stream>> _sources;
    private Stream? _current;
    public ConcatReadStream(IEnumerable<Func<Stream>> sources) => _sources = new System.Collections.Generic.Queue<Func<Stream>>(sources);

    public override int Read(byte[] buffer, int offset, int count)
    {
        // A read of zero bytes asks for nothing and must not count a source as exhausted.
        if (count == 0) return 0;
        while (true)
        {
            // The next factory is invoked lazily here. When the queue is empty, the read returns 0
            // for end of stream.
            _current ??= _sources.Count > 0 ? _sources.Dequeue()() : null;
            if (_current is null) return 0;
            var n = _current.Read(buffer, offset, count);
            if (n > 0) return n;
            // A read returning 0 marks the source as finished, and the loop retries with the next
            // one. This way a single Read never returns 0 while sources remain.
            _current.Dispose();
            _current = null;
        }
    }
    protected override void Dispose(bool disposing)
    {
        // Only the open source is disposed. Factories still queued are never invoked, so they open
        // nothing.
        if (disposing) _current?.Dispose();
        base.Dispose(disposing);
    }
    public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
    public override long Length => throw new System.NotSupportedException();
    public override long Position { get => throw new System.NotSupportedException(); set => throw new System.NotSupportedException(); }
    public override void Flush() { }
    public override long Seek(long o, System.IO.SeekOrigin s) => throw new System.NotSupportedException();
    public override void SetLength(long v) => throw new System.NotSupportedException();
    public override void Write(byte[] b, int o, int c) => throw new System.NotSupportedException();
}
