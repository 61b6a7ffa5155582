/*
 * Restores backed-up files from a job's target: single files, whole folders, or a folder as it
 * looked at an earlier stamp, plus browsing and version lists for a user interface. Every restore
 * opens the target read-only through OpenTarget, loads the manifest from it, and passes each file
 * to RestoreOne. RestoreOne reads either a stored file copy or an entry from a local copy of a
 * daily ZIP archive. The caller creates an archives dictionary per operation and RestoreOne shares
 * it with GetArchive, so each archive is downloaded once and its temp folder is deleted in a
 * finally block. Progress reports either bytes or file counts.
 */
using System.IO.Compression;
using System.Text.Json;

namespace TalriZa.Core;

/// <summary>Wiederherstellung: einzelne Dateien oder ganze Ordner, optional mit allen alten Fassungen.</summary>
public sealed class RestoreService(IPlatform platform)
{
    private readonly IPlatform _platform = platform;
    /// <summary>
    /// Built from the same platform, so target opening and secret unprotection go through one
    /// platform object.
    /// </summary>
    private readonly TargetResolver _resolver = new(platform);

    /// <summary>Vorschau-Verzeichnis für die Benutzeroberfläche.</summary>
    public Manifest LoadManifest(BackupJob job, Action<string> log, bool preferCache = true)
    {
        // With preferCache the locally cached manifest for job.Id wins; passing false always reads
        // the target and refreshes that cache.
        if (preferCache)
        {
            var cached = Manifest.LoadCache(job.Id);
            if (cached != null)
                return cached;
        }
        // The storage stays open only while the manifest is read and is disposed before returning.
        using var storage = OpenTarget(job, log);
        var m = Manifest.LoadFrom(storage) ??
                throw new BackupException("KEINE-SICHERUNG",
                    "Auf dem Ziel wurde noch keine Sicherung gefunden.", "Zuerst ein Backup ausführen.", null);
        // Only a manifest loaded from the target is written to the cache, so the cache follows the
        // last successful load.
        m.SaveCache();
        return m;
    }

    private IStorage OpenTarget(BackupJob job, Action<string> log)
    {
        // Kopie der Zielangaben, damit das Profil selbst unverändert bleibt.
        var target = JsonSerializer.Deserialize<TargetConfig>(JsonSerializer.Serialize(job.Target, Json.Options), Json.Options)!;
        target.EjectAfterBackup = false; // beim Wiederherstellen nichts auswerfen
        // readOnly: true is passed because restoring only reads from the target.
        var storage = _resolver.Open(target, job.FolderName, log, readOnly: true);
        if (!EncryptedStorage.Applies(job))
            return storage;
        // Verschlüsseltes Backup: Ziel mit Entschlüsselung öffnen.
        var password = _platform.UnprotectSecret(job.Archive.PasswordProtected);
        return EncryptedStorage.Wrap(storage, password, false);
    }

    // ---------- Durchsuchen ----------

    // Inhalt eines Ordners: Ordner zuerst, danach Dateien alphabetisch.
    public static List<BrowseItem> Browse(Manifest m, string folderKey, string search = "")
    {
        // The trailing slash keeps "Docs" from matching "Docs2/...": folderKey "Docs/" or "Docs"
        // both become prefix "Docs/", and an empty key lists the root.
        var prefix = string.IsNullOrEmpty(folderKey) ? "" : folderKey.TrimEnd('/') + "/";
        // Folders are merged case-insensitively, so "Photos/a" and "photos/b" show up as one
        // folder entry.
        var folders = new Dictionary<string, BrowseItem>(StringComparer.OrdinalIgnoreCase);
        var files = new List<BrowseItem>();
        foreach (var (key, e) in m.Files)
        {
            if (string.IsNullOrEmpty(search))
            {
                if (!key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    continue;
                // Example: prefix "Docs/" and key "Docs/a/b.txt" give rest "a/b.txt"; the slash at
                // index 1 makes "a" a subfolder with Key "Docs/a", while "Docs/c.txt" becomes a
                // file.
                var rest = key[prefix.Length..];
                var slash = rest.IndexOf('/');
                if (slash < 0)
                {
                    files.Add(Item(rest, key, e));
                }
                else
                {
                    var name = rest[..slash];
                    if (!folders.TryGetValue(name, out var f))
                    {
                        f = new BrowseItem { Name = name, Key = prefix + name, IsFolder = true };
                        folders[name] = f;
                    }
                    // A folder's size is the sum of the sizes of all non-deleted files anywhere
                    // below it, not only its direct children.
                    f.Size += e.Deleted ? 0 : e.Size;
                }
            }
            else
            {
                // A search ignores folderKey and matches anywhere in the full key,
                // case-insensitively, across the whole manifest.
                if (!key.Contains(search, StringComparison.OrdinalIgnoreCase))
                    continue;
                files.Add(Item(key, key, e)); // bei Suche immer voller, durchsuchbarer Weg
                // At most 500 hits are collected, and they are taken in the manifest's enumeration
                // order before sorting.
                if (files.Count >= 500)
                    break;
            }
        }
        // Folders come before files and each group is sorted by name case-insensitively. During a
        // search the folders dictionary stays empty.
        return folders.Values.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .Concat(files.OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase)).ToList();

        static BrowseItem Item(string name, string key, FileEntry e) => new()
        {
            Name = name, Key = key, Size = e.Size, MtimeUtc = e.MtimeUtc, Deleted = e.Deleted,
            Versions = e.Versions.Count
        };
    }

