/*
 * Keeps a case-insensitive set of enabled add-on names for this machine. The set is loaded lazily
 * from a JSON file in the data folder and replaced as a whole by Set. Every access goes through
 * one lock, so loading, reading and replacing never interleave.
 */
using System.Text.Json;

namespace TalriZa.Core;

/// <summary>Freischaltbare Zusatz-Funktionen (z. B. Hyper-V), je PC ein- und ausschaltbar.
/// Die Liste wird in einer lokalen Datei gemerkt.</summary>
public static class Addons
{
    private static readonly object Lock = new();
    /// <summary>
    /// Null until the first IsActive, All or Set call. Load fills it on a read; Set overwrites it
    /// without loading first.
    /// </summary>
    private static HashSet<string>? _active;

    private static string SettingsFile => Path.Combine(AppPaths.DataRoot, "zusatz.json");

    public static bool IsActive(string addon)
    {
        lock (Lock)
        {
            _active ??= Load();
            return _active.Contains(addon);
        }
    }

    /// <summary>
    /// Returns a copy, so callers cannot change the shared set outside the lock.
    /// </summary>
    public static List<string> All { get { lock (Lock) { _active ??= Load(); return _active.ToList(); } } }

    /// <summary>Übernimmt (aus der Zentrale). Schreibt nur bei Änderung.</summary>
    public static void Set(IEnumerable<string> addons)
    {
        lock (Lock)
        {
            var set = new HashSet<string>(
                addons.Where(a => a.Length > 0), StringComparer.OrdinalIgnoreCase);
            // SetEquals uses the new set's case-insensitive comparer, so "HyperV" versus "hyperv"
            // counts as unchanged and nothing is written.
            if (_active is not null && set.SetEquals(_active))
                return;
            _active = set;
            // By this point the in-memory set has already been replaced. A failed write only means
            // the next process start loads the previous file.
            try
            {
                Json.WriteAtomic(SettingsFile, new { addons = set.ToList(),
                    gesetzt = DateTime.UtcNow });
            }
            catch
            {
                // nur lokale Merkdatei
            }
        }
    }

    private static HashSet<string> Load()
    {
        try
        {
            if (!File.Exists(SettingsFile))
                return new(StringComparer.OrdinalIgnoreCase);
            using var doc = JsonDocument.Parse(File.ReadAllText(SettingsFile));
            return doc.RootElement.GetProperty("addons").EnumerateArray()
                .Select(x => x.GetString() ?? "")
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
        }
        catch
        {
            // A missing file, malformed JSON or a file without an "addons" array all give an empty
            // set, so every add-on counts as off.
            return new(StringComparer.OrdinalIgnoreCase);
        }
    }
}
