/*
 * Maps slash-separated relative paths onto a folder on a local drive and carries out the storage
 * operations there. The constructor creates the root folder. Uploads are written to a partial file
 * beside the target and moved into place only after the copy finishes, so a failed or cancelled
 * copy leaves no half-written target. Deleting clears read-only attributes first, and Dispose runs
 * the optional callback.
 */
using System.IO;

namespace TalriZa.Core;

/// <summary>Steht für einen Ordner auf einem lokalen Laufwerk (eingebaute
/// Platte, USB-Stick, bereits eingebundene Netzfreigabe).</summary>
public sealed class LocalStorage : IStorage
{
    private readonly string _root;
    /// <summary>
    /// Invoked on each Dispose call; when null, Dispose does nothing.
    /// </summary>
    private readonly Action? _after;

    public LocalStorage(string root, string describe, Action? after = null)
    {
        _root = root;
        Describe = describe;
        _after = after;
        Directory.CreateDirectory(_root);
    }

    public string Describe { get; }
    public string LocalRoot => _root;

    /// <summary>
    /// Turns '/' into the platform separator, so on Windows "a/b.txt" under root "D:\x" becomes
    /// "D:\x\a\b.txt".
    /// </summary>
    string Full(string rel) => Path.Combine(_root, rel.Replace('/', Path.DirectorySeparatorChar));

    public void EnsureDirectory(string rel) => Directory.CreateDirectory(Full(rel));

    public bool FileExists(string rel) => File.Exists(Full(rel));

    public long GetSize(string rel) => new FileInfo(Full(rel)).Length;

    public void Upload(Stream source, string rel, Action<long> progress, CancellationToken ct)
    {
        var dest = Full(rel);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        // The temporary file sits in the target's own folder, so the later move is a rename within
        // that folder.
        var tmp = dest + ".dalnozo-partial";
        try
        {
            using (var outp = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20))
                StreamUtil.Copy(source, outp, progress, ct);
            // An existing file at the target is replaced only once the full copy is on disk.
            File.Move(tmp, dest, overwrite: true);
        }
        catch
        {
            // Delete errors here are ignored so that the original exception is the one rethrown.
            try { File.Delete(tmp); } catch { }
            throw;
        }
    }

    public Stream OpenRead(string rel) =>
        new FileStream(Full(rel), FileMode.Open, FileAccess.Read, FileShare.Read, 1 << 20);

    public void Move(string fromRel, string toRel)
    {
        var dest = Full(toRel);
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);
        File.Move(Full(fromRel), dest, overwrite: true);
    }

    public void Delete(string rel)
    {
        var p = Full(rel);
        if (!File.Exists(p)) return;
        File.SetAttributes(p, FileAttributes.Normal);   // falls die Quelle schreibgeschützt war
        File.Delete(p);
    }

    public void SetReadOnly(string rel)
    {
        try
        {
            var p = Full(rel);
            // Any error, including a missing file, is ignored and leaves the attributes unchanged.
            File.SetAttributes(p, File.GetAttributes(p) | FileAttributes.ReadOnly);
        }
        catch { }
    }

    public void DeleteDirectory(string rel)
    {
        var p = Full(rel);
        if (!Directory.Exists(p)) return;
        // read-only-Dateien lassen sich sonst nicht entfernen
        foreach (var f in Directory.EnumerateFiles(p, "*", SearchOption.AllDirectories))
            File.SetAttributes(f, FileAttributes.Normal);
        Directory.Delete(p, true);
    }

    public IEnumerable<string> ListDirectories(string rel)
    {
        var p = Full(rel);
        // Returns bare names, not relative paths, and the list is built immediately; a missing
        // folder gives an empty list.
        return Directory.Exists(p) ? new DirectoryInfo(p).EnumerateDirectories().Select(d => d.Name).ToList() : [];
    }

    public IEnumerable<string> ListFiles(string rel)
    {
        var p = Full(rel);
        return Directory.Exists(p) ? new DirectoryInfo(p).EnumerateFiles().Select(f => f.Name).ToList() : [];
    }

    public long? FreeSpace => DiskSpace.Free(_root);

    public void Dispose() => _after?.Invoke();
}
