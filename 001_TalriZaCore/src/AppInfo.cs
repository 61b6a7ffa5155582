/*
 * Produces the build version string and compares dotted version strings by their first three
 * numeric parts.
 */
namespace TalriZa.Core;

public static class AppInfo
{
    public static readonly string Version = FormatVersion(typeof(AppInfo).Assembly.GetName().Version);
    /// <summary>
    /// Signatur-Schlüsselgeneration, die DIESER Build akzeptiert.
    /// </summary>
    public const int KeyGeneration = 1;
    /// <summary>Release-Signatur-Key (Base64).</summary>
    public const string UpdateSigner = "";

    /// <summary>
    /// A missing build part shows up as -1, so Math.Max turns it into 0. For example, 2.3 becomes
    /// "2.3.0".
    /// </summary>
    private static string FormatVersion(System.Version? v)
        => v is null ? "0.0.0" : $"{v.Major}.{v.Minor}.{Math.Max(0, v.Build)}";

    public static int Compare(string a, string b)
    {
        // Each part counts only its leading digits, and a part with none becomes 0. The result is
        // padded to three parts. For example, "1.10.2-beta" against "1.9" gives [1,10,2] against
        // [1,9,0], so the result is 1.
        static int[] P(string s) => (s ?? "").Split('.')
            .Select(x => int.TryParse(new string(x.TakeWhile(char.IsDigit).ToArray()), out var n) ? n : 0)
            .Concat(new[] { 0, 0, 0 }).Take(3).ToArray();
        var (p, q) = (P(a), P(b));
        for (int i = 0; i < 3; i++) if (p[i] != q[i]) return p[i].CompareTo(q[i]);
        return 0;
    }
}
