using System.Net.Http.Json;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Renci.SshNet;

namespace TalriZa.Core;

/// <summary>Ergebnis der Ransomware-Erkennung innerhalb eines Laufs.</summary>
public sealed class RansomwareFinding
{
    public bool Triggered { get; set; }
    public string Summary { get; set; } = "";
    public List<string> Reasons { get; set; } = new();
    public List<string> SuspiciousFiles { get; set; } = new();
}

/// <summary>Lockvogel-Dateien in den Quellen; werden sie verändert, umbenannt oder gelöscht, deutet das auf Ransomware hin.</summary>
public static class Honeypots
{
    public const string NamePattern = "~dalnozo-*";

    /// <summary>
    /// The "!" and "zzzz" parts order the decoys among themselves; all of them sort after names
    /// that start with a letter.
    /// </summary>
    static readonly string[] Names = { "~dalnozo-!0000-Kontouebersicht.xlsx", "~dalnozo-!0001-Rechnungen-2026.docx", "~dalnozo-zzzz-Vertraege.pdf" };

    /// <summary>
    /// The content is deterministic, and Check compares bytes against it. Editing this text makes
    /// every decoy already on disk report as changed.
    /// </summary>
    static byte[] ContentFor(string name)
    {
        var sb = new StringBuilder();
        sb.AppendLine("DALNOZO-Backup Schutzdatei. Bitte nicht loeschen oder veraendern.");
        sb.AppendLine("Diese Datei hilft, Ransomware fruehzeitig zu erkennen.");
        // 200 repetitive ASCII lines keep the entropy low, like ordinary text.
        for (var i = 0; i < 200; i++) sb.AppendLine($"Zeile {i:0000} {name}");
        return Encoding.ASCII.GetBytes(sb.ToString());
    }

    /// <summary>Legt fehlende Schutzdateien an und verbirgt sie; bestehende bleiben unangetastet.</summary>
    public static void Ensure(IEnumerable<string> sourceRoots, Action<string> log)
    {
        foreach (var root in sourceRoots)
        {
            if (!Directory.Exists(root)) continue;
            foreach (var f in Names)
            {
                var path = Path.Combine(root, f);
                try
                {
                    // Existing decoys are never rewritten, so a tampered decoy stays tampered
                    // until Check sees it.
                    if (File.Exists(path)) continue;
                    File.WriteAllBytes(path, ContentFor(f));
                    // The ReadOnly attribute is set only after the write, because writing to a
                    // read-only file would fail.
                    File.SetAttributes(path, FileAttributes.ReadOnly | FileAttributes.Hidden | FileAttributes.System);
                }
                catch (Exception ex) { log("Schutzdatei konnte nicht angelegt werden in " + root + ": " + ex.Message); }
            }
        }
    }

    /// <summary>Prüft die Schutzdateien; liefert die Dateien, die sich geändert haben oder verschwunden sind (nur in Quellen, in denen die Anlage schon bestand).</summary>
    public static List<string> Check(IEnumerable<string> sourceRoots)
    {
        var problems = new List<string>();
        foreach (var root in sourceRoots)
        {
            if (!Directory.Exists(root)) continue;
            // Anlage erst nach dem ersten Schutzdatei-Lauf: vorher nicht melden.
            var anyDecoyPresent = Names.Any(n => File.Exists(Path.Combine(root, n)));
            foreach (var f in Names)
            {
                var path = Path.Combine(root, f);
                try
                {
                    // A missing decoy counts only when at least one other decoy still exists in
                    // this root.
                    if (!File.Exists(path)) { if (anyDecoyPresent) problems.Add(path + " (fehlt)"); continue; }
                    if (!File.ReadAllBytes(path).AsSpan().SequenceEqual(ContentFor(f))) problems.Add(path + " (verändert)");
                }
                catch (IOException) { /* nicht lesbar – anderes Programm hält sie */ }
                catch (UnauthorizedAccessException) { }
            }
            // Umbenannte Schutzdateien (Erpresser benennen oft alles um).
            try
            {
                // The pattern needs two dots, so it matches names with an appended extension, such
                // as "…Vertraege.pdf.locked".
                foreach (var f in Directory.EnumerateFiles(root, "~dalnozo-*.*.*"))
                    if (!Names.Contains(Path.GetFileName(f))) problems.Add(f + " (umbenannt)");
            }
            catch { }
        }
        return problems;
    }
}

