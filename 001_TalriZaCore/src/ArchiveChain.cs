namespace TalriZa.Core;

/// <summary>
/// Archivkette = Komplett-Archiv + die zugehörigen Änderungs-Archive (gleiche Ketten-ID).
///
/// Prüft, ob Dateien der neuesten Kette auf dem Ziel fehlen, und nimmt Archive
/// samt ihrer Verweise aus dem Manifest.
/// </summary>
public static class ArchiveChain
{
    /// <summary>
    /// Namen der Archive der neuesten Kette, deren Dateien auf dem Ziel fehlen
    /// oder unvollständig sind — je Archiv EINE Meldung.
    /// </summary>
    public static List<string> Missing(Manifest m, IStorage storage)
    {
        // The newest chain starts at the last full archive; incremental archives before it belong
        // to older chains and are ignored.
        var lastFull = m.Archives.LastOrDefault(a => a.Full);
        var missing = new List<string>();
        if (lastFull is null) return missing;
        var cache = new Dictionary<string, List<string>?>(StringComparer.OrdinalIgnoreCase);

        foreach (var a in m.Archives.Where(a => a.ChainId == lastFull.ChainId))
        {
            // Archives without a folder are looked up in "Archive".
            var folder = string.IsNullOrEmpty(a.Folder) ? "Archive" : a.Folder!;
            if (!cache.TryGetValue(folder, out var present))
            {
                // Each folder is listed once; a missing folder counts as empty, so all of its
                // archives are reported.
                try { present = storage.ListFiles(folder).ToList(); }
                catch (DirectoryNotFoundException) { present = new(); }
                cache[folder] = present;
            }
            // Counts the single file with the exact name plus every numeric suffix part such as
            // ".001".
            int n = present!.Count(f =>
                string.Equals(f, a.Name, StringComparison.OrdinalIgnoreCase) ||
                (f.StartsWith(a.Name + ".", StringComparison.OrdinalIgnoreCase) &&
                 int.TryParse(f[(a.Name.Length + 1)..], out _)));
            // Fehlend: keine Datei da, ODER weniger Teile als erwartet
            if (n == 0 || (a.Parts > 1 && n < a.Parts)) missing.Add(a.Name);
        }
        return missing;
    }

    /// <summary>
    /// Nimmt die angegebenen Archive aus dem Manifest UND allen Verweisen.
    /// Gelöschte Datei ohne verbleibende Versionen ⇒ Eintrag weg.
    /// </summary>
    public static void Forget(Manifest m, ICollection<string> names)
    {
        // An empty list leaves the manifest as it is.
        if (names.Count == 0) return;
        var drop = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
        m.Archives.RemoveAll(a => drop.Contains(a.Name));
        foreach (var key in m.Files.Keys.ToList())
        {
            var e = m.Files[key];
            // Versions stored in dropped archives go; an entry kept only through a deleted state
            // goes when no versions remain.
            e.Versions.RemoveAll(v => v.Archive is not null && drop.Contains(v.Archive));
            if (e.Archive is not null && drop.Contains(e.Archive))
            {
                if (e.Deleted && e.Versions.Count == 0) m.Files.Remove(key);
                else e.Archive = null;
            }
        }
    }
}
