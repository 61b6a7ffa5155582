namespace TalriZa.Core;

/// <summary>Rohwerte einer physischen Platte: SMART-Zählerwerte (Temperatur, Verschleiß,
/// Lese-/Schreibfehler) und die Windows-Zustandsmeldung.</summary>
public sealed class PhysicalDiskHealth
{
    /// <summary>Physikalische Platte unter Windows (0, 1, …); -1, wenn unbekannt.</summary>
    public int Number { get; set; } = -1;
    public string Model { get; set; } = "";
    public string Serial { get; set; } = "";
    /// <summary>Anbindung: „NVMe“, „SATA“, „USB“ …</summary>
    public string Bus { get; set; } = "";
    /// <summary>„SSD“, „HDD“ oder leer, wenn Windows es nicht weiß (häufig bei USB-Gehäusen).</summary>
    public string Media { get; set; } = "";
    public long Size { get; set; }
    /// <summary>Laufwerksbuchstaben der Platte.</summary>
    public List<string> Drives { get; set; } = new();
    /// <summary>Windows-Zustand: Healthy/Warning/Unhealthy.</summary>
    public string Health { get; set; } = "";
    public List<string> Status { get; set; } = new();   // OperationalStatus
    public bool? PredictFailure { get; set; }           // SMART: Prognose „bald kaputt“
    public int? Temperature { get; set; }               // °C aktuell
    public int? TemperatureMax { get; set; }            // °C Höchstwert
    public int? Wear { get; set; }                      // % SSD-Verschleiß (0 = neu)
    public long? PowerOnHours { get; set; }             // Betriebsstunden
    public long? ReadErrors { get; set; }               // nicht behebbare Lesefehler
    public long? WriteErrors { get; set; }              // nicht behebbare Schreibfehler
    public bool IsSystem { get; set; }
}

/// <summary>Eine Platte im Bericht, dauerhaft über Seriennummer identifiziert (nicht über den Laufwerksbuchstaben).</summary>
public sealed class DiskHealthEntry
{
    public string Key { get; set; } = "";               // Seriennummer oder Modell#Größe
    public string Name { get; set; } = "";              // Modell-Name oder „Platte N“
    public string Kind { get; set; } = "";              // Medium + Bus
    public long Size { get; set; }
    public string Drives { get; set; } = "";            // Laufwerksbuchstaben
    public bool IsSystem { get; set; }
    public bool IsBackup { get; set; }
    public string Level { get; set; } = "unknown";      // ok | warn | bad | unknown
    public string Text { get; set; } = "";              // der Satz für den Bericht
    public List<string> Reasons { get; set; } = new();  // die nüchternen Einzelgründe (Text ist ihre Zusammenfassung)
    public int? Temperature { get; set; }
    public int? Wear { get; set; }
    public long? PowerOnHours { get; set; }
    public long? ReadErrors { get; set; }
    public long? WriteErrors { get; set; }
    public DateTime CheckedUtc { get; set; }            // Zeitpunkt der Prüfung
    public DateTime SeenUtc { get; set; }               // zuletzt eingesteckt
    public bool Present { get; set; }                   // false: vermerkt, aber gerade nicht da (USB-Platte abgezogen)
}

/// <summary>Was die App aufbewahrt – der Bericht, die Benachrichtigungsstufen, damit nur eine
/// Verschlechterung (gelb → rot) noch einmal meldet.</summary>
public sealed class DiskHealthState
{
    public DateTime? CheckedUtc { get; set; }
    public List<DiskHealthEntry> Disks { get; set; } = new();
    public Dictionary<string, string> Notified { get; set; } = new();   // Plattenschlüssel → zuletzt gemeldete Stufe
    public string Error { get; set; } = "";
}

public static class DiskHealthCheck
{
    /// <summary>Stabiler Schlüssel je Platte: die Seriennummer; fehlt sie (manche USB-Gehäuse),
    /// Modell + Größe. Der Buchstabe bleibt außen – der wechselt.</summary>
    public static string Key(PhysicalDiskHealth d)
        => (d.Serial.Trim().Length > 0 ? d.Serial.Trim() : d.Model.Trim() + "#" + d.Size).ToUpperInvariant();