    /// <summary>Alle gespeicherten Fassungen einer Datei (neueste zuerst).</summary>
    public static List<VersionItem> Versions(Manifest m, string key)
    {
        // Lookup goes through Find, so a key that differs only in case still resolves.
        var e = Find(m, key) ?? throw new BackupException("DATEI-404",
            "Diese Datei ist in der Sicherung nicht enthalten.", "Andere Datei wählen.", null);
        var list = new List<VersionItem>();
        // A deleted file has no current state, so its list holds only older versions.
        if (!e.Deleted)
            list.Add(new VersionItem
            {
                Stamp = null, Label = "Aktueller Stand", Size = e.Size, MtimeUtc = e.MtimeUtc,
                Note = "gesichert " + StampText(e.Stamp)
            });
        // The stored version list is reversed so that the newest older version follows directly
        // after the current state.
        foreach (var v in e.Versions.AsEnumerable().Reverse())
            list.Add(new VersionItem
            {
                Stamp = v.Stamp, Size = v.Size, MtimeUtc = v.MtimeUtc,
                Label = "Stand vor " + StampText(v.Stamp),
                Note = v.BeforeDelete ? "Letzte Fassung vor dem Löschen" : "Vor der Änderung"
            });
        return list;
    }

    public static string StampText(string stamp) =>
        BackupEngine.ParseStamp(stamp) is { } d ? d.ToString("dd.MM.yyyy HH:mm") : stamp;

