/*
 * Wraps another IStorage so that every payload file is stored encrypted under its name plus
 * ".biuenc", while control files under "_biubackup/" and "LIESMICH.txt" pass through unchanged.
 * Wrap reads or creates a JSON key file holding a hex salt, and that one salt is used with the
 * password for every file in this storage. Paths go through Map on the way in, and ListFiles
 * strips the suffix on the way out, so callers only ever see plaintext names. Upload and OpenRead
 * each run encryption or decryption on a background task connected to the inner storage through an
 * anonymous pipe.
 */
using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text.Json;

namespace TalriZa.Core;

/// <summary>
/// Storage-Huelle, die alle Nutzdateien eines TalriZa-Speichers einzeln mit AES-256
/// verschluesselt (BIUENC01-Format mit AES-256-CBC und HMAC wie beim Komplett-Archiv).
/// Die Steuerdateien unter _biubackup/ und LIESMICH.txt bleiben lesbar.
/// Dateien werden als &lt;datei&gt;.biuenc gespeichert.
/// </summary>
public sealed class EncryptedStorage : IStorage
{
    /// <summary>
    /// All real I/O goes to this storage; the wrapper only changes names and content.
    /// </summary>
    private readonly IStorage _inner;
    private readonly string _password;
    /// <summary>
    /// Read from or written to KeyFile by Wrap, and passed with the password to every
    /// CreateEncryptor call.
    /// </summary>
    private readonly byte[] _salt;
    private const string KeyFile = "_biubackup/verschluesselung.json";
    public const string Suffix = ".biuenc";

    private EncryptedStorage(IStorage inner, string password, byte[] salt)
    {
        _inner = inner;
        _password = password;
        _salt = salt;
    }

    /// <summary>true, wenn die aktuelle Backup-Kombination unterstuetzt wird.</summary>
    public static bool Applies(BackupJob job) =>
        job.Target.Kind == TargetKind.DalnozoStorage && job.Type == JobType.Files
        && !job.Archive.Enabled && !(job.Browser?.Enabled ?? false);

    /// <summary>
    /// When create is false, a missing key file is no error here, but a read failure is rethrown;
    /// when create is true, both lead to a new key file.
    /// </summary>
    public static EncryptedStorage Wrap(IStorage inner, string password, bool create)
    {
        // An empty password is rejected only when creating; when create is false the wrapper is
        // still built.
        if (string.IsNullOrEmpty(password) && create)
            throw new BackupException("PASSWORT-LEER",
                "Für den TalriZa Speicher fehlt das Verschlüsselungs-Passwort.",
                "Backup bearbeiten und unter „Verschlüsselung“ das Passwort eingeben.");

        byte[]? salt = null;
        try
        {
            // A missing key file leaves salt null without any exception, so it counts as "not
            // found" rather than as a read failure.
            if (inner.FileExists(KeyFile))
            {
                using var ks = inner.OpenRead(KeyFile);
                var keys = JsonSerializer.Deserialize<Dictionary<string, string>>(ks);
                // A file that parses but has no "salt" entry also leaves salt null.
                if (keys != null && keys.TryGetValue("salt", out var hex))
                    salt = Convert.FromHexString(hex);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // Cancellation is never swallowed. When opening (create false), read or parse errors
            // propagate; when creating, they are dropped and a fresh key file replaces the
            // unreadable one.
            if (!create) throw;
        }

        if (salt == null)
        {
            // With create false, no key file is written here.
            if (!create)
                salt = new byte[16]; // nicht erreichbar -> spaeter Fehler beim Oeffnen
            else
            {
                // 16 random bytes; the key file also records ArchiveCrypto.Iterations next to the
                // hex salt.
                salt = RandomNumberGenerator.GetBytes(16);
                var data = JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, string>
                {
                    ["info"] = "DALNOZO-Backup: jede Datei einzeln mit AES-256 verschlüsselt (.biuenc). Ohne Passwort nicht lesbar.",
                    ["salt"] = Convert.ToHexString(salt),
                    ["iterations"] = ArchiveCrypto.Iterations.ToString(),
                });
                using var ms = new MemoryStream(data);
                // Written through _inner, so the key file itself stays plaintext, matching Plain's
                // "_biubackup/" rule; this write is not cancellable.
                inner.Upload(ms, KeyFile, null, CancellationToken.None);
            }
        }
        return new EncryptedStorage(inner, password, salt);
    }