    /// <summary>Wertung einer Platte. <paramref name="isBackup"/> – trägt diese Platte einen der
    /// Backup-Jobs? Die Grenzwerte sind eingebaute Vorgaben, keine einstellbaren Werte.</summary>
    public static DiskHealthEntry Evaluate(PhysicalDiskHealth d, bool isBackup, DateTime nowUtc)
    {
        var e = new DiskHealthEntry
        {
            Key = Key(d),
            Name = d.Model.Trim().Length > 0 ? d.Model.Trim() : "Platte " + d.Number,
            Size = d.Size,
            IsSystem = d.IsSystem,
            IsBackup = isBackup,
            Kind = string.Join(" · ", new[] { d.Media, d.Bus == "USB" ? "USB (extern)" : d.Bus.Length > 0 ? d.Bus + " (intern)" : "" }.Where(x => x.Length > 0)),
            Drives = string.Join(" ", d.Drives),
            Temperature = d.Temperature is > 0 and < 120 ? d.Temperature : null,
            Wear = d.Wear is >= 0 and <= 100 ? d.Wear : null,
            PowerOnHours = d.PowerOnHours is > 0 ? d.PowerOnHours : null,
            ReadErrors = d.ReadErrors,
            WriteErrors = d.WriteErrors,
            CheckedUtc = nowUtc,
            SeenUtc = nowUtc,
            Present = true
        };
        var bad = new List<string>();
        var warn = new List<string>();
        var status = string.Join(",", d.Status).ToLowerInvariant();
        if (d.PredictFailure == true || status.Contains("predictive")) bad.Add("Die Platte selbst meldet: Ausfall droht (SMART)");
        if (d.Health.Equals("Unhealthy", StringComparison.OrdinalIgnoreCase)) bad.Add("Windows stuft die Platte als fehlerhaft ein");
        if (status.Contains("failed") || status.Contains("lost communication")) bad.Add("Die Platte arbeitet nicht mehr richtig");
        // A Windows warning is not added once a failure is already known, so the report does not
        // list a weaker form of the same finding.
        if (d.Health.Equals("Warning", StringComparison.OrdinalIgnoreCase) && bad.Count == 0) warn.Add("Windows meldet eine Warnung für die Platte");
        if (status.Contains("degraded") && bad.Count == 0) warn.Add("Die Platte arbeitet eingeschränkt");
        if (e.Wear is >= 95) bad.Add($"Die SSD ist zu {e.Wear} % abgenutzt");
        else if (e.Wear is >= 80) warn.Add($"Die SSD ist zu {e.Wear} % abgenutzt");
        // One to 49 uncorrectable errors is a warning; 50 or more counts as bad.
        if (e.ReadErrors is > 0) (e.ReadErrors >= 50 ? bad : warn).Add($"{e.ReadErrors} nicht behebbare Lesefehler");
        if (e.WriteErrors is > 0) (e.WriteErrors >= 50 ? bad : warn).Add($"{e.WriteErrors} nicht behebbare Schreibfehler");
        // The hot threshold is 75 °C for SSD or NVMe and 60 °C otherwise; bad starts 8 °C higher,
        // at 83 or 68 °C.
        int hot = d.Media == "SSD" || d.Bus == "NVMe" ? 75 : 60;   // SSDs vertragen mehr Wärme als Festplatten
        if (e.Temperature is int t)
        {
            if (t >= hot + 8) bad.Add($"Sehr heiß: {t} °C");
            else if (t >= hot) warn.Add($"Warm: {t} °C");
        }
        // Bad reasons come before warnings so the summary text leads with the most serious
        // finding.
        e.Reasons = bad.Concat(warn).ToList();
        // Without any readable value the level is "unknown", not "ok", so a disk with no data is
        // never shown as healthy.
        bool gotData = d.Health.Length > 0 && !d.Health.Equals("Unknown", StringComparison.OrdinalIgnoreCase)
            || d.PredictFailure != null || e.Temperature != null || e.Wear != null || e.ReadErrors != null;
        e.Level = bad.Count > 0 ? "bad" : warn.Count > 0 ? "warn" : gotData ? "ok" : "unknown";
        e.Text = e.Level switch
        {
            "bad" => $"{(e.IsBackup ? "Backup-Platte" : !e.IsSystem ? "Platte" : "Systemplatte")} wird bald kaputt gehen – bitte zeitnah tauschen. {string.Join(" · ", e.Reasons)}.",
            "warn" => "Bitte im Auge behalten: " + string.Join(" · ", e.Reasons) + ".",
            "ok" => "In Ordnung.",
            _ => "Die Gesundheitswerte lassen sich nicht auslesen (bei manchen USB-Gehäusen normal)."
        };
        return e;
    }

    /// <summary>Alten und neuen Bericht zusammenführen: die jetzt gesehenen Platten zuerst; Backup-
    /// und USB-Platten, die gerade nicht da sind, bleiben bis 60 Tage vermerkt.</summary>
    public static List<DiskHealthEntry> Merge(List<DiskHealthEntry> old, List<DiskHealthEntry> now, DateTime nowUtc)
    {
        var merged = new List<DiskHealthEntry>(now);
        foreach (var o in old)
            if (!merged.Any(n => n.Key == o.Key) && (o.IsBackup || o.Kind.Contains("USB")) && (nowUtc - o.SeenUtc).TotalDays <= 60)
            {
                // This changes the old entry itself rather than a copy.
                o.Present = false;
                merged.Add(o);
            }
        // Sort order is system disks first, then backup disks, then by name.
        return merged.OrderByDescending(x => x.IsSystem).ThenByDescending(x => x.IsBackup).ThenBy(x => x.Name).ToList();
    }

    /// <summary>Benachrichtigt wird eine neue oder verschlechterte Platte – nicht jeden Tag erneut
    /// dieselben Meldungen.</summary>
    public static List<DiskHealthEntry> ToNotify(DiskHealthState st)
    {
        static int Rank(string l) => l == "bad" ? 2 : l == "warn" ? 1 : 0;
        var fire = new List<DiskHealthEntry>();
        foreach (var d in st.Disks.Where(x => x.Present))
        {
            // A disk never reported before counts as previously "ok", so a first "warn" or "bad"
            // triggers a notice.
            string prev = st.Notified.TryGetValue(d.Key, out var x) ? x : "ok";
            if (Rank(d.Level) > Rank(prev)) fire.Add(d);
            // An "unknown" reading keeps the last stored level, so a disk briefly unreadable and
            // then still bad is not announced again; an improvement lowers the stored level, so a
            // later worsening reports again.
            if (d.Level != "unknown") st.Notified[d.Key] = d.Level;
        }
        return fire;
    }
}