    private static FileEntry? Find(Manifest m, string key)
    {
        // An exact dictionary hit comes first, and only a miss pays for the linear
        // case-insensitive scan.
        if (m.Files.TryGetValue(key, out var e))
            return e;
        // On no match, FirstOrDefault returns a default pair whose Value is null, which callers
        // turn into an exception.
        return m.Files.FirstOrDefault(kv => string.Equals(kv.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
    }

    // ---------- Datei ----------

    /// <summary>Stellt eine einzelne Datei wieder her; gibt den tatsächlichen Zielpfad zurück.</summary>
    public string RestoreFile(BackupJob job, string key, string? stamp, string destination, bool overwrite,
        Action<string> log, CancellationToken ct, Progress? rp = null)
    {
        // Step puts the progress into its busy phase, so Percent shows 0 until the first
        // byte-based phase starts.
        rp?.Step(job.Target.Kind == TargetKind.DalnozoStorage
            ? "Verbindung zum TalriZa Speicher wird hergestellt" : "Verbindung zum Ziel wird hergestellt");
        using var storage = OpenTarget(job, log);
        rp?.Step("Inhaltsverzeichnis der Sicherung wird geladen");
        var m = Manifest.LoadFrom(storage) ?? throw new BackupException("KEINE-SICHERUNG",
            "Auf dem Ziel wurde keine Sicherung gefunden.", "Richtiges Ziel anschließen.", null);
        var e = Find(m, key) ?? throw new BackupException("DATEI-404",
            "Die Datei ist in der Sicherung nicht enthalten.", "Andere Datei wählen.", null);
        // A per-call archive cache, emptied in the finally block even when the restore throws or
        // is cancelled.
        var archives = new Dictionary<string, string>();
        try
        {
            return RestoreOne(job, storage, m, key, e, stamp, destination, overwrite, archives, log, ct, rp);
        }
        finally { CleanupArchives(archives); }
    }

    // ---------- Mehrere Dateien / ganze Ordner ----------

    /// <summary>Baut einen Zielpfad aus der Sicherung und prüft, dass er im gewählten Zielordner bleibt.</summary>
    public static string SafeJoin(string root, string rel)
    {
        // Both separators are accepted and empty segments are dropped, so "a//b\\c" becomes the
        // parts a, b, c.
        var parts = rel.Replace('\\', '/').Split('/', StringSplitOptions.RemoveEmptyEntries);
        // Rooted paths, "." and "..", and any segment containing ':' are rejected before anything
        // is combined.
        if (Path.IsPathRooted(rel) || parts.Any(p => p == "." || p == ".." || p.Contains(':')))
            throw new BackupException("PFAD-UNGUELTIG",
                "Ungültiger Dateiname in der Sicherung: „" + rel + "“ – wird aus Sicherheitsgründen nicht wiederhergestellt.",
                "Das Inhaltsverzeichnis auf dem Ziel wurde vermutlich verändert. Bitte TalriZa Bescheid geben.", null);
        var rootFull = Path.GetFullPath(root);
        // GetFullPath normalizes the combined path so the prefix check below compares resolved
        // paths.
        var result = Path.GetFullPath(Path.Combine(rootFull, string.Join(Path.DirectorySeparatorChar, parts)));
        // The trailing separator stops root "C:\R" from accepting "C:\R2\x"; the comparison
        // ignores case.
        var rootPrefix = rootFull.EndsWith(Path.DirectorySeparatorChar) ? rootFull : rootFull + Path.DirectorySeparatorChar;
        if (!result.Equals(rootFull, StringComparison.OrdinalIgnoreCase) &&
            !result.StartsWith(rootPrefix, StringComparison.OrdinalIgnoreCase))
            throw new BackupException("PFAD-UNGUELTIG",
                "Ungültiger Dateiname in der Sicherung: „" + rel + "“ – wird aus Sicherheitsgründen nicht wiederhergestellt.",
                "Das Inhaltsverzeichnis auf dem Ziel wurde vermutlich verändert. Bitte TalriZa Bescheid geben.", null);
        return result;
    }

    /// <summary>Stellt mehrere Dateien oder einen ganzen Ordner wieder her. <paramref name="atStamp"/> = Zeitpunkt, zu dem der Ordner genau so aussah.</summary>
    public (int ok, int errors) RestoreTree(BackupJob job, string folderKey, string? atStamp, string destinationDir,
        bool overwrite, Action<string> log, Action<int, int>? progress, CancellationToken ct, Progress? rp = null)
    {
        rp?.Step(job.Target.Kind == TargetKind.DalnozoStorage
            ? "Verbindung zum TalriZa Speicher wird hergestellt" : "Verbindung zum Ziel wird hergestellt");
        using var storage = OpenTarget(job, log);
        rp?.Step("Inhaltsverzeichnis der Sicherung wird geladen");
        var m = Manifest.LoadFrom(storage) ?? throw new BackupException("KEINE-SICHERUNG",
            "Auf dem Ziel wurde keine Sicherung gefunden.", "Richtiges Ziel anschließen.", null);
        var prefix = string.IsNullOrEmpty(folderKey) ? "" : folderKey.TrimEnd('/') + "/";
        // With an empty folderKey every manifest key is taken, including deleted ones, and PickAt
        // decides what to skip.
        var keys = m.Files.Keys.Where(k => prefix.Length == 0 || k.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        // Shared by all files of this call, so files stored in the same archive trigger only one
        // download.
        var archives = new Dictionary<string, string>();
        int ok = 0, errors = 0, done = 0;
        try
        {
            foreach (var key in keys)
            {
                ct.ThrowIfCancellationRequested();
                // done is counted before the skip check, so skipped files still advance the
                // progress.
                done++;
                progress?.Invoke(done, keys.Count);
                // The file-count phase reports done - 1 because the current file is still in
                // progress.
                if (rp != null) { rp.FilesDone = done - 1; rp.FilesTotal = keys.Count; rp.File = key; rp.Files("Dateien werden wiederhergestellt", done - 1, keys.Count); }
                var e = m.Files[key];
                var (pick, stamp) = PickAt(e, atStamp);
                if (pick == PickResult.Skip)
                    continue; // gab es zu diesem Zeitpunkt nicht
                // Keys are made relative to folderKey, so "Docs/a/b.txt" restored from "Docs"
                // lands at destinationDir\a\b.txt.
                var rel = key[prefix.Length..];
                try
                {
                    // An invalid relative path throws here and counts as one error instead of
                    // stopping the whole tree.
                    var dest = SafeJoin(destinationDir, rel);
                    // A Current pick passes null so RestoreOne uses the live copy; single: false
                    // keeps per-file byte progress from replacing the file count.
                    RestoreOne(job, storage, m, key, e, pick == PickResult.Current ? null : stamp, dest, overwrite,
                        archives, log, ct, rp, single: false);
                    ok++;
                }
                catch (Exception ex) when (ex is not OperationCanceledException)
                {
                    errors++;
                    log("Fehler bei " + key + ": " + ex.Message);
                }
            }
        }
        finally { CleanupArchives(archives); }
        return (ok, errors);
    }

    // ---------- "Stand am" ----------

    /// <summary>Dateien im Ordner unterhalb von <paramref name="folderKey"/> mit der jeweils gültigen Fassung zu einem Stand.</summary>
    public static List<AtItem> FilesAt(Manifest m, string folderKey, string atStamp)
    {
        var prefix = string.IsNullOrEmpty(folderKey) ? "" : folderKey.TrimEnd('/') + "/";
        var res = new List<AtItem>();
        foreach (var (key, e) in m.Files)
        {
            // Same prefix rule as Browse and RestoreTree, so paths are listed relative to
            // folderKey.
            if (prefix.Length > 0 && !key.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                continue;
            var (pick, stamp) = PickAt(e, atStamp);
            if (pick == PickResult.Skip)
                continue;
            // For a Version pick, size and mtime come from that version, and Older marks it as not
            // being the current state.
            var v = pick == PickResult.Version ? e.Versions.FirstOrDefault(x => x.Stamp == stamp) : null;
            res.Add(new AtItem
            {
                Rel = key[prefix.Length..],
                Size = v?.Size ?? e.Size,
                MtimeUtc = v?.MtimeUtc ?? e.MtimeUtc,
                Older = v != null,
                DeletedSince = e.Deleted
            });
        }
        return res.OrderBy(x => x.Rel, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>
    /// Skip: the file did not exist at that stamp; Current: the current state applies; Version: the
    /// stored version with the returned stamp applies.
    /// </summary>
    private enum PickResult { Skip, Current, Version }

    /// <summary>
    /// Stamps are compared as ordinal strings throughout, and a null atStamp means "now".
    /// </summary>
    private static (PickResult pick, string? stamp) PickAt(FileEntry e, string? atStamp)
    {
        if (atStamp == null)
            return (e.Deleted ? PickResult.Skip : PickResult.Current, null);
        // älteste Fassung, die erst nach dem gewünschten Stand abgelöst wurde
        foreach (var v in e.Versions.OrderBy(v => v.Stamp, StringComparer.Ordinal))
            if (string.CompareOrdinal(v.Stamp, atStamp) > 0)
            {
                // An empty FromStamp counts as "existed already"; a FromStamp later than atStamp
                // means the file was created only after the requested stamp.
                if (!string.IsNullOrEmpty(v.FromStamp) && string.CompareOrdinal(v.FromStamp, atStamp) > 0)
                    return (PickResult.Skip, null); // diese Fassung gab es zum gewünschten Stand noch nicht
                return (PickResult.Version, v.Stamp);
            }
        // No version was superseded after atStamp and the file is gone now, so it did not exist at
        // that stamp.
        if (e.Deleted)
            return (PickResult.Skip, null);
        // The current state counts only if it was backed up at or before atStamp; a newer stamp
        // means the file appeared later.
        return (string.CompareOrdinal(e.Stamp, atStamp) <= 0 ? PickResult.Current : PickResult.Skip, null);
    }

    // ---------- intern ----------

    /// <summary>Stellt eine Datei an <paramref name="destination"/> wieder her; <paramref name="stamp"/> null = aktueller Stand.</summary>
    private string RestoreOne(BackupJob job, IStorage storage, Manifest m, string key, FileEntry e, string? stamp,
        string destination, bool overwrite, Dictionary<string, string> archives, Action<string> log, CancellationToken ct, Progress? rp = null, bool single = true)
    {
        VersionRef? v = null;
        // A given stamp must match a stored version exactly, and a version that is no longer
        // listed raises VERSION-404.
        if (stamp != null)
            v = e.Versions.FirstOrDefault(x => x.Stamp == stamp) ??
                throw new BackupException("VERSION-404", "Diese Fassung ist nicht mehr vorhanden (wurde aufgeräumt).",
                    "Andere Fassung wählen.", null);
        else if (e.Deleted)
            throw new BackupException("GELOESCHT", "Die Datei wurde gelöscht – bitte eine ältere Fassung wählen.",
                "In der Versionsliste die Fassung „vor dem Löschen\" wählen.", null);

        // Without overwrite, an existing file is kept and the restore gets a new name that
        // includes the stamp.
        if (File.Exists(destination) && !overwrite)
        {
            var dir = Path.GetDirectoryName(destination)!;
            var nameS = Path.GetFileNameWithoutExtension(destination);
            var extS = Path.GetExtension(destination);
            // Uses the version stamp, otherwise the backup stamp, otherwise the current local time
            // in the backup stamp format.
            var when = v != null ? v.Stamp : e.Stamp.Length > 0 ? e.Stamp : DateTime.Now.ToString(BackupEngine.StampFormat);
            destination = Path.Combine(dir, $"{nameS} (Stand {when}){extS}");
            // Derselbe Stand schon einmal hierher geholt: freien Namen mit Zähler wählen.
            for (int i = 2; File.Exists(destination); i++) destination = Path.Combine(dir, $"{nameS} (Stand {when}) ({i}){extS}");
        }
        // Creates missing parent folders, which tree restores need for nested paths.
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        var mtime = v?.MtimeUtc ?? e.MtimeUtc;

        if (m.ArchiveMode)
        {
            // Archiv wird vor dem Auslesen lokal bereitgestellt.
            var archiveName = v != null ? v.Archive : e.Archive;
            if (archiveName == null) throw new BackupException("ARCHIV-404", "Das Archiv zu dieser Fassung fehlt.", "Andere Fassung wählen.", null);
            // GetArchive returns a local ZIP path from the shared cache or downloads it first.
            var archivePath = GetArchive(job, storage, m, archiveName, archives, log, ct, rp);
            using var zip = ZipFile.OpenRead(archivePath);
            // Exact entry name first, then a case-insensitive scan, matching the lookup rules used
            // for the manifest.
            var entry = zip.GetEntry(key) ??
                        zip.Entries.FirstOrDefault(z => string.Equals(z.FullName, key, StringComparison.OrdinalIgnoreCase));
            if (entry == null)
                throw new BackupException("ARCHIV-INHALT", "Die Datei fehlt im Archiv " + archiveName + ".", "Andere Fassung wählen.", null);
            // Byte progress is shown only for a single-file restore; in a tree restore the
            // file-count phase stays visible.
            if (single) rp?.Bytes("Datei wird ausgepackt und gespeichert", entry.Length);
            WriteSafe(destination, overwrite, s =>
            {
                using var es = entry.Open();
                StreamUtil.Copy(es, s, single ? n => rp?.Add(n) : null, ct);
            });
        }
        else
        {
            // Full mode keeps a complete copy per stamp; otherwise older versions sit under
            // Versionen/<stamp>/ and the current state under Live/.
            var rel = m.Mode == BackupMode.FullEachTime
                ? RelPath.Combine("Voll", v?.Stamp ?? e.Stamp, key)
                : v != null ? RelPath.Combine("Versionen", v.Stamp, key) : RelPath.Combine("Live", key);
            if (single) rp?.Bytes("Datei wird kopiert", v?.Size ?? e.Size);
            WriteSafe(destination, overwrite, s =>
            {
                using var src = storage.OpenRead(rel);
                StreamUtil.Copy(src, s, single ? n => rp?.Add(n) : null, ct);
            });
        }
        // The original modification time is set after the final move; if setting it fails, the
        // restore still counts as successful.
        try { File.SetLastWriteTimeUtc(destination, mtime); } catch { }
        log("Wiederhergestellt: " + key + " → " + destination);
        return destination;
    }

    /// <summary>Schreibt zuerst in eine temporäre Datei und verschiebt sie dann an den Zielort.</summary>
    private static void WriteSafe(string destination, bool overwrite, Action<Stream> write)
    {
        // Writing to a side file first means an aborted copy never replaces a good existing file
        // at the destination; a copy that fails or is cancelled removes the side file again.
        var tmp = destination + ".dalnozo-restore";
        // The side file takes the destination name plus a fixed suffix, so it sits in the same
        // folder as the target.
        try
        {
            // The stream is closed before the move, so File.Move never meets an open handle on the
            // side file.
            using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                write(fs);
            if (File.Exists(destination))
                File.SetAttributes(destination, FileAttributes.Normal); // z.B. Schreibschutz aus alter Fassung
            // With overwrite false, Move throws when destination exists; RestoreOne has already
            // chosen a free name in that case.
            File.Move(tmp, destination, overwrite);
        }
        catch { try { File.Delete(tmp); } catch { } throw; }
    }

    /// <summary>Lädt ein Tagesarchiv (ggf. mehrteilig und entschlüsselt) auf eine lokale Temp-Kopie – pro Vorgang höchstens einmal.</summary>
    private string GetArchive(BackupJob job, IStorage storage, Manifest m, string name, Dictionary<string, string> cache,
        Action<string> log, CancellationToken ct, Progress? rp = null)
    {
        // The cache maps archive name to local ZIP path, so later files from the same archive
        // reuse the download.
        if (cache.TryGetValue(name, out var cached))
            return cached;
        var info = m.Archives.FirstOrDefault(a => a.Name == name);
        // The manifest can place an archive in another folder; otherwise "Archive" is used.
        var folder = info?.Folder ?? "Archive";
        // Matches the archive itself and numbered parts: for name N, "N" and "N.1" match, but
        // "N.bak" does not because its suffix is not an integer.
        var parts = storage.ListFiles(folder).Where(f => f == name || (f.StartsWith(name + ".") &&
            int.TryParse(f[(name.Length + 1)..], out _))).OrderBy(f => f, StringComparer.Ordinal).ToList();
        if (parts.Count == 0)
            throw new BackupException("ARCHIV-404", "Das Archiv " + name + " wurde auf dem Ziel nicht gefunden.",
                "Prüfen, ob das richtige Ziel angeschlossen ist.", null);
        log($"Archiv {name} wird geladen ({parts.Count} Teil(e)) …");

        long total = 0;
        // If any part size cannot be read, total becomes 0, and Bytes then turns that into a total
        // of 1.
        try { foreach (var p in parts) total += storage.GetSize(RelPath.Combine(folder, p)); } catch { total = 0; }
        // Bisherigen Fortschritt merken, um danach wieder auf die Dateizählung umzuschalten.
        var savedProgress = rp != null ? (rp.Phase, rp.CountsFiles, rp.Done, rp.Total) : default;
        // A null LocalRoot is treated as a remote target, which only changes the progress text.
        var fromRemote = storage.LocalRoot == null;
        var encrypted = name.EndsWith(".biuenc");
        rp?.Bytes((fromRemote ? "Archiv wird aus dem TalriZa Speicher geladen" : "Archiv wird gelesen")
                  + (encrypted ? " und entschlüsselt" : "") + (parts.Count > 1 ? $" ({parts.Count} Teile)" : ""), total);
        // A random eight-character folder per archive, so parallel or repeated restores do not
        // share temp files.
        var dir = Path.Combine(AppPaths.TempDir, "restore-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var zipPath = Path.Combine(dir, "archiv.zip");
        try
        {
            // The parts are passed as stream factories and read one after another as a single
            // stream; the counter reports raw stored bytes, which matches the summed part sizes.
            using (var src = new CountingReadStream(new ConcatReadStream(parts.Select(p => (Func<Stream>)(() => storage.OpenRead(RelPath.Combine(folder, p))))), n => rp?.Add(n)))
            using (var fs = new FileStream(zipPath, FileMode.Create, FileAccess.Write))
            {
                if (encrypted)
                {
                    var password = _platform.UnprotectSecret(job.Archive.PasswordProtected);
                    // Encrypted archives are decrypted while streaming, so the local file is
                    // always a plain ZIP.
                    ArchiveCrypto.Decrypt(src, fs, password, ct);
                }
                else
                    StreamUtil.Copy(src, fs, null, ct);
            }
        }
        catch
        {
            // A failed or cancelled download removes its temp folder, because the folder was never
            // added to the cache and CleanupArchives would not find it.
            try { Directory.Delete(dir, true); } catch { }
            throw;
        }
        // Only a fully written archive is added to the cache, and CleanupArchives later deletes
        // its folder.
        cache[name] = zipPath;
        // A single-file restore was not counting files, so it stays in byte mode until RestoreOne
        // calls Bytes again.
        if (rp != null && savedProgress.CountsFiles) rp.Files("Dateien werden wiederhergestellt", (int)savedProgress.Done, (int)savedProgress.Total); // Phase zurückschalten
        return zipPath;
    }

    /// <summary>Meldet die Anzahl gelesener Bytes für die Fortschrittsanzeige.</summary>
    private sealed class CountingReadStream(Stream inner, Action<long> onRead) : Stream
    {
        public override int Read(byte[] buffer, int offset, int count)
        {
            int n = inner.Read(buffer, offset, count);
            // Every read of at least one byte is reported, and a zero-length read at the end is
            // ignored.
            if (n > 0) onRead(n);
            return n;
        }

        public override int Read(Span<byte> buffer)
        {
            int n = inner.Read(buffer);
            if (n > 0) onRead(n);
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
        /// <summary>
        /// Disposing the counter disposes the wrapped stream too, so the using block closes every
        /// part.
        /// </summary>
        protected override void Dispose(bool disposing) { if (disposing) inner.Dispose(); base.Dispose(disposing); }
    }

    private static void CleanupArchives(Dictionary<string, string> archives)
    {
        foreach (var p in archives.Values)
            try { Directory.Delete(Path.GetDirectoryName(p)!, true); } catch { }
    }

    /// <summary>
    /// Fortschritt einer laufenden Wiederherstellung. Zwei getrennte Messgrößen:
    /// <see cref="Add"/> für Bytes (Kopieren/Auspacken), <see cref="Files"/> für Dateien (Ordner) —
    /// die Einheit wird über <see cref="CountsFiles"/> gewählt.
    /// </summary>
    public sealed class Progress
    {
        public string Phase { get; private set; } = "Startet";
        public string File { get; set; } = "";
        /// <summary>true: Anteil aus Dateien; false: aus Bytes.</summary>
        public bool CountsFiles { get; private set; }
        public long Done { get; private set; }
        public long Total { get; private set; }
        /// <summary>Aktueller Netto-Durchsatz in MB/s; 0 solange noch nichts fließt.</summary>
        public double MBps { get; private set; }
        public bool Busy { get; private set; } = true;
        // Dateizählung bei ganzen Ordnern, getrennt von Done/Total.
        public int FilesDone { get; set; }
        public int FilesTotal { get; set; }
        /// <summary>
        /// Restarted by Bytes, so throughput covers only the current byte phase.
        /// </summary>
        private System.Diagnostics.Stopwatch _sw = System.Diagnostics.Stopwatch.StartNew();

        /// <summary>
        /// A busy phase shows 0 percent; Done is capped at 100 percent when a transfer exceeds the
        /// estimated total.
        /// </summary>
        public double Percent => Busy ? 0 : (Total <= 0 ? 0 : Math.Min(100.0, Done * 100.0 / Total));

        /// <summary>Geschätzte Restzeit in Sekunden; null solange Geschwindigkeit (noch) unbekannt ist.</summary>
        public double? RemainingSeconds => !Busy && !CountsFiles && MBps > 0.01 && Total > Done && Done > 0
            ? (Total - Done) / (MBps * 1048576.0) : null;

        public void Step(string phase)
        {
            // Resets all counters, so a new phase never inherits old bytes or files.
            Phase = phase; Busy = true; CountsFiles = false;
            Done = Total = 0; MBps = 0;
        }

        public void Bytes(string phase, long total)
        {
            Phase = phase; Busy = false; CountsFiles = false;
            // A total of at least 1 prevents division by zero in Percent when sizes are unknown.
            Done = 0; Total = Math.Max(1, total); MBps = 0;
            _sw = System.Diagnostics.Stopwatch.StartNew();
        }

        public void Files(string phase, int done, int total)
        {
            Phase = phase; Busy = false; CountsFiles = true;
            // The stopwatch is not restarted here because file mode shows no throughput.
            Done = done; Total = Math.Max(1, total); MBps = 0;
        }

        public void Add(long n)
        {
            Done += n;
            var sec = _sw.Elapsed.TotalSeconds;
            // Throughput stays 0 for the first half second to avoid large values from a short
            // burst.
            if (sec > 0.5)
                MBps = Done / 1048576.0 / sec;
        }
    }
}
