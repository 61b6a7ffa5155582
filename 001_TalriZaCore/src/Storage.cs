using System.Net;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using Renci.SshNet;
using Renci.SshNet.Common;

namespace TalriZa.Core;

/// <summary>Stream copy with a process-wide transfer speed cap. 0 = unlimited.
/// Shared across every engine instance's copy stream.</summary>
public static class StreamUtil
{
    private static readonly object _lk = new();
    private static long _lastRefill = System.Diagnostics.Stopwatch.GetTimestamp();
    private static double _allowance;

    /// <summary>Token-bucket byte rate, settable live. 0 = unlimited.
    /// The bucket adopts the new rate within one Throttle call.</summary>
    public static long BandwidthLimitBytesPerSec { get; set; }

    public static void Copy(Stream src, Stream dst, Action<long> progress, CancellationToken ct)
    {
        // One 1 MiB buffer per copy, so each throttle charge is at most 1 MiB.
        var buf = new byte[1 << 20];
        int n;
        while ((n = src.Read(buf, 0, buf.Length)) > 0)
        {
            // Cancellation is checked after each read and before the write, so a cancelled copy
            // never writes the chunk it just read.
            ct.ThrowIfCancellationRequested();
            dst.Write(buf, 0, n);
            progress?.Invoke(n);
            Throttle(n, ct);
        }
    }

    /// <summary>Token bucket at BandwidthLimitBytesPerSec. No limit configured = no throttling.</summary>
    public static void Throttle(long bytes, CancellationToken ct = default)
    {
        var lim = BandwidthLimitBytesPerSec;
        // With no limit the bucket is emptied and the clock reset, so turning a limit on later
        // starts from zero credit instead of a burst built up while unlimited.
        if (lim <= 0) { lock (_lk) { _allowance = 0; _lastRefill = System.Diagnostics.Stopwatch.GetTimestamp(); } return; }
        double sleep;
        lock (_lk)
        {
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            // Credit grows by elapsed seconds times the rate and is capped at one second's worth.
            // Example: at 1,000,000 B/s after 0.25 s idle, 250,000 bytes are added.
            _allowance = Math.Min(lim, _allowance + (now - _lastRefill) / (double)System.Diagnostics.Stopwatch.Frequency * lim);
            _lastRefill = now;
            _allowance -= bytes;
            // A negative balance is debt; the wait is debt divided by rate. Example: 1,048,576
            // bytes charged against 250,000 of credit at 1,000,000 B/s gives about 0.8 s.
            sleep = _allowance < 0 ? -_allowance / lim : 0;
        }
        // Waits under 5 ms are skipped and no single wait exceeds 5 s; the wait happens outside
        // the lock so other copies can still charge the bucket, and cancellation ends it early.
        if (sleep > 0.005) ct.WaitHandle.WaitOne(TimeSpan.FromSeconds(Math.Min(sleep, 5)));
    }
}

/// <summary>FTP/FTPS target over .NET FtpWebRequest (no third-party FTP lib).
/// FTPS is explicit (AUTH TLS on the control connection).</summary>
public sealed class FtpStorage : IStorage, IDisposable
{
    readonly TargetConfig _cfg;
    readonly NetworkCredential _cred;
    readonly string _base;
    public string Describe { get; }

    public FtpStorage(TargetConfig cfg, string password)
    {
        _cfg = cfg;
        _cred = new NetworkCredential(string.IsNullOrEmpty(cfg.User) ? "anonymous" : cfg.User, password);
        // The base always starts with one slash and has no trailing slash; an empty SubFolder
        // gives "/".
        _base = "/" + cfg.SubFolder.Replace('\\', '/').Trim('/');
        Describe = cfg.Describe();
    }

    Uri UriFor(string rel)
    {
        var full = RelPath.Combine(_base, rel);
        // Each segment is escaped on its own so slashes stay separators and spaces or '#' in names
        // survive the URI.
        var enc = string.Join("/", full.Split('/').Select(Uri.EscapeDataString));
        return new Uri($"ftp://{_cfg.Host}:{_cfg.Port}/{enc}");
    }

    FtpWebRequest Req(string rel, string method)
    {
        var r = (FtpWebRequest)WebRequest.Create(UriFor(rel));
        r.Method = method;
        r.Credentials = _cred;
        r.EnableSsl = _cfg.Protocol == FtpProtocol.Ftps;
        r.UsePassive = _cfg.FtpPassive;
        r.UseBinary = true;
        r.KeepAlive = true;
        r.Timeout = 60_000;
        r.ReadWriteTimeout = 300_000;
        return r;
    }

    static void Run(FtpWebRequest r)
    {
        using (var _ = (FtpWebResponse)r.GetResponse()) { }
    }

    // ---- IStorage ---------------------------------------------------------
    public string? LocalRoot => null;
    public long? FreeSpace => null;

    public void TestConnection() { EnsureDirectory(""); _ = ListFiles("").ToList(); }

