using System;
using System.Collections.Generic;
using System.Linq;

namespace TalriZa.Core;

/// <summary>
/// Full + Differentials als flache Liste: ein Full, Nachfolger, Neustart nach FullEveryWeeks oder
/// wenn die Änderungen halb so groß wie der Full sind (TalriZa#49). Geschützt sind der Vollbackup-Anker und der Neustart-Anker.
/// </summary>
public static class ImageRetention
{
    /// <summary>Neuester Stand (samt Parent) und neuester Full.</summary>
    public static HashSet<string> Protected(List<DiskImageInfo> all)
    {
        // Image file names are compared without regard to case, matching Windows paths.
        var must = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (all.Count == 0) return must;
        // The list is expected newest first: entry 0 is the latest state and the first
        // non-differential is the newest full.
        must.Add(all[0].File);
        if (all[0].IsDifferential) must.Add(all[0].Parent);
        var anchor = all.FirstOrDefault(i => !i.IsDifferential);
        if (anchor != null) must.Add(anchor.File);
        return must;
    }

    /// <summary>Entfernt so lange den ältesten nicht geschützten Stand aus keepSet, bis die
    /// Gesamtgröße maxBytes nicht mehr übersteigt; fällt ein Full, fallen dessen Differentials mit.</summary>
    public static void TrimTo(List<DiskImageInfo> all, HashSet<string> keepSet, long maxBytes)
    {
        var must = Protected(all);
        while (all.Where(i => keepSet.Contains(i.File)).Sum(i => i.StoredBytes) > maxBytes)
        {
            // With the list newest first, the last unprotected kept entry is the oldest one.
            var victim = all.LastOrDefault(i => keepSet.Contains(i.File) && !must.Contains(i.File));
            // Stops when only protected images are left, even if the total still exceeds maxBytes.
            if (victim == null) break;    // nur Pflichtanker / frische Kette übrig
            keepSet.Remove(victim.File);
            // A differential without its full cannot be restored, so the full's differentials are
            // dropped along with it.
            if (!victim.IsDifferential)        // Full abgeschnitten → dessen Dependents fallen auch
                foreach (var d in all.Where(d => d.IsDifferential
                                                 && d.Parent.Equals(victim.File, StringComparison.OrdinalIgnoreCase)))
                    keepSet.Remove(d.File);
        }
    }

    /// <summary>Löschkandidaten — Verwaltung «Backups» (einheitlich mit Dateibackup, DALNOZO#53).</summary>
    public static List<DiskImageInfo> ToDelete(List<DiskImageInfo> all, int keep, bool changesOnly, long maxBytes = 0)
    {
        // Genau N Stände; jeder behaltene Differential zieht seinen Parent nach.
        var keepSet = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // At least one state is always kept, even when keep is zero or negative.
        foreach (var i in all.Take(Math.Max(1, keep)))
            keepSet.Add(i.File);
        // ToList takes a snapshot first, because the loop adds to keepSet while it is being
        // queried. Only direct parents are added, which fits the flat chain of one full plus
        // differentials.
        foreach (var i in all.Where(i => keepSet.Contains(i.File) && i.IsDifferential).ToList())
            keepSet.Add(i.Parent);
        var fulls = all.Where(i => !i.IsDifferential).ToList();
        if (fulls.Count > 0) keepSet.Add(fulls[0].File);        // Vollbackup-Anker
        // With changesOnly, the second-newest full is kept as well.
        if (changesOnly && fulls.Count > 1) keepSet.Add(fulls[1].File);
        // A maxBytes of zero or less turns the size limit off.
        if (maxBytes > 0) TrimTo(all, keepSet, maxBytes);
        return all.Where(i => !keepSet.Contains(i.File)).ToList();
    }
}
