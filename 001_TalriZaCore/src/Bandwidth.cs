namespace TalriZa.Core;

/// <summary>Ein Zeitfenster, in dem das Sichern nur soundso schnell laufen soll.</summary>
public sealed class BandwidthRule
{
    public string From { get; set; } = "08:00";
    public string To { get; set; } = "18:00";
    /// <summary>always | active | idle – die letzten sind an die Leerlauf-Erkennung gekoppelt.</summary>
    public string When { get; set; } = "always";
    /// <summary>Obergrenze in MB/s. 0 = unbegrenzt.</summary>
    public int MBps { get; set; } = 10;
}

/// <summary>
/// Welche Bremse gerade gilt. Mehrere Regeln dürfen sich überlappen – dann wird die schärfste genommen,
/// das ist die einzige Auslegung, bei der man nicht überrascht wird.
/// </summary>
public static class Bandwidth
{
    /// <summary>Einstellbare Stufen in MB/s – 0 heißt „nicht begrenzen“.</summary>
    public static readonly int[] Choices = { 0, 1, 2, 3, 5, 8, 10, 15, 20, 25, 30, 40, 50, 75, 100, 150, 200, 300, 500, 1000 };

    private static int Minutes(string hhmm)
    {
        if (!TimeSpan.TryParse(hhmm, out var t)) return -1;
        // The modulo maps "24:00" to 0, so it counts as midnight. Unparseable text yields -1,
        // which callers treat as invalid.
        return ((int)t.TotalMinutes) % (24 * 60);
    }

    /// <summary>Liegt die Uhrzeit im Fenster?</summary>
    public static bool InWindow(BandwidthRule r, DateTime now)
    {
        var from = Minutes(r.From);
        var to = Minutes(r.To);
        var t = now.Hour * 60 + now.Minute;
        // This check must run before the from == to test, otherwise two broken values (both -1)
        // would count as "always".
        if (from < 0 || to < 0) return false;                       // kaputtes Fenster tut gar nichts, statt alles zu drosseln
        // Identical start and end, for example 08:00–08:00, means the whole day rather than an
        // empty window.
        if (from == to) return true;                                // gleiche Werte heißt: immer
        // Fenster, die über Mitternacht gehen (22:00–06:00) funktionieren auch.
        return from < to ? t >= from && t < to : t >= from || t < to;
    }

    /// <summary>Gilt die Regel jetzt – Uhrzeit und ob jemand am Rechner sitzt.</summary>
    public static bool Applies(BandwidthRule r, DateTime now, bool userActive)
    {
        if (!InWindow(r, now)) return false;
        // Any value other than "active" or "idle", including null, behaves like "always".
        return r.When switch
        {
            "active" => userActive,
            "idle" => !userActive,
            _ => true,
        };
    }

    /// <summary>Welche Grenze jetzt gilt – die strengste der zutreffenden Regeln, und keine wenn nichts zutrifft.
    ///
    /// Die Leerlauf-Erkennung gehört auf den jeweiligen Rechner: der Dienst sitzt in Session 0 und weiß nichts
    /// von der Anmeldung am Bildschirm. Sie wird darum mit dem Auftrag hereingegeben und im Dienst nach einem
    /// an der Konsole angemeldeten Nutzer neu bewertet (Orchestrator.UserActive).</summary>
    public static int Limit(AppSettings s, int jobLimit, DateTime now, bool userActive)
    {
        // A job limit of zero or below means unlimited. A rule then replaces that unlimited value
        // with its own cap instead of taking a Min with 0.
        var limit = jobLimit > 0 ? jobLimit : 0;                          // 0 = unbegrenzt ist auch ein Wert – minimal aber mehr als kein
        // Rules with MBps 0 are skipped, so they never lift an existing cap. Example: job limit 20
        // with applying rules 10 and 5 gives 5; no job limit and no applying rule gives 0.
        foreach (var r in s.BandwidthRules)
            if (r.MBps > 0 && Applies(r, now, userActive))
                limit = limit == 0 ? r.MBps : Math.Min(limit, r.MBps);   // überlappende Regeln: die Strengere gewinnt
        return limit;
    }

    /// <summary>
    /// Bereinigt, was aus der Eingabe kommt. Ein kaputtes Feld darf weder erst beim nächsten Sichern explodieren
    /// noch die Regel so drehen, wie sich der Nutzer das gerade nicht gedacht hat (z. B. Ende vor Anfang).
    /// </summary>
    public static List<BandwidthRule> Sanitize(IEnumerable<BandwidthRule> rules)
    {
        // Normalizes the time to "hh:mm". The Where filter guarantees non-null here, so the !
        // below holds.
        static string Hhmm(string s) => Minutes(s) is var m && m >= 0
            ? TimeSpan.Parse(s).ToString(@"hh\:mm") : null;

        // A null sequence yields an empty list. Null rules and rules with unparseable times are
        // dropped, not repaired. At most the first 20 valid rules are kept, in input order.
        return (rules ?? Enumerable.Empty<BandwidthRule>())
            .Where(r => r is not null && Minutes(r.From) >= 0 && Minutes(r.To) >= 0)
            .Select(r => new BandwidthRule
            {
                From = Hhmm(r.From)!,
                To = Hhmm(r.To)!,
                When = r.When is "active" or "idle" ? r.When : "always",
                MBps = Math.Clamp(r.MBps, 0, 100_000),
            })
            .Take(20)                                                    // mehr ist niemand, der sich das wirklich ausdenkt
            .ToList();
    }
}
