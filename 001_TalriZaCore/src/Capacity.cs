using System.Collections.Concurrent;


namespace TalriZa.Core;




/// <summary>Zuletzt gesehener Speicherplatz eines Backup-Ziels (Gesamt, frei, Zeitpunkt).</summary>
public sealed record TargetSeen(string DiskId, long Total, long Free, DateTime Utc);

/// <summary>Prognose für ein Backup-Ziel-Laufwerk: wie voll ist es, und wann geht es rechnerisch voll. Null, solange es keine belastbare Aussage gibt.</summary>
/// <remarks>Level: ok/warn/bad.</remarks>
public sealed record CapacityForecast(long Total, long Free, int UsedPercent, double? DaysLeft, double BytesPerDay,
    string Level, string Text, string Short);

/// <summary>
/// Speicher-Vorhersage für Backup-Ziele: wie voll ist das Ziel, wie schnell wächst der belegte Platz
/// und wann ist es voraussichtlich voll.
/// </summary>
public static class Capacity
{
    /// <summary>Letzte bekannte Speicherwerte eines Ziels je JobFolder.</summary>
    public static readonly ConcurrentDictionary<string, TargetSeen> Seen = new(StringComparer.OrdinalIgnoreCase);


    /// <summary>Merkt sich Gesamt- und freien Platz eines Ziels; ungültige Werte werden ignoriert.</summary>
    public static void Remember(string jobFolder, string diskId, long? total, long? free)
    {
        if (total is null || total.Value <= 0 || free is null || free.Value < 0)
        {return;}

        // Free is capped at total, so used space never goes negative.
        Seen[jobFolder] = new TargetSeen(diskId, total.Value, Math.Min(free.Value, total.Value), DateTime.UtcNow);
    }

    /// <summary>Fügt einen Messpunkt an; ein weniger als 6 Stunden älterer Punkt desselben Datenträgers wird ersetzt. Höchstens 200 Einträge.</summary>
    public static void Add(List<CapacityPoint> history, CapacityPoint p)
    {

        var last = history.LastOrDefault(x => x.Disk == p.Disk);
        // Only the latest point of the same disk is replaced. Points of other disks stay, so each
        // disk keeps at most one point per 6-hour window.
        if (last is not null && (p.Utc - last.Utc).TotalHours < 6)
        {
            history.Remove(last);
        }

        history.Add(p);
        if (history.Count > 200)
        {
            // Drops the oldest entries so the list never exceeds 200 points.
            history.RemoveRange(0, history.Count - 200);
        }

    }

    /// <summary>Leitet die Vorhersage aus dem Verlauf ab. Null, solange es keine belastbare Aussage gibt (zu wenig Verlauf).</summary>
    public static CapacityForecast? Forecast(IReadOnlyList<CapacityPoint> history, string targetName, bool online,
                                             DateTime? nowUtc = null)
    {
        if (history.Count == 0)
        {return null;}

        var now  = nowUtc ?? DateTime.UtcNow;
        // The newest point decides which disk and which size are forecast. Points from rotated or
        // replaced disks are left out below.
        var last = history[^1];
        if (last.Total <= 0)
        {return null;}

        // Wachstum nur aus Messungen desselben Datenträgers gleicher Größe aus den letzten 56 Tagen.
        var pts = history.Where(p => p.Disk == last.Disk && p.Total == last.Total && (now - p.Utc).TotalDays <= 56).ToList();
        double? daysLeft = null;
        double bytesPerDay = 0;

        // A trend needs at least three matching points spanning two days or more. Otherwise the
        // slope stays 0 and daysLeft stays null.
        if (pts.Count >= 3 && (pts[^1].Utc - pts[0].Utc).TotalDays >= 2)
        {
            var t0 = pts[0].Utc;
            var xs = pts.Select(p => (p.Utc - t0).TotalDays).ToArray();
            var ys = pts.Select(p => (double)(p.Total - p.Free)).ToArray();   // belegter Platz

            // Steigung per linearer Regression (kleinste Quadrate).
            var meanX  = xs.Average();  var meanY = ys.Average();
            var den = 0.0;  var num = 0.0;
            for (var i = 0; i < xs.Length; i++)
            {
                den += (xs[i] - meanX) * (xs[i] - meanX);
                num += (xs[i] - meanX) * (ys[i] - meanY);
            }

            // den is 0 only when all x values are equal. The slope is then left at 0 instead of
            // dividing by zero.
            if (den > 0)
            {
                bytesPerDay = num / den;
            }

            // Growth of 1 << 20 bytes (1,048,576, about 1 MiB) per day or less, and any shrinking
            // trend, gives no days-left estimate. The level then rests on the percentage alone.
            if (bytesPerDay > 1 << 20) // mind. ~1 MiB/Tag wachsend → Reichweite sinnvoll
            {
                // Example: 60 GiB free at 2 GiB per day gives 30 days, which is "warn" even if
                // usage is below 90 %.
                daysLeft = last.Free / bytesPerDay;
            }

        }

        // Example: total 1000, free 35 gives 96.5, which rounds to 96 % (half to even). The clamp
        // keeps the value within 0..100.
        var used = (int)Math.Round((last.Total - last.Free) * 100.0 / last.Total);
        used = Math.Clamp(used, 0, 100);

        // "bad" wins over "warn". It applies at 97 % or more used, or at 7 days left or fewer. A
        // null daysLeft never matches either pattern.
        var level = used >= 97 || (daysLeft is <= 7) ? "bad"
                  : used >= 90 || (daysLeft is <= 30) ? "warn" : "ok";

        var when = daysLeft is { } d ? WhenText(d) : "";

        var belegt = $"{used} % belegt" + (when.Length > 0 ? " · voll in " + when : "");
        var text = level == "ok"
            ? $"{targetName}: {belegt}."
            : online
                ? $"{targetName} ist zu {used} % belegt" + (when.Length > 0 ? " und voraussichtlich in " + when + " voll" : "") +
                  ". Jetzt aufstocken, damit die Backups weiterlaufen."
                : $"{targetName} ist zu {used} % belegt" + (when.Length > 0 ? " und voraussichtlich in " + when + " voll" : "") +
                  ". Bitte Platz schaffen (größere Platte, weniger Versionen aufbewahren) – sonst schlagen die Backups bald fehl.";

        return new CapacityForecast(last.Total, last.Free, used, daysLeft, bytesPerDay, level, text, belegt);
    }

