using System.IO.Compression;

namespace TalriZa.Core;

/// <summary>Festplatten-Images in ihren vier Formen: .vhdx, .vhdx.biuenc, .vhdx.zip, .vhdx.zip.biuenc.</summary>
public static class ImageFile
{
    private static string WithoutEnc(string path)
    {
        // An image still being written carries ".dalnozo-partial" behind its real name.
        var n = Path.GetFileName(path);
        if (n.EndsWith(".dalnozo-partial", StringComparison.OrdinalIgnoreCase)) n = n[..^".dalnozo-partial".Length];
        return n.EndsWith(ImageCrypto.Extension, StringComparison.OrdinalIgnoreCase) ? n[..^ImageCrypto.Extension.Length] : n;
    }

    public static bool IsZip(string path) => WithoutEnc(path).EndsWith(".zip", StringComparison.OrdinalIgnoreCase);

    /// <summary>Dateiname der reinen VHDX („x.vhdx.zip.biuenc“ → „x.vhdx“).</summary>
    public static string PlainName(string path) => IsZip(path) ? WithoutEnc(path)[..^4] : WithoutEnc(path);

    /// <summary>Änderungs-Image (…_Aenderungen.vhdx), braucht seine Komplett-Sicherung.</summary>
    public static bool IsDiffName(string path) => PlainName(path).EndsWith("_Aenderungen.vhdx", StringComparison.OrdinalIgnoreCase);

    /// <summary>Lesbarer, wahlfreier Stream der reinen VHDX. Ein ZIP wird in den Temp-Ordner
    /// entpackt; <paramref name="owner"/> ist dann diese Zwischendatei (gelöscht beim Schließen), sonst null.</summary>
    public static Stream OpenLogical(string path, string? password, out IDisposable? owner)
    {
        owner = null;
        Stream s = ImageCrypto.IsEncrypted(path)
            ? ImageCrypto.Open(path, password ?? "")
            : new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);
        if (!IsZip(path)) return s;
        using (s)
        using (var zip = new ZipArchive(s, ZipArchiveMode.Read))
        {
            Directory.CreateDirectory(AppPaths.TempDir);
            var tmp = Path.Combine(AppPaths.TempDir, "image-" + Guid.NewGuid().ToString("N")[..8] + ".vhdx");
            var fs = new FileStream(tmp, FileMode.Create, FileAccess.ReadWrite, FileShare.None, 1 << 20, FileOptions.DeleteOnClose);
            try
            {
                using (var e = zip.Entries[0].Open()) e.CopyTo(fs, 4 << 20);
                fs.Position = 0;
            }
            catch { fs.Dispose(); throw; }
            owner = fs;
            return fs;
        }
    }

    /// <summary>Schreibt eine eigenständige, unverschlüsselte VHDX nach <paramref name="dst"/>;
    /// ein Änderungs-Image wird dabei mit seiner Komplett-Sicherung zusammengesetzt.</summary>
    public static void CopyPlain(string path, string? password, Stream dst, Action<long, long>? progress, CancellationToken ct)
    {
        if (!IsDiffName(path))
        {
            var src = OpenLogical(path, password, out var owner);
            using (owner) using (src)
            {
                var buf = new byte[4 << 20]; long done = 0; int n;
                while ((n = src.Read(buf)) > 0)
                {
                    ct.ThrowIfCancellationRequested();
                    dst.Write(buf, 0, n);
                    progress?.Invoke(done += n, src.Length);
                }
            }
            return;
        }
        using var r = new VhdxReader(path, password);
        var present = new bool[r.BlockCount];
        for (long b = 0; b < r.BlockCount; b++) present[b] = r.State(b) == VhdxBlockState.FullyPresent;
        // Der Writer schreibt fortlaufend in dst; Null- und fehlende Blöcke bleiben leer (lesen sich als 0).
        var w = new VhdxWriter(dst, present, r.DiskSize, r.LogicalSectorSize, 4096, r.BlockSize);
        var block = new byte[r.BlockSize];
        for (long b = 0; b < r.BlockCount; b++)
        {
            ct.ThrowIfCancellationRequested();
            if (!present[b]) continue;
            var data = block.AsSpan(0, r.BlockLength(b));
            r.ReadBlock(b, data);
            w.WriteBlock(b, data);
            progress?.Invoke(b * r.BlockSize + data.Length, r.DiskSize);
        }
        w.Finish();
    }
}