    readonly HashSet<string> _knownDirs = new(StringComparer.Ordinal);
    public void EnsureDirectory(string rel)
    {
        // The base is trimmed of slashes here because each level is sent as a path below the host
        // root, one MKD per level.
        var full = RelPath.Combine(_base.Trim('/'), rel);
        var cur = "";
        foreach (var part in full.Split('/'))
        {
            if (part.Length == 0) continue;
            cur = cur.Length == 0 ? part : cur + "/" + part;
            // Levels are remembered per instance, so a repeated upload into the same folder sends
            // no MKD after the first time.
            if (_knownDirs.Contains(cur)) continue;//memo: already created or found existing
            try
            {
                var r = (FtpWebRequest)WebRequest.Create(new Uri($"ftp://{_cfg.Host}:{_cfg.Port}/{string.Join("/", cur.Split('/').Select(Uri.EscapeDataString))}"));
                r.Method = "MKD";
                r.Credentials = _cred;
                r.EnableSsl = _cfg.Protocol == FtpProtocol.Ftps;
                r.UsePassive = _cfg.FtpPassive;
                Run(r);
            }
            catch (WebException ex) when (ex.Response is FtpWebResponse fr && fr.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
            { /* exists already */ }
            // A level is marked known only after MKD succeeded or reported it present.
            _knownDirs.Add(cur);
        }
    }

    public bool FileExists(string rel)
    {
        // FTP has no plain existence check, so a SIZE reply of 550 is read as "no such file";
        // other errors still throw.
        try { GetSize(rel); return true; }
        catch (WebException ex) when (ex.Response is FtpWebResponse fr && fr.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
        { return false; }
    }

    public long GetSize(string rel)
    {
        using var resp = (FtpWebResponse)Req(rel, "SIZE").GetResponse();
        return resp.ContentLength;
    }

    public void Upload(Stream source, string rel, Action<long>? progress, CancellationToken ct)
    {
        EnsureDirectory(RelPath.Parent(rel));
        // Data goes to a side name first and is renamed only after the server confirms the STOR,
        // so a broken transfer never leaves a truncated file under the final name.
        var tmpRel = rel + ".dalnozo-partial";
        var r = Req(tmpRel, "STOR");
        // The request stream must be closed before GetResponse; closing it ends the data transfer
        // that the server then answers.
        using (var dst = r.GetRequestStream()) StreamUtil.Copy(source, dst, progress, ct);
        Run(r);
        Move(tmpRel, rel);
    }

    public Stream OpenRead(string rel)
    {
        var resp = (FtpWebResponse)Req(rel, "RETR").GetResponse();
        return new ResponseStream(resp);
    }

    public void Move(string fromRel, string toRel)
    {
        EnsureDirectory(RelPath.Parent(toRel));
        // Any existing target is removed first so the rename can replace it; any failure of that
        // delete is ignored, and a real problem surfaces from the RENAME itself.
        try { Delete(toRel); } catch { }
        var r = Req(fromRel, "RENAME");
        // RenameTo takes a path rather than a URI, so it is built from the base folder without
        // escaping.
        r.RenameTo = "/" + RelPath.Combine(_base, toRel);
        Run(r);
    }

    public void Delete(string rel)
    {
        try { Run(Req(rel, "DELE")); }
        catch (WebException ex) when (ex.Response is FtpWebResponse fr && fr.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
        { /* already gone */ }
    }

    public void DeleteDirectory(string rel)//recursive; contents then empty dir
    {
        foreach (var f in ListFiles(rel)) Delete(RelPath.Combine(rel, f));
        foreach (var d in ListDirectories(rel)) DeleteDirectory(RelPath.Combine(rel, d));
        // RMD failure is ignored, so a folder that is already gone or still holds entries is left
        // without error.
        try { Run(Req(rel, "RMD")); } catch { }
    }

    // one LIST per directory; yields name and directory flag only.
    List<(string name, bool isDir)> List(string rel)
    {
        var rows = new List<(string name, bool isDir)>();
        try
        {
            // A trailing slash makes the LIST run against the folder itself rather than a file of
            // that name.
            var r = Req(rel.Length == 0 ? "" : rel + "/", "LIST");
            using var resp = (FtpWebResponse)r.GetResponse();
            using var sr = new StreamReader(resp.GetResponseStream(), Encoding.UTF8);
            string? line;
            while ((line = sr.ReadLine()) is not null)
            {
                if (string.IsNullOrWhiteSpace(line)) continue;
                var (name, isDir) = ParseListLine(line);
                // Entries "." and ".." are dropped so recursive deletes never walk up or loop.
                if (name is "." or ".." or "") continue;
                rows.Add((name, isDir));
            }
        }
        catch (WebException ex) when (ex.Response is FtpWebResponse fr && fr.StatusCode == FtpStatusCode.ActionNotTakenFileUnavailable)
        { /* empty dir */ }
        return rows;
    }

    /// <summary>One LIST line -> (name, isDir). Handles both the DOS/IIS shape
    /// (`MM-dd-yy  hh:mmAM <DIR> name` / `MM-dd-yy  hh:mmAM            size name`)
    /// AND the Unix shape (`drwxr-xr-x  2 owner group size month day time-or-year name`).</summary>
    internal static (string name, bool isDir) ParseListLine(string line)
    {
        // Unix lines start with the file type char of the permissions token.
        if (line.Length > 0 && (line[0] == 'd' || line[0] == '-' || line[0] == 'l'))
        {
            // Unix long-form shape `perms nlink owner group size date name`: splitting
            // into exactly 9 (8 metadata tokens then the rest as-is) keeps a name with
            // internal spaces intact.
            var unixParts = line.Split(' ', 9, StringSplitOptions.RemoveEmptyEntries);
            // With nine or more tokens the ninth is the whole name, internal spaces included.
            if (unixParts.Length >= 9) return (unixParts[8], line[0] == 'd');
            // Fewer than 9 tokens: take the last one as the name.
            return (unixParts[^1], line[0] == 'd');
        }
        var parts = line.Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
        // A Unix listing may begin with a summary line ("total 12"); it names no entry.
        if (parts is ["total", var blocks] && long.TryParse(blocks, out _)) return ("", false);
        // DOS shape splits into date, time, size-or-<DIR> and name; the name keeps its spaces.
        if (parts.Length == 4) return (parts[3], parts[2].Equals("<DIR>", StringComparison.OrdinalIgnoreCase));
        // A line matching neither shape is taken whole as a file name.
        return (line.Trim(), false);
    }

    public IEnumerable<string> ListDirectories(string rel) => List(rel).Where(x => x.isDir).Select(x => x.name).ToList();
    public IEnumerable<string> ListFiles(string rel) => List(rel).Where(x => !x.isDir).Select(x => x.name).ToList();

    public void Dispose() { }

    sealed class ResponseStream : Stream
    {
        readonly FtpWebResponse _resp; readonly Stream _inner;
        public ResponseStream(FtpWebResponse r) { _resp = r; _inner = r.GetResponseStream(); }
        public override bool CanRead => true; public override bool CanSeek => false; public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] buffer, int offset, int count) => _inner.Read(buffer, offset, count);
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
        public override void Write(byte[] b, int o, int c) => throw new NotSupportedException();
        /// <summary>
        /// Disposing closes the data stream and then the response, which finishes the RETR
        /// exchange.
        /// </summary>
        protected override void Dispose(bool d) { if (d) { _inner.Dispose(); _resp.Dispose(); } base.Dispose(d); }
    }
}

/// <summary>Free space on the volume holding `path` (walks up to an existing dir on
/// Windows). null when it can't be determined — callers treat null as "unknown, proceed".</summary>
public static class DiskSpace
{
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    static extern bool GetDiskFreeSpaceExW(string? dir, out ulong freeForUser, out ulong total, out ulong totalFree);

