namespace TalriZa.Core;

/// <summary>
/// Ein bekannter Fehler mit Fehlercode, der in Protokoll und auf der Statusseite erscheint,
/// sowie dem, was der Anwender tun kann.
/// </summary>
public sealed class BackupException : Exception
{
    /// <summary>
    /// Code is a short key such as "NETZ"; IsConnectionProblem compares it against a fixed list.
    /// </summary>
    public string Code { get; }
    public string Reason { get; }
    /// <summary>Was der Anwender tun kann.</summary>
    public string Fix { get; }

    /// <summary>
    /// The message of the base exception is Reason, so ex.Message shows the plain text.
    /// </summary>
    public BackupException(string code, string reason, string fix = "", Exception? inner = null)
        : base(reason, inner)
    {
        Code = code;
        Reason = reason;
        Fix = fix;
    }
}

/// <summary>
/// Der Mirror-Sync wurde vom Erpressungs-Scanner (RansomwareScanner) abgebrochen – die alte
/// Sicherung bleibt unangetastet.
/// </summary>
public sealed class RansomwareSuspectedException : Exception
{
    public RansomwareFinding Finding { get; }
    public RansomwareSuspectedException(RansomwareFinding f) : base(f.Summary) => Finding = f;
}
