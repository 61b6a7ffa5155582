using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using System.Net.Sockets;

namespace TalriZa.Core;

// Sicherungsziel TalriZa-Server per SFTP.
public sealed class SftpStorage : IStorage, IDisposable
{
    private readonly SftpClient _client;
    private string _root;
    private readonly string _rootRel;          // Zielordner so wie in den Einstellungen
    private readonly long? _free;

    public SftpStorage(DalnozoStorage.Access access, int allocId, string rootRel, string describe)
    {
        Describe = describe;
        _rootRel = rootRel.Trim('/');
        _root = "/" + _rootRel;               // einstweilige Annahme „relativ zum Zuhause gemeint“ – nach dem Verbinden auf den tatsächlichen Anmeldeordner korrigiert
        // Free space is only known when a limit is set; zero or less means no limit and gives
        // null. A negative remainder is clamped to 0, e.g. limit 100 GB with 120 GB used gives 0.
        _free = access.LimitBytes > 0 ? Math.Max(0, access.LimitBytes - access.UsedBytes) : null;

        var info = new ConnectionInfo(access.Host, access.Port, access.User, new PasswordAuthenticationMethod(access.User, access.Password))
        {
            Timeout = TimeSpan.FromSeconds(30),
        };
        _client = new SftpClient(info)
        {
            // One complete file upload can take a long time on a slow line; 30 s of keep-alive keeps the session
            // open as long as the transfer works.
            OperationTimeout = TimeSpan.FromMinutes(5),
            KeepAliveInterval = TimeSpan.FromSeconds(30),
        };
        // Pinned – the host key is checked by DalnozoStorage.CheckHostKey.
        _client.HostKeyReceived += (_, e) => e.CanTrust = DalnozoStorage.CheckHostKey(allocId, access.Host, e.FingerPrintSHA256);
        try
        {
            _client.Connect();
        }
        catch (Renci.SshNet.Common.SshAuthenticationException ex)
        {
            throw new BackupException("SPEICHER-ANMELDUNG",
                "Die Anmeldung am TalriZa Speicher ist fehlgeschlagen.",
                "Bitte bei TalriZa melden (service@support.example · 0000 / 0000000).", ex);
        }
        catch (Renci.SshNet.Common.SshConnectionException ex) when (
            ex.Message.Contains("Key exchange", StringComparison.OrdinalIgnoreCase)
            || ex.Message.Contains("host key", StringComparison.OrdinalIgnoreCase))
        {
            throw new BackupException("SPEICHER-SCHLUESSEL",
                "Der TalriZa Speicher hat sich mit einem anderen Schlüssel gemeldet als bisher – zur Sicherheit wurde nicht verbunden.",
                "Bitte bei TalriZa melden.", ex);
        }
        catch (Exception ex) when (ex is SocketException or SshException or TimeoutException)
        {
            throw new BackupException("SPEICHER-NETZ",
                "Der TalriZa Speicher ist nicht erreichbar: " + ex.Message,
                "Hat der PC Internet? Firewall prüfen (ausgehend Port " + access.Port + " erlauben).", ex);
        }

        // Das Ziel liegt relativ zum Anmeldeordner (Arbeitsverzeichnis nach dem Verbinden).
        var home = "";
        try { home = (_client.WorkingDirectory ?? "").TrimEnd('/'); } catch { }
        // If the working directory can't be read, home stays empty and the root becomes "/" plus
        // the folder. A "/" home becomes "", so the root never starts with "//".
        _root = home + "/" + _rootRel;

        // vor dem Sichern einmal den Zielordner anlegen
        try { EnsureDirectory(""); }
        catch (SshException ex)
        {
            // The session is closed before throwing, because the constructor fails and the caller
            // never gets an object to dispose.
            try { _client.Disconnect(); } catch { }
            throw new BackupException("SPEICHER-ORDNER",
                "Im TalriZa Speicher lässt sich der Ordner nicht anlegen (" + ex.Message + ").",
                "TalriZa wurde automatisch informiert. Bei Fragen: service@support.example · 0000 / 0000000.", ex);
        }
    }

    public string Describe { get; }
    public string? LocalRoot => null;
    public long? FreeSpace => _free;

    /// <summary>
    /// Empty rel means the root itself. Backslashes become slashes and outer slashes are cut, so
    /// "a\\b\\" maps to root + "/a/b".
    /// </summary>
    private string RemotePath(string rel) => rel.Length == 0 ? _root : _root + "/" + rel.Replace('\\', '/').Trim('/');

    public void TestConnection() => _client.Exists(_root);

    public void EnsureDirectory(string rel)
    {
        // Each level is created from the top down, because CreateDirectory makes only one level at
        // a time. Existing levels are left alone.
        var parts = RemotePath(rel).Split('/', StringSplitOptions.RemoveEmptyEntries);
        var cur = "";
        foreach (var p in parts)
        {
            cur += "/" + p;
            if (!_client.Exists(cur))
                _client.CreateDirectory(cur);
        }
    }

