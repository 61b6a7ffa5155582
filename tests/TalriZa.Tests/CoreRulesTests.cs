/*
 * Pins the rules of the scheduler, the capacity warning, the network filter and the run log with
 * fixed inputs. The slot tests all measure from the same Wednesday 10:30 reference time. Each fact
 * builds its own jobs, state or log and asserts what the core classes must return for it.
 */
using TalriZa.Core;
using Xunit;

namespace TalriZa.Tests;

/// <summary>Rules the scheduler and the run history rest on.</summary>
public class CoreRulesTests
{
    /// <summary>
    /// Every slot case is measured from this local, unspecified-kind time, so each expected value
    /// in the theory is counted from Wednesday 10:30.
    /// </summary>
    static readonly DateTime Now = new(2025, 3, 12, 10, 30, 0);   // Mittwoch

    [Theory]
    [InlineData(ScheduleKind.Daily, "22:00", 0, 0, "2025-03-12 22:00")]
    [InlineData(ScheduleKind.Daily, "08:00", 0, 0, "2025-03-13 08:00")]
    [InlineData(ScheduleKind.Weekly, "08:00", 0, 0, "2025-03-14 08:00")]        // nur Freitag
    [InlineData(ScheduleKind.Monthly, "09:00", 0, 0, "2025-04-05 09:00")]       // am 5.
    [InlineData(ScheduleKind.Monthly, "09:00", 5, 0, "2025-03-28 09:00")]       // letzter Freitag
    [InlineData(ScheduleKind.Monthly, "09:00", 2, 0, "2025-03-14 09:00")]       // zweiter Freitag
    [InlineData(ScheduleKind.Hourly, "22:00", 0, 3, "2025-03-12 13:00")]        // 1, 4, 7, 10, 13 …
    public void NextSlotFollowsTheScheduleKind(ScheduleKind kind, string time, int monthWeek, int hours, string expected)
    {
        // DayOfMonth stays 5 for every case and MonthWeekday stays Friday. An hours value of 0
        // becomes an interval of 1, and only Weekly narrows Days to Friday, so the other kinds run
        // on every weekday. Worked cases: 22:00 is still ahead today, but 08:00 has passed, so it
        // rolls to Thursday. The 5th of March has passed, so it rolls to April. The Fridays in
        // March fall on the 7th, 14th, 21st and 28th, so MonthWeek 5 must give the 28th and
        // MonthWeek 2 the 14th. With a 3-hour interval, 10:00 lies before 10:30, so the next slot
        // is 13:00.
        var s = new ScheduleConfig
        {
            Kind = kind, Time = time, DayOfMonth = 5, MonthWeek = monthWeek, MonthWeekday = DayOfWeek.Friday,
            IntervalHours = hours == 0 ? 1 : hours,
            Days = kind == ScheduleKind.Weekly ? new() { DayOfWeek.Friday } : Enum.GetValues<DayOfWeek>().ToList(),
        };
        Assert.Equal(DateTime.Parse(expected), Schedule.NextSlotAfter(s, Now));
        // The last slot is only checked to be no later than the reference time, not for an exact
        // value.
        Assert.True(Schedule.LastSlotAtOrBefore(s, Now) <= Now);
    }

    [Fact]
    public void UntimedKindsHaveNoSlotAndDayRulesApply()
    {
        // Manual and USB-triggered jobs must have no timed next slot at all.
        Assert.Null(Schedule.NextSlotAfter(new ScheduleConfig { Kind = ScheduleKind.Manual }, Now));
        Assert.Null(Schedule.NextSlotAfter(new ScheduleConfig { Kind = ScheduleKind.OnUsbConnect }, Now));
        var start = new ScheduleConfig { Kind = ScheduleKind.OnStartup, StartupDays = new() { DayOfWeek.Monday } };
        // A startup job limited to Monday is refused on this Wednesday, while one with no
        // StartupDays set is allowed on any day.
        Assert.False(Schedule.StartupDayAllowed(start, Now));
        Assert.True(Schedule.StartupDayAllowed(new ScheduleConfig { Kind = ScheduleKind.OnStartup }, Now));

        var first = new BackupJob { Name = "Erst" };
        var after = new BackupJob { Name = "Danach", Schedule = new ScheduleConfig { Kind = ScheduleKind.AfterJob, AfterJobId = first.Id, Days = new() { DayOfWeek.Wednesday } } };
        var notToday = new BackupJob { Name = "Sonntags", Schedule = new ScheduleConfig { Kind = ScheduleKind.AfterJob, AfterJobId = first.Id, Days = new() { DayOfWeek.Sunday } } };
        // Only the job chained after the first one whose Days include Wednesday may follow. The
        // Sunday-only successor must be left out, and the first job itself must not appear in the
        // result.
        Assert.Equal(new[] { after.Id }, Schedule.ChainNext(new[] { first, after, notToday }, first.Id, Now));
    }

