namespace TalriZa.Core;

/// <summary>Restzeit als Text („noch 5 Min.“); "" ohne Schätzung.</summary>
public static class Eta
{
    public static string Text(double? remainingSeconds) =>
        remainingSeconds is { } s ? "noch " + Format.Duration(TimeSpan.FromSeconds(s)) : "";
}
