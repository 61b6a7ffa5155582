/*
 * Builds the list of files to back up. NameSources gives each source a unique name. A single-file
 * source becomes one entry, and a folder is walked recursively. Hidden items, exclude matches,
 * ransomware-guard decoys and oversized files are left out. Unreadable folders and missing sources
 * are recorded in Problems instead of stopping the scan.
 */
using System.IO.Enumeration;

namespace TalriZa.Core;

/// <summary>Eine gefundene Datei. Key = "&lt;Quellname&gt;/&lt;relativer Pfad&gt;" mit '/'; ReadPath ggf. in der Schattenkopie.</summary>
public sealed record SourceFile(string Key, string OriginalPath, string ReadPath, long Size, DateTime MtimeUtc);

/// <summary>Durchsucht die Quellen eines Backups (Ordner und einzelne Dateien).</summary>
public sealed class Scanner(BackupJob job)
{
    // Patterns with '/' match the relative path (or its tail), others the file or folder name.
    private readonly List<string> _excludes = job.Excludes.Select(e => e.Replace('\\', '/').Trim('/')).Where(e => e.Length > 0).ToList();
    /// <summary>
    /// A value of zero or less means no limit. Example: 1.5 gives 1 610 612 736 bytes, and only
    /// files larger than that are skipped.
    /// </summary>
    private readonly long _maxBytes = job.MaxFileSizeGB > 0 ? (long)(job.MaxFileSizeGB * 1073741824) : long.MaxValue;

    public List<string> Problems { get; } = new();
    public int SkippedTooLarge { get; private set; }

    public List<SourceFile> Scan(BackupJob job, Func<string, string> map, CancellationToken ct)
    {
        var files = new List<SourceFile>();
        foreach (var (name, path) in NameSources(job.Sources, job.SourceLabels))
        {
            if (File.Exists(path)) Add(files, new FileInfo(path), name + "/" + Path.GetFileName(path), map);
            else if (Directory.Exists(path)) Walk(files, new DirectoryInfo(path), name, "", job.IncludeHidden, map, ct);
            else Problems.Add("Quelle nicht gefunden: " + path);
        }
        return files;
    }

    private void Walk(List<SourceFile> files, DirectoryInfo dir, string name, string rel, bool includeHidden, Func<string, string> map, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        FileSystemInfo[] entries;
        try { entries = dir.GetFileSystemInfos(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        { Problems.Add($"Ordner nicht lesbar: {dir.FullName} ({ex.Message})"); return; }
        foreach (var e in entries)
        {
            // Relative paths use '/' and have no leading separator, e.g. "Sub/a.txt". Exclude
            // patterns and keys both use this form.
            string r = rel.Length == 0 ? e.Name : rel + "/" + e.Name;
            // Decoys of the ransomware guard are never backed up, hidden or not.
            if ((!includeHidden && e.Attributes.HasFlag(FileAttributes.Hidden)) || Excluded(r, e.Name)
                || FileSystemName.MatchesSimpleExpression(Honeypots.NamePattern, e.Name)) continue;
            // Linked folders (junctions) are not followed, so loops cannot occur.
            if (e is DirectoryInfo d) { if (!d.Attributes.HasFlag(FileAttributes.ReparsePoint)) Walk(files, d, name, r, includeHidden, map, ct); }
            else Add(files, (FileInfo)e, name + "/" + r, map);
        }
    }

    private void Add(List<SourceFile> files, FileInfo f, string key, Func<string, string> map)
    {
        // Oversized files are only counted, not added to Problems.
        if (f.Length > _maxBytes) { SkippedTooLarge++; return; }
        files.Add(new(key, f.FullName, map(f.FullName), f.Length, f.LastWriteTimeUtc));
    }

    private bool Excluded(string rel, string name) => _excludes.Any(p => p.Contains('/')
        ? FileSystemName.MatchesSimpleExpression(p, rel) || FileSystemName.MatchesSimpleExpression("*/" + p, rel)
        : FileSystemName.MatchesSimpleExpression(p, name));

    /// <summary>Quellname je Quelle: Safe(Beschriftung oder Ordnername); doppelte Namen bekommen " (2)", " (3)" …</summary>
    public static IEnumerable<(string Name, string Path)> NameSources(List<string> sources, Dictionary<string, string> labels)
    {
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var s in sources)
        {
            // Trailing separators are trimmed first, so "C:\Daten\" yields "Daten". A missing or
            // blank label falls back to that folder or file name.
            string baseName = TargetResolver.Safe(labels.TryGetValue(s, out var l) && !string.IsNullOrWhiteSpace(l) ? l : Path.GetFileName(s.TrimEnd('\\', '/')));
            string name = baseName;
            // used.Add fails for a name already taken, ignoring case, so the loop tries " (2)", "
            // (3)" and so on until one is free. Two sources whose base names match give "X" and "X
            // (2)".
            for (int i = 2; !used.Add(name); i++) name = $"{baseName} ({i})";
            yield return (name, s);
        }
    }
}
