/*
 * Writes and reads password-encrypted disk images. Create derives an AES key from the password and
 * a random salt with PBKDF2, writes a fixed header and returns a CtrStream that encrypts
 * everything after it. Open reads the header back, derives the key again and rejects a wrong
 * password before any data is read. DecryptCopy and CheckPassword build on Open. IsEncrypted,
 * InfoPath and List only look at file names or the first bytes of a file.
 */
namespace TalriZa.Core;

/// <summary>Verschlüsselte Festplatten-Images: das Image wird mit einem Passwort verschlüsselt geschrieben.
/// Format: 4096 Bytes Kopf (Magic, zufälliger Salt, Nonce, Iterationen, Prüffolge) – danach
/// die AES-256-CTR-verschlüsselten Image-Bytes (Offset + 4096).</summary>
public static class ImageCrypto
{
    public static readonly byte[] Magic = System.Text.Encoding.ASCII.GetBytes("BIUIMG01");
    private static readonly byte[] CheckText = System.Text.Encoding.ASCII.GetBytes("DALNOZO-Backup Image");
    public const int HeaderLength = 4096;
    public const string Extension = ".biuenc";

    /// <summary>true, wenn die Datei mit dem Magic der verschlüsselten Images beginnt.</summary>
    public static bool IsEncrypted(string path)
    {
        try
        {
            // ReadWrite sharing lets the check run on a file that is still open for writing
            // elsewhere. A file shorter than eight bytes, or one that cannot be opened, counts as
            // not encrypted.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            var magic = new byte[8];
            return fs.Read(magic, 0, 8) == 8 && magic.AsSpan().SequenceEqual(Magic);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Meta-Datei zum Festplatten-Image (.json neben .vhdx bzw. .vhdx.zip).</summary>
    public static string InfoPath(string imagePath)
    {
        // Strips the encryption suffix, then ".zip". Example: "x.vhdx.zip.biuenc" becomes
        // "x.vhdx.zip", then "x.vhdx", and finally "x.json".
        var file = imagePath.EndsWith(Extension, StringComparison.OrdinalIgnoreCase)
            ? imagePath[..^Extension.Length] : imagePath;
        if (file.EndsWith(".zip", StringComparison.OrdinalIgnoreCase))
            file = file[..^".zip".Length];
        return Path.ChangeExtension(file, ".json");
    }

    /// <summary>Die Festplatten-Bilder eines Ordners – auch verschlüsselte (.vhdx.biuenc, .vhdx.zip.biuenc).</summary>
    public static IEnumerable<FileInfo> List(string dir) => new[] { "*.vhdx", "*.vhdx.biuenc", "*.vhdx.zip", "*.vhdx.zip.biuenc" }
        .SelectMany(p => new DirectoryInfo(dir).GetFiles(p))
        .Where(f => f.Name.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase)
            || f.Name.EndsWith(".vhdx.biuenc", StringComparison.OrdinalIgnoreCase)
            || f.Name.EndsWith(".vhdx.zip", StringComparison.OrdinalIgnoreCase)
            || f.Name.EndsWith(".vhdx.zip.biuenc", StringComparison.OrdinalIgnoreCase))
        .DistinctBy(f => f.FullName)
        // -VM.vhdx-Dateien zählen nicht zu den Festplatten-Bildern.
        .Where(f => !f.Name.EndsWith("-VM.vhdx", StringComparison.OrdinalIgnoreCase));

    public static bool CheckPassword(string path, string password)
    {
        try
        {
            // Open compares the header check value, so a successful open proves the password; the
            // stream is disposed at once. Any failure, including a missing file, returns false.
            using var s = Open(path, password);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Verschlüsselter Schreib-Stream auf ein Ziel (Schlüssel aus Passwort + Salt).</summary>
    public static Stream Create(string path, string password, int iterations = 200_000)
    {
        if (string.IsNullOrEmpty(password))
            throw new BackupException("PASSWORT-LEER",
                "Für die Verschlüsselung des Images fehlt das Passwort.",
                "Beim Backup unter „Verschlüsselung“ ein Passwort eingeben.");

        // A fresh salt and nonce per image mean the same password still gives a different key and
        // keystream for each image.
        var salt = System.Security.Cryptography.RandomNumberGenerator.GetBytes(16);
        var nonce = System.Security.Cryptography.RandomNumberGenerator.GetBytes(8);
        var (key, check) = Keys(password, salt, iterations);

        // Header layout: magic at 0–7, salt at 8–23, nonce at 24–31, iteration count at 32–35
        // (little-endian), check value at 36–67. The rest of the 4096 bytes stays zero.
        var header = new byte[HeaderLength];
        Magic.CopyTo(header, 0);
        salt.CopyTo(header, 8);
        nonce.CopyTo(header, 24);
        System.Buffers.Binary.BinaryPrimitives.WriteInt32LittleEndian(header.AsSpan(32), iterations);
        check.CopyTo(header, 36);

        // FileShare.None keeps other writers out while the image is written. Read-write access
        // lets the returned stream also read.
        var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20);
        fs.Write(header);
        // The CtrStream takes over fs and disposes it. Its position starts at data offset 0, which
        // is file offset 4096.
        return new CtrStream(fs, key, nonce);
    }

    /// <summary>Entschlüsselter Lese-Stream eines Images (Vorschau, Wiederherstellung).</summary>
    public static Stream Open(string path, string password)
    {
        var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        try
        {
            var header = new byte[HeaderLength];
            // ReadExactly throws on a file shorter than the header, and the catch below then
            // closes the file.
            fs.ReadExactly(header);
            if (!header.AsSpan(0, 8).SequenceEqual(Magic))
                throw new BackupException("VHDX-FORMAT",
                    "Die Datei ist kein verschlüsseltes DALNOZO-Backup-Image.", "");
            if (string.IsNullOrEmpty(password))
                throw new BackupException("IMAGE-PASSWORT",
                    "Dieses Festplatten-Image ist verschlüsselt. Bitte das Passwort eingeben.",
                    "Das Passwort, das beim Einrichten des Backups festgelegt wurde.");
            // The iteration count comes from the header, so images written with a non-default
            // count still open.
            var (key, check) = Keys(password, header[8..24],
                System.Buffers.Binary.BinaryPrimitives.ReadInt32LittleEndian(header.AsSpan(32)));
            // Compares the stored check value with the one just derived, in fixed time. Any wrong
            // password gives a mismatch, so a wrong key is never used on the data.
            if (!System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(check, header.AsSpan(36, 32)))
                throw new BackupException("IMAGE-PASSWORT",
                    "Das Passwort für das Festplatten-Image ist falsch.",
                    "Das Passwort, das beim Einrichten des Backups festgelegt wurde.");
            return new CtrStream(fs, key, header[24..32]);
        }
        catch
        {
            // On any failure the file handle is closed here; on success the CtrStream owns it.
            fs.Dispose();
            throw;
        }
    }

    /// <summary>Entschlüsselte Kopie eines Images (ohne/mit falschem Passwort: BackupException).</summary>
    public static void DecryptCopy(string src, string password, string dst,
                                   Action<long, long>? progress, CancellationToken ct)
    {
        using var input = Open(src, password);
        using var output = new FileStream(dst, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        var buffer = new byte[4 << 20];
        long done = 0;
        int n;
        while ((n = input.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Cancellation is checked after each read and before that chunk is written.
            ct.ThrowIfCancellationRequested();
            output.Write(buffer, 0, n);
            done += n;
            progress?.Invoke(done, input.Length);
        }
    }

    /// <summary>
    /// PBKDF2-SHA256 yields 64 bytes. The first 32 are the AES-256 key. The last 32 are the HMAC
    /// key over a fixed text, and that HMAC result is the stored check value.
    /// </summary>
    private static (byte[] Key, byte[] Check) Keys(string password, byte[] salt, int iterations)
    {
        var material = System.Security.Cryptography.Rfc2898DeriveBytes.Pbkdf2(
            password, salt, iterations, System.Security.Cryptography.HashAlgorithmName.SHA256, 64);
        return (material[..32],
                System.Security.Cryptography.HMACSHA256.HashData(material[32..], CheckText));
    }

    /// <summary>
    /// AES-256-CTR auf einem Dateistream: der Zähler je 16-Byte-Block ist die Nonce (8 Bytes) plus die
    /// Blocknummer (big-endian) – dadurch wahlfrei lesend/schreibend. Die Daten beginnen nach dem 4096-Byte-Kopf.
    /// </summary>
    public sealed class CtrStream : Stream
    {
        private readonly FileStream _fs;
        private readonly System.Security.Cryptography.Aes _aes;
        private readonly byte[] _nonce;
        /// <summary>
        /// Logical position within the decrypted data, separate from _fs.Position. Read and Write
        /// move _fs to HeaderLength + _pos on every call, so Seek and Position only change this
        /// number.
        /// </summary>
        private long _pos;

        public CtrStream(FileStream fs, byte[] key, byte[] nonce)
        {
            _fs = fs;
            _nonce = nonce;
            _aes = System.Security.Cryptography.Aes.Create();
            _aes.Key = key;
        }

        /// <summary>Ver-/entschlüsselt data mit dem Keystream ab Byte-Offset offset.</summary>
        private void Apply(long offset, Span<byte> data)
        {
            int done = 0;
            // Works in pieces of at most 1 MiB of keystream. Example: offset 20 with 10 bytes
            // gives blockNo 1, blockOffset 4, chunk 10 and blocks (4+10+15)/16 = 1. Counter block
            // 1 is encrypted, and keystream bytes 4–13 are XORed into the data.
            while (done < data.Length)
            {
                long pos = offset + done;
                long blockNo = pos / 16;
                int blockOffset = (int)(pos % 16);
                int chunk = Math.Min((1 << 20) - blockOffset, data.Length - done);   // höchstens 1 MB Keystream je Durchgang
                int blocks = (blockOffset + chunk + 15) / 16;
                // Each 16-byte counter is the 8-byte nonce followed by the block number as a
                // big-endian 64-bit value. Because of this, any block's keystream can be computed
                // without the blocks before it, which makes random access possible.
                var counters = new byte[blocks * 16];
                for (int b = 0; b < blocks; b++)
                {
                    _nonce.CopyTo(counters, b * 16);
                    System.Buffers.Binary.BinaryPrimitives.WriteInt64BigEndian(
                        counters.AsSpan(b * 16 + 8), blockNo + b);
                }
                // ECB over whole counter blocks, without padding, produces the keystream bytes.
                var keystream = _aes.EncryptEcb(counters, System.Security.Cryptography.PaddingMode.None);
                var span = data.Slice(done, chunk);
                for (int i = 0; i < chunk; i++)
                    span[i] ^= keystream[blockOffset + i];
                done += chunk;
            }
        }

        public override int Read(byte[] buffer, int offset, int count)
            => Read(buffer.AsSpan(offset, count));

        public override int Read(Span<byte> buffer)
        {
            _fs.Position = HeaderLength + _pos;
            int n = _fs.Read(buffer);
            if (n > 0)
            {
                // Decrypts in place in the caller's buffer, and only the n bytes actually read.
                Apply(_pos, buffer[..n]);
                _pos += n;
            }
            return n;
        }

        public override void Write(byte[] buffer, int offset, int count)
            => Write(buffer.AsSpan(offset, count));

        public override void Write(ReadOnlySpan<byte> buffer)
        {
            // The input is read-only, so it is copied first and the copy is encrypted.
            var enc = buffer.ToArray();
            Apply(_pos, enc);                              // CTR: Verschlüsseln = Entschlüsseln
            _fs.Position = HeaderLength + _pos;
            _fs.Write(enc);
            _pos += enc.Length;
        }

        public override bool CanRead => _fs.CanRead;
        public override bool CanSeek => true;
        public override bool CanWrite => _fs.CanWrite;
        /// <summary>
        /// A file shorter than the header reports length 0 rather than a negative value.
        /// </summary>
        public override long Length => Math.Max(0, _fs.Length - HeaderLength);
        public override long Position { get => _pos; set => _pos = value; }
        /// <summary>
        /// SeekOrigin.End is measured from the decrypted length. Only _pos changes here; the file
        /// itself is positioned on the next Read or Write.
        /// </summary>
        public override long Seek(long offset, SeekOrigin origin) => _pos = origin switch
        {
            SeekOrigin.Begin => offset,
            SeekOrigin.Current => _pos + offset,
            _ => Length + offset,
        };
        public override void SetLength(long value) => _fs.SetLength(HeaderLength + value);
        public override void Flush() => _fs.Flush();
        public void FlushToDisk() => _fs.Flush(true);     // Dateipuffer bis auf die Platte schreiben
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                _fs.Dispose();
                _aes.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