    /// <summary>
    /// A directory at that path counts as not existing, so callers never take a folder for a file.
    /// </summary>
    public bool FileExists(string rel) => _client.Exists(RemotePath(rel)) && !_client.GetAttributes(RemotePath(rel)).IsDirectory;

    public long GetSize(string rel) => _client.GetAttributes(RemotePath(rel)).Size;

    // Immer erst in eine Hilfsdatei (<name>.dalnozo-tmp), erst nach vollständigem Upload auf den endgültigen Namen
    // umbenannt – ein abgebrochener Upload läßt so keine kaputte Datei am Zielort liegen.
    public void Upload(Stream source, string rel, Action<long>? progress, CancellationToken ct)
    {
        EnsureDirectory(RelPath.Parent(rel));
        var final = RemotePath(rel);
        var tmp = final + ".dalnozo-tmp";
        long reported = 0;                 // what the library reported so far
        bool finished = false;             // once we say so, late reports from the library must not reach progress any more
        var gate = new object();

        void Report(ulong done)
        {
            // Upload reports the total so far; only the growth since the last report is passed on.
            // Repeated or lower totals give no call.
            lock (gate) { if (finished) return; var d = (long)done - reported; reported = (long)done; if (d > 0) progress?.Invoke(d); }
        }
        void Finish() { lock (gate) finished = true; }

        try
        {
            // the stream checks for cancellation and throttles the upload at each read
            using (var rs = new ThrottledReadStream(source, ct))
                _client.UploadFile(rs, tmp, true, Report);
        }
        catch when (ct.IsCancellationRequested)
        {
            Finish();
            // The temp file is removed on cancel so no half upload is left; a failed delete must
            // not hide the cancel.
            try { _client.DeleteFile(tmp); } catch { }
            throw new OperationCanceledException(ct);
        }
        finally { Finish(); }
        // A cancel that arrives after the upload returns normally leaves the temp file on the
        // server; only this throw keeps it from being renamed into place.
        ct.ThrowIfCancellationRequested();     // canceled mid-upload – throw before the rename step even starts, so a partial temp never becomes the real file
        // The old file is deleted before the rename so an existing target does not make the rename
        // fail. Between the two steps neither version is at the final name.
        if (_client.Exists(final)) _client.DeleteFile(final);
        _client.RenameFile(tmp, final);
    }

    public Stream OpenRead(string rel) => _client.OpenRead(RemotePath(rel));

    public void Move(string fromRel, string toRel)
    {
        EnsureDirectory(RelPath.Parent(toRel));
        var toPath = RemotePath(toRel);
        // Same as in Upload: the target is deleted first so the rename can replace it.
        if (_client.Exists(toPath)) _client.DeleteFile(toPath);
        _client.RenameFile(RemotePath(fromRel), toPath);
    }

    public void Delete(string rel)
    {
        var path = RemotePath(rel);
        if (_client.Exists(path)) _client.DeleteFile(path);
    }

    public void DeleteDirectory(string rel)
    {
        var path = RemotePath(rel);
        if (!_client.Exists(path)) return;
        // SshNet cannot delete a non-empty folder in one call → empty it ourselves
        foreach (var e in _client.ListDirectory(path))
        {
            // The listing includes the "." and ".." entries; following them would recurse into
            // this folder or its parent.
            if (e.Name is "." or "..") continue;
            if (e.IsDirectory)
                DeleteDirectory(RelPath.Combine(rel, e.Name));
            else
                _client.DeleteFile(e.FullName);
        }
        _client.DeleteDirectory(path);
    }

    public IEnumerable<string> ListDirectories(string rel)
    {
        var path = RemotePath(rel);
        return _client.Exists(path)
            ? _client.ListDirectory(path).Where(e => e.IsDirectory && e.Name is not "." and not "..").Select(e => e.Name).ToList()
            : Array.Empty<string>();
    }

    public IEnumerable<string> ListFiles(string rel)
    {
        var path = RemotePath(rel);
        return _client.Exists(path)
            ? _client.ListDirectory(path).Where(e => !e.IsDirectory).Select(e => e.Name).ToList()
            : Array.Empty<string>();
    }

    public void Dispose()
    {
        try { _client.Disconnect(); } catch { }
        _client.Dispose();
    }

    // Read-only wrapper: checks for cancellation before each read and throttles by the bytes read.
    private sealed class ThrottledReadStream : Stream
    {
        private readonly Stream _inner;
        private readonly CancellationToken _ct;

        public ThrottledReadStream(Stream inner, CancellationToken ct)
        {
            _inner = inner;
            _ct = ct;
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            // Checking before each read stops the upload at the next block, because UploadFile
            // itself does not get the token.
            _ct.ThrowIfCancellationRequested();
            var n = _inner.Read(buffer, offset, count);
            if (n > 0)
                StreamUtil.Throttle(n, _ct);
            return n;
        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => _inner.Length;

        public override long Position
        {
            get => _inner.Position;
            set => throw new NotSupportedException();
        }

        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
    }
}
