using System.Globalization;

namespace TalriZa.Core;

/// <summary>Menschenlesbare Größen & Zeiten (deutsch).</summary>
public static class Format
{
    private static readonly CultureInfo De = CultureInfo.GetCultureInfo("de-DE");

    public static string Bytes(long b)
    {
        string[] u = { "Bytes", "KB", "MB", "GB", "TB" };
        double v = b; int i = 0;
        while (v >= 1024 && i < u.Length - 1) { v /= 1024; i++; }
        // Sizes under 1024 stay as exact integer bytes; from 100 units up no decimal is shown, so
        // 1536 gives "1,5 KB" with the German comma and 153600 gives "150 KB". TB is the last
        // unit, so larger values keep growing in TB.
        return i == 0 ? $"{b} Bytes" : v.ToString(v >= 100 ? "0" : "0.0", De) + " " + u[i];
    }

    /// <summary>Rahmen so kurz wie wörtlich lesbar ist – die Nutzer wollten keine „1002 Min.“ sehen.</summary>
    public static string Duration(TimeSpan t)
    {
        // Anything under a minute, including zero, shows at least "1 Sek.".
        if (t.TotalSeconds < 60) return $"{Math.Max(1, (int)t.TotalSeconds)} Sek.";
        if (t.TotalMinutes < 60) return $"{(int)Math.Round(t.TotalMinutes)} Min.";
        // From one hour on the hours are truncated and the minutes are the TimeSpan component, so
        // 90 minutes gives "1 Std. 30 Min.".
        return $"{(int)t.TotalHours} Std. {t.Minutes} Min.";
    }
}
