namespace TalriZa.Core;

/// <summary>„Nur in bestimmten Netzwerken“: WLAN nach Name, LAN nach Router (MAC) oder Name.
/// Die Art („Wlan“/„LAN“/„Lan“) zählt ohne Groß-/Kleinschreibung.</summary>
public static class NetworkRule
{
    public static bool Applies(BackupJob job) => job.Schedule.OnlyOnNetworks && job.Schedule.Networks.Count > 0;

    public static bool Allowed(ScheduleConfig s, List<CurrentNetwork> nets) =>
        nets.Any(n => s.Networks.Any(a => Matches(a, n)));

    private static bool Matches(AllowedNetwork a, CurrentNetwork n) =>
        string.Equals(a.Kind, n.Kind, StringComparison.OrdinalIgnoreCase)
        && (IsLan(a.Kind) && a.Id.Length > 0 ? string.Equals(a.Id, n.Id, StringComparison.OrdinalIgnoreCase) : a.Name == n.Name);

    private static bool IsLan(string kind) => kind.Equals("lan", StringComparison.OrdinalIgnoreCase);

    private static string Text(string kind, string name, string id) =>
        (IsLan(kind) ? "LAN" : "WLAN") + " „" + (name.Length > 0 ? name : id.Length > 0 ? "Router " + id : "ohne Namen") + "“";

    /// <summary>Die erlaubten Netze, zu lesen nach „im“: WLAN „Büro“ oder im LAN „Firma“.</summary>
    public static string DescribeList(ScheduleConfig s) => string.Join(" oder im ", s.Networks.Select(a => Text(a.Kind, a.Name, a.Id)));

    /// <summary>Die gerade verbundenen Netze.</summary>
    public static string DescribeNow(List<CurrentNetwork> nets) =>
        nets.Count == 0 ? "kein Netzwerk" : string.Join(", ", nets.Select(n => Text(n.Kind, n.Name, n.Id)));

    /// <summary>Liste aufräumen: Art vereinheitlichen, Leerzeichen weg, leere und doppelte Einträge raus.</summary>
    public static void Clean(ScheduleConfig s)
    {
        s.Networks = (s.Networks ?? new()).Select(a => new AllowedNetwork { Kind = IsLan(a.Kind?.Trim() ?? "") ? "LAN" : "Wlan", Name = a.Name?.Trim() ?? "", Id = a.Id?.Trim() ?? "" })
            .Where(a => a.Name.Length > 0 || a.Id.Length > 0)
            .DistinctBy(a => (a.Kind, a.Name, a.Id.ToUpperInvariant())).ToList();
    }
}
