namespace TalriZa.Core;

/// Entscheidet, ob ein Update so installiert werden darf.
/// Die Funktionen nehmen nur ausgelesene Texte entgegen, damit sie ohne Signaturdatei testbar bleiben.
public static class UpdateSignature
{
    /// Im Build fest eingetragener Herausgeber der Updates; leer = keiner (dann gilt der festgehaltene bzw. der der eigenen Dateien).
    public const string ExpectedSubject = "";

    /// Dateiname des Dienstes (Assembly „TalriZaService“) im Programmordner.
    public const string ServiceExeName = "TalriZaService.exe";

    /// <returns>
    /// <c>ok</c> heißt: installieren erlaubt.
    /// <c>learn</c> heißt: signiert, aber ohne erwarteten Herausgeber zum Vergleich.
    /// <c>err</c> ist bei nicht ok die Meldung, sonst ggf. ein Hinweis.
    /// </returns>
    public static (bool ok, bool learn, string err) Decide(bool signed, string subject,
        string expected)
    {
        // When an expected subject is set, both the signature and the subject must match.
        if (expected.Length > 0)
        {
            if (!signed) return (false, false, "Das Update ist nicht gültig signiert. Aus Sicherheitsgründen wurde es nicht installiert.");
            if (!Same(subject, expected)) return (false, false,
                $"Das Update ist von einem anderen Herausgeber signiert („{Short(subject)}“ statt „{Short(expected)}“). Aus Sicherheitsgründen wurde es nicht installiert.");
            return (true, false, "");
        }
        // Without an expected subject, ok is always true. learn is only set when the update is
        // signed and the subject is not empty.
        if (signed && subject.Length > 0) return (true, true, "");
        return (true, false, "Hinweis: Das Update ist nicht signiert.");
    }

    /// Vergleich der Subject-Teile ohne Rücksicht auf Groß/Kleinschreibung und Leerzeichen um die Kommas.
    public static bool Same(string a, string b)
        => Norm(a) == Norm(b);

    private static string Norm(string s)
        => string.Join(",", s.Split(',').Select(p => p.Trim()).Where(p => p.Length > 0)).ToUpperInvariant();

    public static string Short(string subject)
    {
        foreach (var part in subject.Split(','))
        {
            var p = part.Trim();
            // Returns the CN value without quotes. Without a CN, the whole subject is returned.
            if (p.StartsWith("CN=", StringComparison.OrdinalIgnoreCase)) return p[3..].Trim('"');
        }
        return subject;
    }
}
