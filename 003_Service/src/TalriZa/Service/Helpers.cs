using System.Runtime.InteropServices;
using System.Security.Cryptography;
using TalriZa.Core;

namespace TalriZa.Service;

/// <summary>Programm-Passwort: PBKDF2 (SHA-256) mit Salz, gespeichert als „pbkdf2$Runden$Salz$Hash“.</summary>
public static class PasswordHash
{
    /// <summary>
    /// Only new hashes use this. Verify reads the round count from the stored string, so existing
    /// hashes keep verifying after it changes.
    /// </summary>
    private const int Rounds = 200_000;

    public static string Create(string password)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        // A 16-byte random salt and a 32-byte SHA-256 output, both stored as Base64 next to the
        // round count.
        var hash = Rfc2898DeriveBytes.Pbkdf2(password, salt, Rounds, HashAlgorithmName.SHA256, 32);
        return $"pbkdf2${Rounds}${Convert.ToBase64String(salt)}${Convert.ToBase64String(hash)}";
    }

    public static bool Verify(string password, string hash)
    {
        var p = hash.Split('$');
        if (p.Length != 4 || p[0] != "pbkdf2" || !int.TryParse(p[1], out var rounds)) return false;
        // The stored hash length decides how many bytes are derived, so both sides of the
        // comparison are the same length.
        var want = Convert.FromBase64String(p[3]);
        var got = Rfc2898DeriveBytes.Pbkdf2(password, Convert.FromBase64String(p[2]), rounds, HashAlgorithmName.SHA256, want.Length);
        // The comparison takes constant time, so its duration does not reveal how many leading
        // bytes matched.
        return CryptographicOperations.FixedTimeEquals(got, want);
    }
}

public static class MailTemplates
{
    /// <summary>Ergebnis eines Laufs als deutsches Wort (Protokoll-Export).</summary>
    public static string StatusText(RunStatus s) => s switch
    {
        RunStatus.Running => "Läuft",
        RunStatus.Success => "Erfolgreich",
        RunStatus.Warning => "Mit Warnungen",
        RunStatus.Error => "Fehlgeschlagen",
        RunStatus.Alarm => "Alarm",
        _ => "Abgebrochen"
    };
}

public static class PowerStatus
{
    /// <summary>Am Netzteil? Ohne Akku-Angabe (oder außerhalb von Windows) gilt: ja.</summary>
    public static bool OnAcPower() => !OperatingSystem.IsWindows() || !GetSystemPowerStatus(out var s) || s.ACLineStatus != 0;

    /// <summary>
    /// Field order and sizes must match the native struct: four bytes, then two 32-bit ints.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct SYSTEM_POWER_STATUS { public byte ACLineStatus, BatteryFlag, BatteryLifePercent, SystemStatusFlag; public int BatteryLifeTime, BatteryFullLifeTime; }

    [DllImport("kernel32.dll")]
    private static extern bool GetSystemPowerStatus(out SYSTEM_POWER_STATUS status);
}