/// <summary>
/// Erkennt Ransomware auf Dateiebene: nur Dateien lesen, die sich ohnehin ändern,
/// plus Stichproben vorhandener Dateien. Kein Eingriff – reine Beobachtung.
/// </summary>
public static class RansomwareGuard
{
    static readonly HashSet<string> RansomExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".locked", ".lock", ".encrypted", ".enc", ".crypt", ".crypted", ".crypto", ".cry", ".cerber", ".locky", ".wncry", ".wcry",
        ".wnry", ".ryuk", ".ryk", ".conti", ".lockbit", ".akira", ".basta", ".royal", ".clop", ".blackcat", ".alphv", ".hive",
        ".djvu", ".stop", ".phobos", ".dharma", ".makop", ".medusa", ".play", ".rhysida", ".8base", ".cuba", ".babuk", ".maze",
        ".egregor", ".sodinokibi", ".revil", ".nefilim", ".pays", ".kraken", ".zepto", ".odin", ".thor", ".aesir",
        ".zzzzz", ".micro", ".vvv", ".ccc", ".xyz", ".ecc", ".exx", ".ezz", ".abc", ".aaa", ".zzz", ".ttt", ".rrk", ".r5a", ".fun", ".kkk", ".btc", ".gws", ".pzdc", ".good", ".encrypt", ".cryptolocker", ".darkness", ".nochance", ".oops", ".payrms", ".paym", ".pay", ".ransom",
    };
    static readonly string[] RansomNoteHints = { "decrypt", "restore_files", "restore-my-files", "restore_my_files", "how_to_recover", "how-to-recover",
        "how_to_restore", "readme_for_decrypt", "recover_files", "recovery_instructions", "files_encrypted", "your_files", "ransom", "unlock_files",
        "help_decrypt", "read_me_now", "!!!_read", "!!!read" };
    static readonly HashSet<string> RansomNoteNames = new(StringComparer.OrdinalIgnoreCase)
    { "_readme.txt", "!!!readme!!!.txt", "!!! readme !!!.txt", "read_me.txt", "!readme!.txt" };
    static readonly HashSet<string> HighEntropyByNature = new(StringComparer.OrdinalIgnoreCase)
    { ".zip", ".7z", ".rar", ".gz", ".xz", ".bz2", ".jpg", ".jpeg", ".png", ".gif", ".webp", ".heic", ".mp3", ".mp4", ".mkv",
      ".mov", ".avi", ".m4a", ".aac", ".ogg", ".flac", ".pdf", ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".jar", ".apk", ".cab",
      ".msi", ".iso", ".vhd", ".vhdx", ".pst", ".ost", ".enc", ".gpg", ".kdbx" };

    public sealed record Change(SourceFile File, FileEntry? Previous, double NewEntropy);

    /// <summary>Stichprobe: Entropie der ersten 64 KB einer Datei in Bit pro Byte; -1, wenn sie nicht lesbar ist.</summary>
    public static double SampleEntropy(string path)
    {
        try
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            var buf = new byte[65536];
            // A single Read may return fewer than 64 KB. Entropy is computed over what was read,
            // and an empty file yields 0.
            var n = fs.Read(buf, 0, buf.Length);
            return Entropy(buf.AsSpan(0, n));
        }
        catch { return -1; }
    }

    /// <summary>Shannon-Entropie in Bit pro Byte (0..8). Verschlüsselt nahezu 8, Text ist deutlich niedriger.</summary>
    public static double Entropy(ReadOnlySpan<byte> data)
    {
        // Empty input returns 0, which avoids dividing by zero below.
        if (data.Length == 0) return 0;
        Span<int> counts = stackalloc int[256];
        foreach (var b in data) counts[b]++;
        double entropy = 0, len = data.Length;
        foreach (var count in counts)
        {
            if (count == 0) continue;
            var p = count / len;
            // Example: two byte values at 50% each give 1 bit. All 256 values equally often give
            // 8.
            entropy -= p * Math.Log2(p);
        }
        return entropy;
    }

    /// <summary>
    /// Bewertet die Änderungen des Laufs. Schwellen gelten bewusst erst ab mehreren
    /// Auffälligkeiten, damit z. B. eine Office-Datei oder eine neue .zip allein
    /// keinen Alarm auslöst.
    /// </summary>
    public static RansomwareFinding Evaluate(
        IReadOnlyList<Change> changes, int deletedCount, int totalKnown,
        List<string> honeypotProblems, int sensitivity)
    {
        var finding = new RansomwareFinding();
        // Only 1 and 3 are special. Any other value, including 0 or out-of-range numbers, uses the
        // default thresholds.
        var (entropyMin, fraction, extMin) = sensitivity switch
        {
            1 => (25, 0.40, 10),     // unscheinbar
            3 => (4, 0.10, 2),       // streng
            _ => (10, 0.20, 3),      // verdächtig (Standard)
        };

        // Schutzdateien: stärkstes Signal
        if (honeypotProblems.Count > 0)
        {
            finding.Triggered = true;
            finding.Reasons.Add("Schutzdateien wurden verändert: " + string.Join(", ", honeypotProblems.Take(3).Select(Path.GetFileName)));
            finding.SuspiciousFiles.AddRange(honeypotProblems.Take(10));
        }

        // Bekannte Ransomware-Endungen
        var byExt = changes.Where(c => RansomExtensions.Contains(Path.GetExtension(c.File.Key))).ToList();
        if (byExt.Count >= extMin)
        {
            finding.Triggered = true;
            finding.Reasons.Add($"{byExt.Count} Dateien mit typischen Ransomware-Endungen (z. B. {Path.GetExtension(byExt[0].File.Key)})");
            finding.SuspiciousFiles.AddRange(byExt.Take(10).Select(c => c.File.OriginalPath));
        }

        // Übliche Erpresser-Nachrichten, aber nur zusammen mit anderen Anzeichen
        var notes = totalKnown == 0
            ? new List<Change>()
            : changes.Where(c => c.Previous == null && LooksLikeRansomNote(c.File.Key)).ToList();
        // A single note needs at least one ransom-extension file alongside it. Without that, three
        // notes are required.
        if (notes.Count > 0 && (byExt.Count > 0 || notes.Count >= 3))
        {
            finding.Triggered = true;
            finding.Reasons.Add("Erpresser-Nachricht gefunden: " + Path.GetFileName(notes[0].File.Key));
            finding.SuspiciousFiles.AddRange(notes.Take(5).Select(c => c.File.OriginalPath));
        }

        // Bekannte Datei plötzlich hochentropisch, obwohl sie vorher es nicht war
        var changedFiles = changes.Where(c => c.Previous != null).ToList();
        // A previous entropy of -1 (unreadable) is excluded. Example: a .txt going from 4.5 to 7.9
        // counts, while a .zip never does.
        var flipped = changedFiles.Where(c => c.Previous!.Entropy >= 0 && c.Previous.Entropy < 6.0
                                              && c.NewEntropy > 7.6
                                              && !HighEntropyByNature.Contains(Path.GetExtension(c.File.Key))).ToList();
        // Both limits must hold. Example at default: 50 changed files need 10 flipped (max of 10
        // and 50×0.2). 200 changed files need 40.
        if (flipped.Count >= entropyMin && flipped.Count >= Math.Max(1, changedFiles.Count * fraction))
        {
            finding.Triggered = true;
            finding.Reasons.Add($"{flipped.Count} von {changedFiles.Count} geänderten Dateien sehen plötzlich verschlüsselt aus");
            finding.SuspiciousFiles.AddRange(flipped.Take(10).Select(c => c.File.OriginalPath));
        }

        // Viele verschwundene + ähnlich viele neue: klassisches Umbenennen beim Verschlüsseln
        var dminAbs = sensitivity == 3 ? 50 : sensitivity == 1 ? 500 : 150;
        // Example at default: with 1000 known files, 600 deleted passes (≥150 and >500). Added
        // files must then exceed 300.
        if (totalKnown > 0 && deletedCount >= dminAbs && deletedCount > (totalKnown * 0.5))
        {
            var added = changes.Count(c => c.Previous == null);
            if (added > deletedCount * 0.5)
            {
                finding.Triggered = true;
                finding.Reasons.Add($"{deletedCount} Dateien verschwunden und ähnlich viele neue aufgetaucht (typisches Umbenennen beim Verschlüsseln)");
            }
        }

        if (finding.Triggered) finding.Summary = "Verdacht auf Ransomware: " + string.Join("; ", finding.Reasons);
        return finding;
    }

    static bool LooksLikeRansomNote(string key)
    {
        var name = Path.GetFileName(key).ToLowerInvariant();
        var ext = Path.GetExtension(name);
        // Only these text-like extensions can count as notes, so "decrypt.exe" is never one.
        if (ext is not (".txt" or ".html" or ".htm" or ".hta" or ".url" or ".rtf")) return false;
        if (RansomNoteNames.Contains(name)) return true;
        return RansomNoteHints.Any(h => name.Contains(h));
    }

    public static string Sha256(string path)
    {
        // The 1 MB buffer and shared access let hashing run while other programs keep the file
        // open.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1024 * 1024);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs));
    }
}
