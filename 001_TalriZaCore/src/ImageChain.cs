using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Serialization;

namespace TalriZa.Core;

// Kompakt: die Image-GUID/Passwort-Tag der letzten Full NICHT im Job-JSON (DALNOZO#10/#20),
// sondern in einem eigenen Ordner. Sie ist nur der Fallback für GUID-lose V1-Chain-Glieder
// und beim Neu-Öffnen eines laufenden Projekts.

/// <summary>Sidecar einer Image-Chain — Full + Differentials (TalriZa#49 ff.).</summary>
public sealed class ImageChain
{
    /// <summary>
    /// Chain file of the current full image; the differentials of this chain refer to it as their
    /// parent.
    /// </summary>
    public string FullFile { get; set; } = "";
    public string DataWriteGuid { get; set; } = "";   // Fallback für V1-Dateien
    public string PasswordTag { get; set; } = "";     // Fallback, "" = unverschlüsselt
    public DateTime FullCreatedUtc { get; set; }
    public long DiskSize { get; set; }
    public int SectorSize { get; set; }
    public int BlockSize { get; set; }
    public bool Encrypted { get; set; }
    public bool Zip { get; set; }
    public long FullStored { get; set; }              // Startwert der Gesamtgröße

    // Passwort-/Ziel-Signatur (DALNOZO#42): Ändert sich Passwort ODER Ziel der verschlüsselten
    // Kette, degradiert der nächste Lauf SELBST auf Full — Differentials wären mit dem neuen
    // Schlüssel unlesbar bzw. lägen am falschen Ort.
    public string TargetSig { get; set; } = "";

    private static string Dir => Path.Combine(AppPaths.CacheDir, "images");
    public static string StatePath(string jobId) => Path.Combine(Dir, jobId + ".json");
    public static string MapPath(string jobId) => Path.Combine(Dir, jobId + ".blocks");

    /// <summary>
    /// An empty or null password gives an empty tag, which marks the chain as unencrypted.
    /// Otherwise the tag is the uppercase hex of SHA-256 over prefix, GUID and password, so it is
    /// always 64 characters and changes when either the GUID or the password changes.
    /// </summary>
    public static string PasswordTagFor(string guid, string password) =>
        string.IsNullOrEmpty(password)
            ? ""
            : Convert.ToHexString(
                SHA256.HashData(Encoding.UTF8.GetBytes("dalnozo-image|" + guid + "|" + password)));

    /// <summary>
    /// Signatur des Ziels (Art, Pfad, USB-Datenträger, Host, Unterordner, Speicher, Ordnername),
    /// in Kleinbuchstaben.
    /// </summary>
    public static string TargetSigFor(BackupJob job)
    {
        var t = job.Target;
        // Fields are joined with "|" and USB disk ids with ","; a null id list counts as empty. A
        // value that itself contains a separator can make two different targets produce the same
        // signature.
        var raw = string.Join("|",
            t.Kind,
            t.Path,
            string.Join(",", t.UsbDiskIds ?? []),
            t.Host,
            t.SubFolder,
            t.StorageId,
            job.FolderName);
        // Lowercasing makes the comparison ignore case, so a path that differs only in case does
        // not force a new full.
        return raw.ToLowerInvariant();
    }
}