    /// <summary>Formuliert eine für den Nutzer verständliche Prognose aus einem Job — null, wenn noch kein Verlauf vorliegt.</summary>
    public static CapacityForecast? ForJob(BackupJob j, JobState s)
    {
        // Without any reading there is nothing to name or forecast.
        if (s.CapacityHistory.Count == 0)
        {
            return null;
        }

        var t = j.Target;

        var cap = s.CapacityHistory[^1];
        string name;
        switch (t.Kind)
        {
            case TargetKind.Usb:
            {
                // The rotation index is looked up only when several USB disks are set up.
                // Otherwise idx is -1 and the label, or a default name, is used.
                var idx = t.UsbDiskIds.Count > 1 ? t.UsbDiskIds.IndexOf(cap.Disk) : -1;
                name = "Die USB-Platte „" + (idx >= 0 ? UsbRotation.NameOf(t, cap.Disk, idx) : (t.UsbLabel.Length > 0 ? t.UsbLabel : "Backup-Platte")) + "“";
                break;
            }

            case TargetKind.DalnozoStorage:
                name = !t.StorageLabel.StartsWith("TalriZa Speicher ", StringComparison.OrdinalIgnoreCase)
                    ? "Der TalriZa Speicher" + (t.StorageLabel.Length > 0 && t.StorageLabel != "TalriZa Speicher" ? " „" + t.StorageLabel + "“" : "")
                    : "Der TalriZa Speicher (" + t.StorageLabel["TalriZa Speicher ".Length..].Trim() + ")";
                break;

            case TargetKind.StorageBox:
                name = "Die Storagebox";
                break;

            case TargetKind.Network:
                name = "Das Netzlaufwerk " + t.Path;
                break;

            default:
                name = "Das Ziel " + t.Path;
                break;
        }

        return Forecast(s.CapacityHistory, name, t.Kind == TargetKind.DalnozoStorage);
    }

    /// <summary>Formuliert Tage als Tage, Wochen, Monate oder Jahre für den Nutzerhinweis.</summary>
    public static string WhenText(double days)
    {
        // Example: 45 days is 45 / 7 = 6.4, which gives "ca. 6 Wochen". 400 days is 400 / 30.4 =
        // 13.2, which gives "ca. 13 Monaten".
        return days switch
        {
            < 1.5   => "ca. 1 Tag",
            < 14    => $"ca. {Math.Round(days)} Tagen",
            < 60    => $"ca. {Math.Round(days / 7)} Wochen",
            < 730   => $"ca. {Math.Round(days / 30.4)} Monaten",
            _      => "über 2 Jahren"
        };
    }
}