    public static long? Free(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            if (OperatingSystem.IsWindows())
            {
                var dir = full;
                while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) dir = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(dir)) return null;
                // "free for user" honours the user's quota.
                return GetDiskFreeSpaceExW(dir.EndsWith('\\') ? dir : dir + "\\", out var free, out _, out _) ? (long)free : null;
            }
            var root = MountRoot(full);
            return string.IsNullOrEmpty(root) ? null : new DriveInfo(root).AvailableFreeSpace;
        }
        catch { return null; }
    }

    /// <summary>(total, available) bytes for the volume housing `path`, walking up to an
    /// existing dir on Windows. null = unknown.</summary>
    public static (long total, long available)? Capacity(string path)
    {
        try
        {
            var full = Path.GetFullPath(path);
            if (OperatingSystem.IsWindows())
            {
                var dir = full;
                while (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) dir = Path.GetDirectoryName(dir);
                if (string.IsNullOrEmpty(dir)) return null;
                // A total of zero is reported as unknown so callers never divide by it.
                return GetDiskFreeSpaceExW(dir.EndsWith('\\') ? dir : dir + "\\", out var avail, out var total, out _) && total > 0
                    ? ((long)total, (long)avail) : null;
            }
            var root = MountRoot(full);
            if (string.IsNullOrEmpty(root)) return null;
            var di = new DriveInfo(root);
            return di.TotalSize > 0 ? (di.TotalSize, di.AvailableFreeSpace) : null;
        }
        catch { return null; }
    }

    /// <summary>Outside Windows: the mount point that holds the path (the longest one that is a prefix of it).</summary>
    static string? MountRoot(string full) => DriveInfo.GetDrives().Select(d => d.Name)
        .Where(n => full == n || full.StartsWith(n.TrimEnd('/') + "/", StringComparison.Ordinal)).MaxBy(n => n.Length);

    public static string Label(string path)
    {
        try
        {
            var root = Path.GetPathRoot(Path.GetFullPath(path)) ?? path;
            // "C:\" becomes "C:"; a root of only slashes is returned unchanged instead of empty.
            var trimmed = root.TrimEnd('\\', '/');
            return trimmed.Length > 0 ? trimmed : root;
        }
        catch { return path; }
    }
}