    [Fact]
    public void CapacityWarningNamesTheOnlineStorageBySize()
    {
        var job = new BackupJob { Target = new TargetConfig { Kind = TargetKind.DalnozoStorage, StorageLabel = "TalriZa Speicher 100 GB" } };
        var st = new JobState { CapacityHistory = { new CapacityPoint(DateTime.UtcNow, "", 1000, 20) } };
        // The expected 98 % fits 20 of 1000 being left in the single history point. The text must
        // name the storage by the size taken from its label.
        var f = Capacity.ForJob(job, st)!;
        Assert.Equal("bad", f.Level);
        Assert.StartsWith("Der TalriZa Speicher (100 GB) ist zu 98 % belegt", f.Text);
    }

    [Fact]
    public void NetworkRuleMatchesKindWithoutCase()
    {
        var job = new BackupJob();
        job.Schedule.OnlyOnNetworks = true;
        job.Schedule.Networks.Add(new AllowedNetwork { Kind = "LAN", Name = "Firma", Id = "aa:bb" });
        job.Schedule.Networks.Add(new AllowedNetwork { Kind = "Wlan", Name = "Büro" });
        Assert.True(NetworkRule.Applies(job));
        // The Kind "Lan" must match "LAN" and the Id "AA:BB" must match "aa:bb", although the name
        // "x" differs from "Firma". The Wi-Fi entries are checked by name only, so "Café" is
        // refused because it is not in the list.
        Assert.True(NetworkRule.Allowed(job.Schedule, new() { new CurrentNetwork { Kind = "Lan", Name = "x", Id = "AA:BB" } }));
        Assert.True(NetworkRule.Allowed(job.Schedule, new() { new CurrentNetwork { Kind = "wlan", Name = "Büro" } }));
        Assert.False(NetworkRule.Allowed(job.Schedule, new() { new CurrentNetwork { Kind = "Wlan", Name = "Café" } }));
        // A new job does not turn the network rule on, so Applies must be false.
        Assert.False(NetworkRule.Applies(new BackupJob()));
    }

    [Fact]
    public void RunLogListsNewestFirstAndCleansOldMonths()
    {
        var dir = ServiceFixture.Temp("logs");
        var log = new RunLog(dir);
        var old = DateTime.UtcNow.AddDays(-400);
        log.Append(new RunRecord { JobId = "a", JobName = "A", StartUtc = old, EndUtc = old, Status = RunStatus.Success });
        log.Append(new RunRecord { JobId = "a", JobName = "A", StartUtc = DateTime.UtcNow.AddHours(-2), Status = RunStatus.Error });
        log.Append(new RunRecord { JobId = "b", JobName = "B", StartUtc = DateTime.UtcNow.AddHours(-1), Status = RunStatus.Success });
        // The 400-day-old record falls outside the 30-day window. The two recent ones must come
        // newest first, so the order is b, then a.
        Assert.Equal(new[] { "b", "a" }, log.Recent(30).Select(r => r.JobId));
        Assert.Single(log.Recent(30, "a"));
        Assert.Equal(3, log.Recent(500).Count());
        log.Cleanup(365);
        // Cleanup with 365 days must drop only the 400-day-old record and keep the two recent
        // ones.
        Assert.Equal(2, log.Recent(500).Count());
    }
}
