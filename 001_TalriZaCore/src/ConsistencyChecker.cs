/*
 * Checks an existing backup target without writing to it and returns a ConsistencyResult listing
 * the problems found. Run chooses one of three passes: disk-image jobs go to Images, and for other
 * jobs the manifest decides between Archives and Files. Each pass walks its items in ordinal name
 * order and counts both skipped and finished items in Checked. It stores the last finished name in
 * Cursor, so a cancelled run restarted with that cursor skips everything up to and including it. A
 * pass that reaches its end sets Completed and clears Cursor.
 */
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Security.Cryptography;

namespace TalriZa.Core;

/// <summary>
/// Prüft eine vorhandene Sicherung zerstörungsfrei (es wird nichts am Ziel geändert): ob
/// das Inhaltsverzeichnis lesbar ist, ob alle Dateien da sind und — bei einer vollständigen
/// Prüfung — ob ihre Prüfsumme stimmt und ob der ganze Bestand in den Archiven vorliegt
/// (Archive lassen sich nur ganz prüfen).
///
/// Läuft nebenher und ohne Bildschirm; der Aufrufer gibt den Fortschritt weiter und kann
/// unterbrechen.
/// </summary>
public static class ConsistencyChecker
{
    /// <summary>Meldet Phase, erledigt, insgesamt — Ersatz für die Fortschrittsbalken der Sicherung.</summary>
    public delegate void Progress(string phase, long done, long total);

    /// <returns>Die Mängel, gedeckelt; je eine Zeile, verständlich formuliert.</returns>
    public static ConsistencyResult Run(BackupJob job, IStorage storage, string? password, bool full,
        string cursor, Progress? progress, CancellationToken ct)
    {
        // Image jobs are checked before any manifest is loaded, because they never read one.
        if (job.Type == JobType.DiskImage) return Images(storage, password, full, cursor, progress, ct);

        // A missing manifest aborts the whole run with an exception instead of becoming a problem
        // line, since nothing can be compared without it.
        var m = Manifest.LoadFrom(storage)
                ?? throw new BackupException("PRUEF-MANIFEST",
                    "Auf dem Ziel wurde kein Inhaltsverzeichnis gefunden.",
                    "Ist das richtige Ziel angeschlossen? Wurde schon einmal gesichert?");

        if (m.ArchiveMode) return Archives(m, storage, password, full, cursor, progress, ct);
        return Files(m, storage, full, cursor, progress, ct);
    }

    // ------------------------------------------------------------------ Dateien als Bestand

