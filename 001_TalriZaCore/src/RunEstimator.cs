// =====================================================================
//  RunEstimator.cs – plant, wann die einzelnen Sicherungen loslaufen,
//  aus zwei Sachen, die die Jobs ohnehin mitschreiben:
//    - ScheduleConfig  (wann kommt der Job dran)
//    - JobState.RunHistory (wie lange haben die letzten Läufe gedauert)
//
//  Schätzungen, keine Zusagen: die Uhrzeit des nächsten Startup-Laufs
//  kennt nur die nächste Hochfahrt. Darum gehört die Planung in den Kern
//  statt in die Oberfläche – der Dienst braucht denselben Rechner, sonst
//  zeigen Windows-Leiste und Laufübersicht gegeneinander etwas anderes.
//  Keine Datei-I/O, keine Uhr: Zeitpunkt und Laufliste kommen herein.
// =====================================================================
using System.Globalization;

namespace TalriZa.Core;

public static class RunEstimator
{
    /// <summary>Typische Dauer aus den letzten Erfolgsläufen: der Median
    /// der jüngsten (eine Ausreißer-Nacht verzerrt so kaum). Gibt es noch
    /// keinen Erfolgslauf, der Median der letzten nicht abgebrochenen Läufe;
    /// nichts – `null` – ohne Historie, oder wenn alle Läufe abgebrochen
    /// wurden.</summary>
    public static double? TypicalSeconds(JobState st)
    {
        // Only runs with a positive duration and status "Success" or "Warning" count, and only the
        // last seven of those. With 120, 90 and 600 seconds the median is 120, so one slow night
        // hardly moves it.
        var ok = st.RunHistory.Where(r => r.Seconds > 0 && r.Status is "Success" or "Warning")
                              .TakeLast(7).Select(r => r.Seconds).ToList();
        // This fallback applies only when there is no successful run at all. Failed runs with a
        // duration then count, but cancelled runs never do, because they stopped early.
        if (ok.Count == 0) ok = st.RunHistory.Where(r => r.Seconds > 0 && r.Status != "Cancelled")
                                             .TakeLast(7).Select(r => r.Seconds).ToList();
        if (ok.Count == 0) return null;
        ok.Sort();
        // For an even count this takes the mean of the two middle values: 60, 80, 100 and 140 give
        // 90.
        return ok.Count % 2 == 1 ? ok[ok.Count / 2] : (ok[ok.Count / 2 - 1] + ok[ok.Count / 2]) / 2.0;
    }

    /// <summary>Uhrzeit, zu der die letzten Läufe des Jobs begannen
    /// (Ortszeit, als Uhrzeit des Tages). Die Tage über verteilen
    /// sie sich oft über einen Bereich – der Median ist dann eine
    /// Annäherung, wie bei der Dauer.</summary>
    public static TimeSpan? TypicalStartTime(JobState st)
    {
        // All of the last ten runs count here, whatever their status. With an even count it takes
        // the upper of the two middle times, because there is no averaging.
        var ok = st.RunHistory.TakeLast(10).Select(r => r.Utc.ToLocalTime().TimeOfDay).OrderBy(x => x).ToList();
        return ok.Count == 0 ? null : ok[ok.Count / 2];
    }

    // ---------------- die Berechnung ------------------------------

    /// <summary>Was ein Job planen kann. `StartUtc` `null` heißt: er startet
    /// nicht von selbst (von Hand, beim USB-Stecken, über den Desktop).
    /// `EndUtc` ist der Start plus die typische Dauer. `ChainEndUtc` ist
    /// das, wovon eine Kette weiterrechnen kann: der Zeitpunkt, ab dem ein
    /// nachfolgender Job starten würde – ein Glied, dessen Ende fehlt,
    /// macht die Kette unplanbar.</summary>
    public sealed record Estimate(DateTime? StartUtc, DateTime? EndUtc, double? Seconds, string Note, bool Running, DateTime? ChainEndUtc);

