using System.Globalization;

namespace TalriZa.Core;

/// <summary>Termine eines Zeitplans (Ortszeit hinein, Ortszeit heraus). Von Hand, USB, Desktop,
/// Hochfahren und „nach Job“ haben keine Termine (null).</summary>
public static class Schedule
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");
    private const int SearchDays = 400;   // reicht für jeden Monats-Termin

    /// <summary>Erster Termin echt nach <paramref name="local"/>.</summary>
    public static DateTime? NextSlotAfter(ScheduleConfig s, DateTime local)
    {
        for (var d = local.Date; d <= local.Date.AddDays(SearchDays); d = d.AddDays(1))
            foreach (var t in SlotsOn(s, d))
                if (t > local) return t;
        return null;
    }

    /// <summary>Letzter Termin bis einschließlich <paramref name="local"/>.</summary>
    public static DateTime? LastSlotAtOrBefore(ScheduleConfig s, DateTime local)
    {
        for (var d = local.Date; d >= local.Date.AddDays(-SearchDays); d = d.AddDays(-1))
            foreach (var t in SlotsOn(s, d).Reverse())
                if (t <= local) return t;
        return null;
    }

    /// <summary>Start mit Windows: leere Liste = jeder Tag.</summary>
    public static bool StartupDayAllowed(ScheduleConfig s, DateTime local) => s.StartupDays.Count == 0 || s.StartupDays.Contains(local.DayOfWeek);

    /// <summary>„Nach Job“: nur an den gewählten Wochentagen.</summary>
    public static bool ChainDayAllowed(ScheduleConfig s, DateTime local) => s.Days.Contains(local.DayOfWeek);

    /// <summary>Jobs, die nach dem Ende von <paramref name="jobId"/> an diesem Tag starten.</summary>
    public static IEnumerable<string> ChainNext(IEnumerable<BackupJob> jobs, string jobId, DateTime local) =>
        jobs.Where(j => j.Enabled && j.Schedule.Kind == ScheduleKind.AfterJob && j.Schedule.AfterJobId == jobId && ChainDayAllowed(j.Schedule, local))
            .Select(j => j.Id).ToList();

    public static string Describe(ScheduleConfig s, string? afterJobName)
    {
        var at = " um " + Time(s).ToString(@"hh\:mm");
        return s.Kind switch
        {
            ScheduleKind.Hourly => (s.IntervalHours <= 1 ? "stündlich" : $"alle {s.IntervalHours} Stunden") + DaysText(s.Days, ", "),
            ScheduleKind.Daily => (s.Days.Count is 0 or 7 ? "täglich" : DayList(s.Days)) + at,
            ScheduleKind.Weekly => "wöchentlich" + DaysText(s.Days, " am ") + at,
            ScheduleKind.Monthly => (s.MonthWeek == 0 ? $"monatlich am {s.DayOfMonth}."
                : $"monatlich am {(s.MonthWeek >= 5 ? "letzten" : new[] { "ersten", "zweiten", "dritten", "vierten" }[s.MonthWeek - 1])} {De.DateTimeFormat.GetDayName(s.MonthWeekday)}") + at,
            ScheduleKind.OnStartup => "beim Hochfahren" + (s.StartupDelayMinutes > 0 ? $" (+{s.StartupDelayMinutes} Min.)" : "") + DaysText(s.StartupDays, ", nur "),
            ScheduleKind.AfterJob => "nach „" + (afterJobName ?? "?") + "“" + DaysText(s.Days, ", nur "),
            ScheduleKind.OnUsbConnect => "beim Anstecken der USB-Platte",
            ScheduleKind.Desktop => "über das Desktop-Symbol",
            _ => "nur von Hand",
        };
    }

    // Wochentage ab Montag, z. B. "Mo, Di, Fr"; alle sieben oder keiner = kein Zusatz
    private static string DaysText(List<DayOfWeek> days, string prefix) => days.Count is 0 or 7 ? "" : prefix + DayList(days);
    private static string DayList(List<DayOfWeek> days) =>
        string.Join(", ", days.Distinct().OrderBy(d => ((int)d + 6) % 7).Select(d => De.DateTimeFormat.GetAbbreviatedDayName(d)));

    private static TimeSpan Time(ScheduleConfig s) =>
        TimeOnly.TryParse(s.Time, CultureInfo.InvariantCulture, out var t) ? t.ToTimeSpan() : new TimeSpan(22, 0, 0);

    private static bool DayAllowed(List<DayOfWeek> days, DateTime d) => days.Count == 0 || days.Contains(d.DayOfWeek);

    // Termine eines Tages, aufsteigend
    private static IEnumerable<DateTime> SlotsOn(ScheduleConfig s, DateTime day)
    {
        var t = Time(s);
        switch (s.Kind)
        {
            case ScheduleKind.Daily or ScheduleKind.Weekly:
                if (DayAllowed(s.Days, day)) yield return day + t;
                break;
            case ScheduleKind.Hourly:
                // im Stundenabstand, verankert an der eingestellten Uhrzeit (22:00 alle 3 Std. → 1:00, 4:00 … 22:00)
                if (!DayAllowed(s.Days, day)) break;
                var step = TimeSpan.FromHours(Math.Clamp(s.IntervalHours, 1, 24));
                for (var x = TimeSpan.FromTicks(t.Ticks % step.Ticks); x < TimeSpan.FromDays(1); x += step) yield return day + x;
                break;
            case ScheduleKind.Monthly:
                int last = DateTime.DaysInMonth(day.Year, day.Month);
                bool hit = s.MonthWeek == 0
                    ? day.Day == Math.Min(Math.Max(1, s.DayOfMonth), last)
                    // n-ter Wochentag im Monat, 5 = der letzte
                    : day.DayOfWeek == s.MonthWeekday && (s.MonthWeek >= 5 ? day.Day + 7 > last : (day.Day - 1) / 7 + 1 == s.MonthWeek);
                if (hit) yield return day + t;
                break;
        }
    }
}