    // ------------------------------------------------------------------ Pfad-Abbildung

    // Diese Dateien bleiben Plaintext (Image-Designer, Zugriffscheck, Thin-Listing):
    private static bool Plain(string rel)
    {
        // The normalized path is used only for the check, so "\_biubackup\x.json" counts as plain,
        // yet Map returns it unchanged with its backslashes.
        rel = rel.Replace('\\', '/').TrimStart('/');
        return rel.StartsWith("_biubackup/", StringComparison.OrdinalIgnoreCase)
            || rel.Equals("LIESMICH.txt", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Example: "docs/a.txt" maps to "docs/a.txt.biuenc"; "_biubackup/state.json" stays as it is.
    /// </summary>
    private static string Map(string rel) => Plain(rel) ? rel : rel + Suffix;

    // ------------------------------------------------------------------ IStorage

    public string Describe => _inner.Describe;
    public string? LocalRoot => _inner.LocalRoot;
    public long? FreeSpace => _inner.FreeSpace;

    /// <summary>Laenge einer verschluesselten Datei anhand der Originallaenge.</summary>
    public static long StoredLength(long plain) => ArchiveCrypto.EncryptedLength(plain);

    /// <summary>
    /// Directories are never renamed, so directory operations pass through without Map.
    /// </summary>
    public void EnsureDirectory(string rel) => _inner.EnsureDirectory(rel);
    public bool FileExists(string rel) => _inner.FileExists(Map(rel));
    public long GetSize(string rel) => _inner.GetSize(Map(rel));
    /// <summary>
    /// Both names are mapped, so a move keeps the ".biuenc" suffix on encrypted files.
    /// </summary>
    public void Move(string fromRel, string toRel) => _inner.Move(Map(fromRel), Map(toRel));
    public void Delete(string rel) => _inner.Delete(Map(rel));
    public void DeleteDirectory(string rel) => _inner.DeleteDirectory(rel);

    public IEnumerable<string> ListDirectories(string rel) => _inner.ListDirectories(rel);

    // Nutzdateien melden sich ohne .biuenc-Endung (so sehen Journal/Retention sie);
    // Steuerdateien erscheinen unveraendert, andere Dateien ohne .biuenc-Endung gar nicht.
    public IEnumerable<string> ListFiles(string rel) => _inner
        .ListFiles(rel)
        .Select(n => Plain(RelPath.Combine(rel, n)) ? n
            : n.EndsWith(Suffix, StringComparison.OrdinalIgnoreCase) ? n[..^Suffix.Length] : null)
        .Where(n => n != null)
        .Select(n => n!)
        .ToList();

    /// <summary>
    /// Datei verschluesselt hochladen: ein Producer-Task verschluesselt die Quelldaten in
    /// eine anonyme Pipe; der eigentliche Upload liest die verschluesselte Seite.
    /// </summary>
    public void Upload(Stream source, string rel, Action<long>? progress,
        CancellationToken ct)
    {
        // Control files skip the pipe and go straight to the inner storage.
        if (Plain(rel)) { _inner.Upload(source, rel, progress, ct); return; }

        // The inner Upload only accepts a stream it reads from, while encryption pushes data; the
        // pipe joins the two, with the producer writing to the server end and the inner upload
        // reading from the client end.
        using var server = new AnonymousPipeServerStream(PipeDirection.Out);
        using var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle);

        // Runs at the same time as the inner upload below; the pipe buffer limits how far
        // encryption can run ahead of the upload.
        var produce = Task.Run(() =>
        {
            try
            {
                // The wrapper keeps the encryptor's disposal from reaching the pipe, so the pipe
                // is closed only in the finally block below, including on error.
                using var enc = ArchiveCrypto.CreateEncryptor(
                    new NonClosingStream(server), _password, _salt);
                var buf = new byte[256 * 1024];
                int n;
                while ((n = source.Read(buf, 0, buf.Length)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    enc.Write(buf, 0, n);
                    // Progress counts plaintext bytes read from source, not the larger encrypted
                    // size that is stored.
                    progress?.Invoke(n);
                }
                // enc.Dispose() schreibt den Pad-Block und leert die Pipe
            }
            finally
            {
                // Closing the write end gives the reader end-of-stream, which lets the inner
                // upload finish, even when the producer failed partway.
                try { server.Dispose(); } catch (Exception) { }
            }
        });

        Exception? uploadError = null;
        // The inner storage gets no progress callback, because progress is already reported by the
        // producer. Its error is held back so that the producer can still be awaited afterwards.
        try { _inner.Upload(client, Map(rel), null, ct); }
        catch (Exception ex) { uploadError = ex; }
        finally { try { client.Dispose(); } catch (Exception) { } }

        // Outcomes: if only the producer failed, the partly written object is deleted and the
        // producer's error is thrown, wrapped in IOException unless it is already IO, access or
        // cancellation. If the upload failed, any producer error is dropped here.
        try { produce.GetAwaiter().GetResult(); }
        catch (Exception ex)
        {
            // Abbruch/Producer-Fehler hat Vorrang; unvollstaendiges Object aufraeumen.
            if (uploadError == null)
                try { _inner.Delete(Map(rel)); } catch (Exception) { }
            if (uploadError == null)
                throw ex is IOException or UnauthorizedAccessException or OperationCanceledException
                    ? ex : new IOException(ex.Message, ex);
        }
        // Rethrows the upload's own exception and keeps its original stack trace.
        if (uploadError != null)
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(uploadError).Throw();
    }

    /// <summary>
    /// Datei entschluesselt lesen: Roh-Stream → Decryptor → Pipe → Aufrufer.
    /// </summary>
    public Stream OpenRead(string rel)
    {
        // Control files are returned as the raw inner stream, with no decryption task.
        if (Plain(rel)) return _inner.OpenRead(rel);

        // The encrypted object is opened before the task starts, so a missing file fails here at
        // the call rather than later during reading.
        var raw = _inner.OpenRead(Map(rel));
        var server = new AnonymousPipeServerStream(PipeDirection.Out);
        var client = new AnonymousPipeClientStream(PipeDirection.In, server.ClientSafePipeHandle);
        // The task owns raw and server and disposes both when it ends; the caller owns only the
        // returned stream.
        var producer = Task.Run(() =>
        {
            // Decrypted bytes go into the pipe; disposing server afterwards is what ends the
            // caller's read loop.
            try { ArchiveCrypto.Decrypt(raw, server, _password); }
            // Ein defekter Object-Body muss Erfolg ausschliessen: der Fehler wird beim
            // Lesen gemeldet.
            finally
            {
                try { raw.Dispose(); } catch (Exception) { }
                try { server.Dispose(); } catch (Exception) { }
            }
        });
        // The caller reads plaintext from the client end; the wrapper ties the task's outcome to
        // end-of-stream.
        return new CheckedReadStream(client, producer);
    }

    // Stellt sicher, dass ein Lesefehler im Decrypt-Task auch für den Aufrufer auftritt.
    private sealed class CheckedReadStream : Stream
    {
        private readonly Stream _inner;
        private readonly Task _producer;
        public CheckedReadStream(Stream inner, Task producer) { _inner = inner; _producer = producer; }
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = _inner.Read(buffer, offset, count);
            // Only at end-of-stream is the task awaited, so a decryption failure surfaces as an
            // exception from that final Read instead of looking like a complete file.
            if (n == 0)
                _producer.GetAwaiter().GetResult(); // wirft bei Defekt
            return n;
        }
        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Closing the reader first lets a producer blocked on a full pipe fail instead of
                // waiting.
                _inner.Dispose();
                // Waits at most 2000 ms for the producer and ignores its outcome, so disposing
                // before end-of-stream never throws a decryption error.
                try { _producer.Wait(2000); } catch (Exception) { }
            }
            base.Dispose(disposing);
        }
    }

    /// <summary>
    /// Disposes the wrapped storage as well, so the wrapper owns it.
    /// </summary>
    public void Dispose() => _inner.Dispose();

    /// <summary>Producer darf den Pipe-Server nicht selbst schliessen.</summary>
    private sealed class NonClosingStream : Stream
    {
        /// <summary>
        /// Forwards writes and flushes to the wrapped stream, but has no Dispose override, so
        /// disposing this wrapper leaves the wrapped stream open.
        /// </summary>
        private readonly Stream _inner;
        public NonClosingStream(Stream inner) { _inner = inner; }
        public override void Write(byte[] buffer, int offset, int count) => _inner.Write(buffer, offset, count);
        public override void Flush() => _inner.Flush();
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}
