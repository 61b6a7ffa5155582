/*
 * Encrypts and decrypts archive streams. DeriveKeys turns the password and salt into separate AES
 * and HMAC keys. EncryptWriteStream writes the header, then encrypts and MACs whole blocks as they
 * arrive, and appends the tag when disposed. Decrypt reads the same layout back in chunks and
 * keeps the trailing 32 bytes in reserve until input ends. Both directions share the static key
 * cache, so repeated work with the same password, salt and iteration count derives the keys only
 * once.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace TalriZa.Core;

/// <summary>
/// Verschlüsselungsschicht für Archiv-Dateien.
///
/// FORMAT (Container-Version 1):
///   [8]  Magic "BIUENC01"
///   [16] Salt
///   [16] IV
///   [4]  Iterationen (little-endian, uint32)
///   [n]  AES-256-CBC-Strom des ZIP-Inhalts (PKCS7)
///   [32] HMAC-SHA256 über alles davor (Encrypt-then-MAC)
///
/// SICHERHEIT:
///   • PBKDF2-SHA256, 200.000 Iterationen, 32-Byte-Schlüssel
///   • Encrypt-then-MAC, Verifikation mit konstantzeitigem Vergleich (FixedTimeEquals)
///   • HMAC deckt Container-Header (Salt/IV/Iterationen) mit ab — Parameter sind manipulationssicher
///   • Streaming in 1-MB-Blöcken — keine Speicher-Explosion bei großen Archiven
///
/// Das Passwort verlässt diese Klasse nicht. Bei falschem Passwort/manipulierter Datei:
/// <see cref="BackupException"/> mit eindeutiger Fehlermeldung.
/// </summary>
public static class ArchiveCrypto
{
    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("BIUENC01");
    public const int Iterations = 200_000;
    /// <summary>
    /// Magic (8) + salt (16) + IV (16) + iteration count (4). Decrypt reads the iteration count at
    /// offset 40.
    /// </summary>
    public const int HeaderLength = 8 + 16 + 16 + 4; // 44

    /// <summary>
    /// Keyed by a SHA-256 hex digest of password, salt and iterations, so the password text itself
    /// is not the dictionary key.
    /// </summary>
    private static readonly ConcurrentDictionary<string, (byte[] enc, byte[] mac)> _keyCache = new();

    /// <summary>
    /// PBKDF2 ist bewusst langsam (Brute-Force-Schutz). Die abgeleiteten Schlüssel werden
    /// nach (Passwort, Salt, Iterationen) gecacht, damit sie nicht bei jedem Aufruf
    /// neu berechnet werden.
    /// </summary>
    public static (byte[] enc, byte[] mac) DeriveKeys(string password, byte[] salt, int iterations)
    {
        var cacheKey = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
            password + "\0" + Convert.ToHexString(salt) + "\0" + iterations.ToString())));
        if (_keyCache.TryGetValue(cacheKey, out var cached)) return cached;
        // 64 derived bytes are split in two: the first 32 are the AES-256 key and the last 32 the
        // HMAC key, so the two keys never overlap.
        var dk = Rfc2898DeriveBytes.Pbkdf2(password, salt, iterations, HashAlgorithmName.SHA256, 64);
        var result = (dk[..32], dk[32..]);
        // Once more than 64 entries exist, the whole cache is dropped at once rather than evicting
        // single entries.
        if (_keyCache.Count > 64) _keyCache.Clear(); // harte Obergrenze
        _keyCache[cacheKey] = result;
        return result;
    }

    /// <summary>Umschließt einen [Stream] mit Verschlüsselung. Der Header wird zuerst geschrieben.</summary>
    public static Stream CreateEncryptor(Stream output, string password, byte[]? salt = null)
        => new EncryptWriteStream(output, password, salt);

    /// <summary>
    /// Byte-genaue Länge eines verschlüsselten Archivs (Header, PKCS7, HMAC-32).
    /// </summary>
    public static long EncryptedLength(long plain)
        => HeaderLength + (plain / 16 + 1) * 16 + 32;

    /// <summary>
    /// Entschlüsselt und prüft den Inhalt. Arbeitet blockweise, keine Speicher-Explosion.
    /// </summary>
    public static void Decrypt(Stream input, Stream output, string password, CancellationToken ct = default)
    {
        var header = new byte[HeaderLength];
        input.ReadExactly(header);
        if (!header.AsSpan(0, 8).SequenceEqual(Magic))
            throw new BackupException("ARCHIV-FORMAT", "Die Datei ist kein verschlüsseltes DALNOZO-Backup-Archiv.", "Richtige Datei auswählen.");

        var salt = header[8..24];
        var iv = header[24..40];
        // Zero, negative or above-default counts are rejected before PBKDF2 runs, so a header
        // cannot make key derivation run longer than for files this code writes.
        var iterations = BitConverter.ToInt32(header, 40);
        if (iterations <= 0 || iterations > Iterations)
            throw new BackupException("ARCHIV-FORMAT", "Der Archiv-Header enthält eine ungültige Iterationszahl.", "Richtige Datei auswählen.");
        var (encKey, macKey) = DeriveKeys(password, salt, iterations);

        using var hmac = new HMACSHA256(macKey);
        // The header goes into the MAC first, matching the writer, which emits its header through
        // the same HMAC.
        hmac.TransformBlock(header, 0, header.Length, null, 0);

        using var aes = Aes.Create();
        aes.Key = encKey; aes.IV = iv;
        aes.Mode = CipherMode.CBC;
        aes.Padding = PaddingMode.PKCS7;
        using var transform = aes.CreateDecryptor();

        const int block = 1024 * 1024;
        var buf = new byte[block];
        // The extra 64 bytes cover the case where up to 47 carried bytes plus a full 1 MB chunk
        // yield more than 1 MB of whole blocks.
        var outBlock = new byte[buf.Length + 64];

        int n;
        byte[] carry = Array.Empty<byte>();
        while ((n = input.Read(buf, 0, buf.Length)) > 0)
        {
            ct.ThrowIfCancellationRequested();
            var data = new byte[carry.Length + n];
            Buffer.BlockCopy(carry, 0, data, 0, carry.Length);
            Buffer.BlockCopy(buf, 0, data, carry.Length, n);

            // The last 32 bytes seen so far might be the tag, so they are never MACed or decrypted
            // here. With fewer than 33 bytes, everything waits in carry.
            var macEnd = data.Length - 32;
            if (macEnd <= 0) { carry = data; continue; }
            // Only whole 16-byte blocks are processed. For example, 1000 bytes gives macEnd 968
            // and blockLen 960. The remaining 40 bytes (8 of ciphertext plus the 32 possible tag
            // bytes) are carried over.
            var blockLen = macEnd - (macEnd % 16);
            if (blockLen > 0)
            {
                hmac.TransformBlock(data, 0, blockLen, null, 0);
                var produced = transform.TransformBlock(data, 0, blockLen, outBlock, 0);
                output.Write(outBlock, 0, produced);
            }
            carry = data[blockLen..];
        }

        // A file cut off inside the tag, or with no body after the header, ends here.
        if (carry.Length < 32)
            throw new BackupException("ARCHIV-DEFEKT", "Das Archiv ist unvollständig.", "Prüfen, ob alle Teile (.001, .002 …) vorhanden sind.");

        // With a complete file this remainder is the last ciphertext blocks and the 32-byte tag.
        // For a well-formed file, lastCipher is a multiple of 16, possibly empty.
        var lastCipher = carry[..^32];
        var storedMac = carry[^32..];

        // HMAC prüfen — konstantzeitiger Vergleich
        hmac.TransformFinalBlock(lastCipher, 0, lastCipher.Length);
        // Compared in constant time over the full 32 bytes. A wrong password and a tampered file
        // give the same result, so one exception covers both.
        if (!CryptographicOperations.FixedTimeEquals(hmac.Hash!, storedMac))
            throw new BackupException("PASSWORT", "Das Passwort ist falsch oder das Archiv wurde verändert.", "Richtiges Passwort eingeben. Bei Verdacht auf Manipulation andere Sicherung verwenden.");

        // Danach entschlüsseln + Klartext schreiben
        var final = transform.TransformFinalBlock(lastCipher, 0, lastCipher.Length);
        // TransformFinalBlock releases the block the decryptor held back and strips PKCS7 padding.
        // A wrong key usually fails the MAC check above before this point.
        output.Write(final, 0, final.Length);
    }

    /// <summary>
    /// Write-only wrapper. The caller writes plaintext, and disposing it completes the file.
    /// Without Dispose, the final padded block and the tag are never written.
    /// </summary>
    private sealed class EncryptWriteStream : Stream
    {
        private readonly Stream _out;
        private readonly HMACSHA256 _hmac;
        private readonly ICryptoTransform _enc;
        private readonly Aes _aes;
        /// <summary>
        /// Holds the 0–15 bytes of a partial block between Write calls. It never grows past 16.
        /// </summary>
        private readonly byte[] _carry = new byte[16];
        private int _carryLen;
        private bool _closed;
        private long _written;

        public EncryptWriteStream(Stream output, string password, byte[]? fixedSalt = null)
        {
            _out = output;
            // A fixed salt is used only when the caller passes one. The IV is always fresh, so the
            // ciphertext still differs between runs.
            var salt = fixedSalt ?? RandomNumberGenerator.GetBytes(16);
            var iv = RandomNumberGenerator.GetBytes(16);
            var (encKey, macKey) = DeriveKeys(password, salt, Iterations);

            _aes = Aes.Create();
            _aes.Key = encKey; _aes.IV = iv;
            _aes.Mode = CipherMode.CBC;
            _aes.Padding = PaddingMode.PKCS7;
            _enc = _aes.CreateEncryptor();
            _hmac = new HMACSHA256(macKey);

            var header = new byte[HeaderLength];
            Magic.CopyTo(header, 0);
            salt.CopyTo(header, 8);
            iv.CopyTo(header, 24);
            // The iteration count written is always the default, so Decrypt's upper bound accepts
            // every file this stream produces.
            BitConverter.GetBytes(Iterations).CopyTo(header, 40);
            Emit(header, 0, header.Length);
        }

        /// <summary>
        /// Every emitted byte, header and ciphertext alike, goes through the HMAC before output.
        /// The tag itself is written directly in Dispose so it is not MACed.
        /// </summary>
        private void Emit(byte[] b, int o, int c)
        {
            if (c == 0) return;
            _hmac.TransformBlock(b, o, c, null, 0);
            _out.Write(b, o, c);
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            if (count == 0) return;
            _written += count;
            var totalIn = _carryLen + count;
            // For example, with 5 carried bytes and 30 new ones, totalIn is 35 and 32 bytes are
            // encrypted now. 27 of them come from the new buffer, and the last 3 new bytes become
            // the carry.
            var remainder = totalIn % 16;
            var totalOut = totalIn - remainder;
            if (totalOut == 0)
            {
                Buffer.BlockCopy(buffer, offset, _carry, _carryLen, count);
                _carryLen += count;
                return;
            }
            var combined = new byte[totalOut];
            Buffer.BlockCopy(_carry, 0, combined, 0, _carryLen);
            Buffer.BlockCopy(buffer, offset, combined, _carryLen, totalOut - _carryLen);
            var usedFromNew = totalOut - _carryLen;
            _carryLen = count - usedFromNew;
            Buffer.BlockCopy(buffer, offset + usedFromNew, _carry, 0, _carryLen);
            // Sized one block larger than the input, even though a CBC encryptor returns exactly
            // totalOut bytes here.
            var outBlock = new byte[totalOut + 16];
            var n = _enc.TransformBlock(combined, 0, totalOut, outBlock, 0);
            Emit(outBlock, 0, n);
        }

        /// <summary>
        /// The _closed flag makes a second Dispose a no-op, so padding and tag are written only
        /// once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && !_closed)
            {
                _closed = true;
                // PKCS7 always adds 1–16 bytes. An empty carry still yields a full padding block,
                // which is why EncryptedLength adds one block for every length.
                var final = _enc.TransformFinalBlock(_carry, 0, _carryLen);
                Emit(final, 0, final.Length);
                _hmac.TransformFinalBlock(Array.Empty<byte>(), 0, 0);
                _out.Write(_hmac.Hash!, 0, 32);
                // Disposes the wrapped output too, so the caller must not reuse it after disposing
                // this stream.
                _out.Dispose();
                _enc.Dispose(); _aes.Dispose(); _hmac.Dispose();
            }
            base.Dispose(disposing);
        }

        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        /// <summary>
        /// Counts plaintext bytes written, not encrypted bytes. Use EncryptedLength for the size on
        /// disk.
        /// </summary>
        public override long Length => _written;
        public override long Position { get => _written; set => throw new NotSupportedException(); }
        public override void Flush() { }
        public override int Read(byte[] b, int o, int c) => throw new NotSupportedException();
        public override long Seek(long o, SeekOrigin s) => throw new NotSupportedException();
        public override void SetLength(long v) => throw new NotSupportedException();
    }
}