    /// <summary>Der Plan für alle planbaren Jobs (nicht pausiert, nicht per
    /// Paket übernommen). `state` liefert den Betriebszustand, `nowUtc` die
    /// Jetztzeit, `bootUtc` die des letzten Hochfahrens – alles injiziert,
    /// damit die Berechnung deterministisch bleibt.</summary>
    public static Dictionary<string, Estimate> Plan(Configuration cfg, Func<string, JobState> state, DateTime nowUtc, DateTime bootUtc,
                                                    Func<string, (DateTime Since, double? Seconds)?> live)
    {
        var jobs = cfg.Jobs.Where(j => j.Enabled && !j.Imported).ToDictionary(j => j.Id);
        var res = new Dictionary<string, Estimate>();
        // A job is added while it is being computed. If a chain leads back to it, the inner call
        // gets an empty estimate, so the cycle ends after one round.
        var busy = new HashSet<string>();               // Ketten-Kreise: der erste Umlauf zählt
        var nowLocal = nowUtc.ToLocalTime();

        Estimate Get(string id)
        {
            if (res.TryGetValue(id, out var known)) return known;
            // An unknown, paused or imported predecessor, or a job already in the cycle, gets an
            // estimate with no start and no chain end. That makes every follower unplannable.
            if (!jobs.TryGetValue(id, out var j) || !busy.Add(id)) return new(null, null, null, "", false, null);
            var st = state(id);
            var typical = TypicalSeconds(st);
            var sch = j.Schedule;
            DateTime? start = null;
            var note = "";
            var isRunning = false;

            // Facts first: what we can see running, we never re-decide from
            // the schedule. EndUtc comes from the reported remaining time when
            // we have it, otherwise from the start plus the typical duration
            // (if we have none, the estimate is genuinely unknown).
            var liveInfo = live(id);
            if (liveInfo is { } info)
            {
                isRunning = true;
                start = info.Since;
                var end = info.Seconds is { } li ? nowUtc.AddSeconds(li) : typical is { } ei ? info.Since.AddSeconds(ei) : (DateTime?)null;
                // A run that is already past its reported or typical end is still running, so its
                // end is pushed to one minute from now.
                if (end is { } e && e < nowUtc) end = nowUtc.AddMinutes(1);
                var seconds = start is { } s0 && end is { } e0 ? (e0 - s0).TotalSeconds : typical;
                var eRun = new Estimate(start, end, seconds, "läuft gerade", true, end);
                // The job must leave the busy set before each return. Otherwise a later lookup
                // that misses the cache would treat it as a cycle.
                busy.Remove(id);
                return res[id] = eRun;
            }

            switch (sch.Kind)
            {
                case ScheduleKind.Hourly:
                case ScheduleKind.Daily:
                case ScheduleKind.Weekly:
                case ScheduleKind.Monthly:
                    start = Schedule.NextSlotAfter(sch, nowLocal)?.ToUniversalTime();
                    break;
                case ScheduleKind.OnStartup:
                {
                     // Lief der Job bei diesem Hochfahren schon, oder ist der Tag dieses
                     // Hochfahrens nicht erlaubt, dann kommt er erst beim nächsten
                     // Hochfahren an einem erlaubten Tag dran.
                     var delay = Math.Max(0, sch.StartupDelayMinutes);
                     // Boot times within three minutes of each other count as the same boot, so
                     // the job already ran at this start.
                     var missed = st.LastBootUtc is { } lb && Math.Abs((lb - bootUtc).TotalMinutes) < 3;
                     var dueThisBoot = !missed && Schedule.StartupDayAllowed(sch, bootUtc.ToLocalTime());
                     // If the current boot's day is not an allowed day, the job is also treated as
                     // missed and waits for the next allowed boot day.
                     if (!dueThisBoot) missed = true;
                     var day = nowLocal.Date.AddDays(1);
                     // The search starts tomorrow and checks at most seven more days. If no day is
                     // allowed, it stops on the day after the last one checked.
                     for (var i = 0; i < 7 && !Schedule.StartupDayAllowed(sch, day); i++) day = day.AddDays(1);
                     // A day name is shown only when some days are excluded. With no restriction,
                     // or all seven days allowed, any boot qualifies.
                     var dayName = sch.StartupDays.Count is > 0 and < 7
                         ? " am " + (day == nowLocal.Date.AddDays(1) ? "morgen" : CultureInfo.GetCultureInfo("de-DE").DateTimeFormat.GetDayName(day.DayOfWeek))
                         : "";

                     if (!missed)
                     {
                         start = bootUtc.AddMinutes(delay);
                         // A boot delay that has already passed without a run moves the start to
                         // now instead of into the past.
                         if (start < nowUtc) start = nowUtc;
                         note = $"PC hochgefahren um {bootUtc.ToLocalTime():HH:mm}" + (delay > 0 ? $" + {delay} Min." : "");
                     }
                     else
                     {
                         var typ = TypicalStartTime(st);
                         // Without earlier start times, the missed case keeps no start time and
                         // gives only a text note.
                         if (typ is { } h)
                         {
                             var d = day + h;                   // Schätzung, keine Zusage
                             start = d.ToUniversalTime();
                             note = $"beim nächsten Hochfahren{dayName} – bisher meist gegen {h:hh\\:mm}";
                         }
                         else note = $"beim nächsten Hochfahren{dayName}" + (delay > 0 ? $", {delay} Min. danach" : "");
                     }
                     break;
                 }
                case ScheduleKind.AfterJob:
                {
                    // Kette: hängt am Ende eines anderen Jobs
                    var pe = Get(sch.AfterJobId);
                    var pn = jobs.TryGetValue(sch.AfterJobId, out var p) ? p.Name : "?";
                    // If the predecessor has no chain end, this job has no start either. The note
                    // says whether only the predecessor's duration is missing.
                    if (pe.ChainEndUtc is not { } pend)
                    {
                        note = "nach „" + pn + "“" + (pe.StartUtc is not null ? " (Dauer davon noch unbekannt)" : "");
                        break;
                    }
                    // der ausgewählte Jobtag am Ende der Kette: an anderen darf's nicht anplanen
                    if (!Schedule.ChainDayAllowed(sch, pend.ToLocalTime()))
                    {
                        // A skipped day passes the predecessor's end on as the chain end. Later
                        // links can then still be planned, even though this job does not run.
                        var eSkip = new Estimate(null, null, typical, "läuft an diesem Tag nicht mit (nach „" + pn + "“)", false, pend);
                        busy.Remove(id);
                        return res[id] = eSkip;
                    }
                    start = pend;
                    note = "nach „" + pn + "“";
                    break;
                }
                default:
                    note = sch.Kind switch { ScheduleKind.OnUsbConnect => "beim Anstecken der USB-Platte", ScheduleKind.Desktop => "über das Desktop-Symbol", _ => "nur von Hand" };
                    break;
            }

            // A missing start or a missing typical duration leaves the end empty, and that breaks
            // any chain that follows.
            var end2 = start is { } se && typical is { } ty ? se.AddSeconds(ty) : (DateTime?)null;
            var eOut = new Estimate(start, end2, typical, note, isRunning, end2);  // Grundfall: die Kette geht nach diesem Job weiter
            busy.Remove(id);
            return res[id] = eOut;
        }

        // Order does not matter, because Get fills in the predecessors recursively and caches
        // every result.
        foreach (var id in jobs.Keys) Get(id);
        return res;
    }
}
