/*
 * Declares a disposable storage target addressed by relative paths: file and directory checks,
 * streamed upload with progress and cancellation, reading, moving, deleting, listing, and optional
 * free space.
 */
namespace TalriZa.Core;

public interface IStorage : IDisposable
{
    string Describe { get; }
    string LocalRoot { get; }
    void EnsureDirectory(string rel);
    bool FileExists(string rel);
    long GetSize(string rel);
    void Upload(Stream source, string rel, Action<long> progress, CancellationToken ct);
    Stream OpenRead(string rel);
    void Move(string fromRel, string toRel);
    void Delete(string rel);
    void DeleteDirectory(string rel);
    IEnumerable<string> ListDirectories(string rel);
    IEnumerable<string> ListFiles(string rel);
    long? FreeSpace { get; }
}