    private static ConsistencyResult Files(Manifest m, IStorage storage, bool full, string cursor,
        Progress? progress, CancellationToken ct)
    {
        var r = new ConsistencyResult { Kind = "files" };
        // Deleted entries are left out, and the keys are sorted ordinally to match the ordinal
        // cursor comparisons below.
        var all = m.Files.Where(kv => !kv.Value.Deleted).Select(kv => kv.Key).OrderBy(k => k, StringComparer.Ordinal).ToList();
        r.Total = all.Count;

        // Entferntes Ziel: jede Datei zu lesen hieße, alles herunterzuladen; dort wird nur die
        // Stichprobe gelesen, die vollständige Prüfung gilt für lokale Ziele
        bool remote = storage.LocalRoot is null;
        // Takes every 20th key, at most 200 of them. With 10,000 keys the sample is indices 0, 20,
        // …, 3980, so keys past the first 4,000 are never sampled.
        var sample = new HashSet<string>(all.Where((_, i) => i % 20 == 0).Take(200), StringComparer.Ordinal);
        long approx = all.Sum(k => m.Files[k].Size);
        long done = 0;

        foreach (var rel in all)
        {
            // Keys up to and including the cursor were finished by an earlier run. They still
            // count toward Checked and done, so progress carries on from where that run stopped.
            if (cursor.Length > 0 && string.CompareOrdinal(rel, cursor) <= 0) { done += m.Files[rel].Size; r.Checked++; continue; }
            // r.Cursor holds the last key finished in this run; while it is still empty, the
            // incoming cursor is handed back.
            if (ct.IsCancellationRequested) { r.Cursor = r.Cursor.Length > 0 ? r.Cursor : cursor; return r; }

            var f = m.Files[rel];
            // Same layout as RestoreService reads: "Jedes Mal komplett" keeps files under Voll/<Stempel>.
            var live = m.Mode == BackupMode.FullEachTime ? RelPath.Combine("Voll", f.Stamp, rel) : RelPath.Combine("Live", rel);
            try
            {
                // A missing live file is reported, but the checks on its recent versions below
                // still run.
                if (!storage.FileExists(live))
                    r.Problems.Add("Fehlt auf dem Ziel: " + rel);
                else if ((full && !remote) || sample.Contains(rel))
                {
                    // vollständige Prüfung liest auf lokalem Ziel jede Datei und vergleicht;
                    // sonst wird nur die Stichprobe gelesen
                    if (!string.IsNullOrEmpty(f.Hash))
                    {
                        // Only files with a stored hash are read; files without one get just the
                        // existence check.
                        using var s = storage.OpenRead(live);
                        using var h = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                        var buf = new byte[1024 * 1024];
                        int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0)
                        {
                            ct.ThrowIfCancellationRequested();
                            h.AppendData(buf, 0, n);
                            done += n; r.Bytes += n;
                            // Sends progress when done crosses a multiple of 64 MiB. Going from
                            // 67,000,000 to 68,048,576 leaves low bits of 939,712, which is below
                            // the 1,048,576 just read, so one report goes out.
                            if ((done & 0x3FFFFFF) < n && progress is not null) progress("Dateien werden gelesen und verglichen", done, approx);
                        }
                        if (!string.Equals(Convert.ToHexString(h.GetHashAndReset()), f.Hash, StringComparison.OrdinalIgnoreCase))
                            r.Problems.Add("Beschädigt (Prüfsumme stimmt nicht): " + rel);
                        // done has already grown by the bytes read, and this subtraction cancels
                        // the manifest size added at the end of the iteration. The file therefore
                        // counts once, by its actual length.
                        done -= f.Size; // wird unten erneut gezählt
                    }
                }

                // älteste Versionen dürfen fehlen (Bereinigung kann sie verwerfen); die jüngsten nicht
                foreach (var v in f.Versions.TakeLast(3))
                    if (v.Archive is null && !storage.FileExists(RelPath.Combine("Versionen", v.Stamp, rel)))
                    { r.Problems.Add($"Ältere Version fehlt: {rel} ({v.Stamp})"); break; }
            }
            catch (OperationCanceledException)
            {
                // The current file is unfinished, so the resume point is the previous key, but
                // never earlier than the incoming cursor.
                r.Cursor = PrevOrCursor(all, rel, cursor);
                return r;
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or CryptographicException or BackupException)
            {
                // A read error becomes a problem line, and the file still counts as checked so the
                // run goes on.
                r.Problems.Add($"Nicht lesbar: {rel} ({ex.Message})");
            }

            done += f.Size;
            r.Checked++;
            r.Cursor = rel;
            if ((r.Checked & 63) == 0 && progress is not null)
                progress(full && !remote ? "Dateien werden gelesen und verglichen" : "Dateien werden geprüft", done, approx);
            // After 500 problems the loop stops with a note; the pass is then still marked
            // completed and its cursor is cleared.
            if (r.Problems.Count >= 500) { r.Problems.Add("… weitere Probleme nicht mehr aufgeführt."); break; }
        }
        r.Completed = true;
        r.Cursor = "";
        return r;
    }

    /// <summary>
    /// Returns the key before k when it sorts after cursor, otherwise cursor. With keys a, b, c and
    /// cursor "", cancelling at c gives b; cancelling at the first key or at an unknown key returns
    /// cursor.
    /// </summary>
    private static string PrevOrCursor(List<string> keys, string k, string cursor)
    {
        int i = keys.IndexOf(k);
        if (i <= 0) return cursor;
        return string.CompareOrdinal(keys[i - 1], cursor) > 0 ? keys[i - 1] : cursor;
    }

    // ------------------------------------------------------------------ Archive

    private static ConsistencyResult Archives(Manifest m, IStorage storage, string? password, bool full,
        string cursor, Progress? progress, CancellationToken ct)
    {
        // Cursor starts as the incoming value, so cancelling before any archive finishes hands
        // that value back unchanged.
        var r = new ConsistencyResult { Kind = "archives", Cursor = cursor };
        var list = m.Archives.OrderBy(a => a.Name, StringComparer.Ordinal).ToList();
        r.Total = list.Count;
        // ohne Vollständigkeitsprüfung nur die Archive ab dem letzten Vollarchiv (zeitlich)
        var byTime = list.OrderBy(a => a.Stamp, StringComparer.Ordinal).ToList();
        // A quick check reads only the latest archive marked Full in stamp order plus those after
        // it. If no archive is marked Full, the set is empty and every archive gets only the part
        // check.
        var deep = full ? list.Select(a => a.Name).ToHashSet()
                        : byTime.SkipWhile(a => a != byTime.LastOrDefault(x => x.Full)).Select(a => a.Name).ToHashSet();

        foreach (var a in list)
        {
            if (cursor.Length > 0 && string.CompareOrdinal(a.Name, cursor) <= 0) { r.Checked++; continue; }
            // Cancellation here returns the cursor of the last finished archive (or the incoming
            // one), which is where a resume should start.
            if (ct.IsCancellationRequested) return r;

            progress?.Invoke($"Archiv {r.Checked + 1} von {r.Total} wird geprüft", r.Checked, r.Total);

            // vollständig da? Teile einzeln zählen lässt kaputte Namensfolgen auffallen
            var parts = storage.ListFiles(a.Folder)
                .Where(f => f == a.Name || f.StartsWith(a.Name + ".") && int.TryParse(f[(a.Name.Length + 1)..], out _))
                .OrderBy(f => f, StringComparer.Ordinal).ToList();
            // Parts are the archive name itself or the name followed by a numeric suffix. If none
            // are found, the archive is reported missing and still counted as finished.
            if (parts.Count == 0) { r.Problems.Add("Archiv fehlt: " + a.Name); r.Checked++; r.Cursor = a.Name; continue; }
            // Having fewer parts than expected is reported, but the deep read below still runs on
            // the parts that exist.
            if (a.Parts > 1 && parts.Count < a.Parts)
                r.Problems.Add($"Archiv unvollständig: {a.Name} ({parts.Count} von {a.Parts} Teilen)");

            if (deep.Contains(a.Name))
            {
                // vollständige Prüfung: Archiv verketten und ganz durchlesen (Hülle, Zentralverzeichnis, jeder Eintrag)
                var tmp = Path.Combine(AppPaths.TempDir, "pruefung-" + Guid.NewGuid().ToString("N")[..8] + ".zip");
                try
                {
                    // The parts are joined in list order into one temporary zip, decrypted on the
                    // way when the name ends in .biuenc, because ZipFile needs the whole file.
                    Directory.CreateDirectory(AppPaths.TempDir);
                    using (var src = new ConcatReadStream(parts.Select(p => (Func<Stream>)(() => storage.OpenRead(RelPath.Combine(a.Folder, p))))))
                    using (var dst = new FileStream(tmp, FileMode.Create, FileAccess.Write))
                    {
                        if (a.Name.EndsWith(".biuenc"))
                        {
                            // A missing password is raised as a BackupException, which the handler
                            // below turns into an unreadable-archive line.
                            if (string.IsNullOrEmpty(password)) throw new BackupException("PRUEF-PW", "Kein Kennwort für das verschlüsselte Archiv.", "");
                            ArchiveCrypto.Decrypt(src, dst, password, ct);
                        }
                        else StreamUtil.Copy(src, dst, null, ct);
                    }
                    using var z = ZipFile.OpenRead(tmp);
                    var buf = new byte[1024 * 1024];
                    // Each entry is read to its end so it is fully decompressed; a length that
                    // differs from the declared one is reported.
                    foreach (var e in z.Entries)
                    {
                        ct.ThrowIfCancellationRequested();
                        using var s = e.Open();
                        long len = 0; int n;
                        while ((n = s.Read(buf, 0, buf.Length)) > 0) len += n;
                        if (len != e.Length) r.Problems.Add("Datei im Archiv " + a.Name + " unvollständig: " + e.FullName);
                        r.Bytes += len;
                    }
                    // jede Live-geführte Datei dieses Archivs muss darin vorkommen
                    var names = z.Entries.Select(e => e.FullName.Replace('\\', '/')).ToHashSet(StringComparer.OrdinalIgnoreCase);
                    // Non-deleted manifest entries assigned to this archive must appear among its
                    // entries. Names are compared case-insensitively with backslashes turned into
                    // slashes, and at most 20 missing names are listed per archive.
                    foreach (var miss in m.Files.Where(kv => kv.Value.Archive == a.Name && !kv.Value.Deleted && !names.Contains(kv.Key.Replace('\\', '/'))).Select(kv => kv.Key).Take(20))
                        r.Problems.Add("Fehlt im Archiv " + a.Name + ": " + miss);
                }
                catch (OperationCanceledException) { try { File.Delete(tmp); } catch { } return r; }
                catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException or BackupException or UnauthorizedAccessException)
                {
                    r.Problems.Add($"Archiv beschädigt oder nicht lesbar: {a.Name} ({ex.Message})");
                }
                finally { try { File.Delete(tmp); } catch { } }
            }
            // Archives outside the deep set count as checked after the part check alone.
            r.Checked++;
            r.Cursor = a.Name;
        }
        r.Completed = true;
        r.Cursor = "";
        return r;
    }

    // ------------------------------------------------------------------ Image

    private static ConsistencyResult Images(IStorage storage, string? password, bool full,
        string cursor, Progress? progress, CancellationToken ct)
    {
        var r = new ConsistencyResult { Kind = "images", Cursor = cursor };
        // The ordinal order of these names drives the cursor, as in the other passes.
        var imgs = storage.ListFiles("Images")
            .Where(JobRunner.IsImageName)
            .OrderBy(n => n, StringComparer.Ordinal).ToList();
        r.Total = imgs.Count;
        // An empty target is the only problem reported, and the pass counts as complete.
        if (imgs.Count == 0) { r.Problems.Add("Auf dem Ziel liegt kein Image."); r.Completed = true; return r; }
        // ohne vollständige Prüfung wird nur der neueste Stand ganz gelesen
        string newest = imgs.Max(StringComparer.Ordinal)!;

        foreach (var name in imgs)
        {
            if (cursor.Length > 0 && string.CompareOrdinal(name, cursor) <= 0) { r.Checked++; continue; }
            if (ct.IsCancellationRequested) return r;
            progress?.Invoke($"Image {r.Checked + 1} von {r.Total} wird geprüft", r.Checked, r.Total);

            DiskImageInfo? info = null;
            // Begleitdatei mit der Prüfsumme; fehlt sie oder ist sie unlesbar, wird nur eingeschränkt geprüft
            var infoName = Path.GetFileName(ImageCrypto.InfoPath(name));
            // The companion file is optional: any error while reading or parsing it leaves info
            // null.
            try { if (storage.FileExists("Images/" + infoName)) using (var s = storage.OpenRead("Images/" + infoName)) info = System.Text.Json.JsonSerializer.Deserialize<DiskImageInfo>(s, Json.Options); }
            catch { }

            try
            {
                long len = storage.GetSize("Images/" + name);
                // A size of zero or below is reported, but the steps below still run.
                if (len <= 0) r.Problems.Add("Image ist leer: " + name);
                // Comparing checksums needs a local root, a name without .zip and a stored
                // SHA-256. Otherwise the only possible problem is a missing companion file; a
                // remote image with a companion gets no further check.
                if (storage.LocalRoot is not null && !name.Contains(".zip", StringComparison.OrdinalIgnoreCase) && info?.Sha256 is { Length: > 0 })
                {
                    // A quick check reads only the ordinally greatest name.
                    if (full || name == newest)
                    {
                        // The password is passed only for names ending in ImageCrypto.Extension; a
                        // false result means the hash did not match.
                        if (!DiskImageBuilder.Verify(Path.Combine(storage.LocalRoot, "Images", name), info.Sha256,
                                (d, t2) => progress?.Invoke($"Image {r.Checked + 1} von {r.Total} wird gelesen und verglichen", d, t2), ct, name.EndsWith(ImageCrypto.Extension, StringComparison.OrdinalIgnoreCase) ? password : null))
                            r.Problems.Add("Image beschädigt (Prüfsumme stimmt nicht): " + name);
                        // Bytes counts only images that were actually read.
                        r.Bytes += len;
                    }
                }
                else if (info is null) r.Problems.Add("Begleitdatei fehlt (Image nur eingeschränkt prüfbar): " + name);
            }
            catch (OperationCanceledException) { return r; }
            catch (Exception ex) when (ex is IOException or InvalidDataException or CryptographicException or BackupException or UnauthorizedAccessException)
            {
                r.Problems.Add($"Image nicht lesbar: {name} ({ex.Message})");
            }
            r.Checked++;
            r.Cursor = name;
        }
        r.Completed = true;
        r.Cursor = "";
        return r;
    }
}
