/*
 * Classifies exceptions for the backup run. IsConnectionProblem walks the InnerException chain,
 * including single-item AggregateExceptions, looking for network or share failures. Explain turns
 * one exception into a (code, reason, fix) triple for log and status display, and hands
 * WebExceptions to ExplainWeb for FTP status and connection-state mapping. Several codes produced
 * here ("DNS", "VERBINDUNG", "ZEIT", "NETZ", "NETZ-404") also appear in IsConnectionProblem's
 * BackupException list, so an exception carrying one of them is recognized again as a network
 * problem.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Authentication;

namespace TalriZa.Core;

/// <summary>
/// Übersetzt .NET-Ausnahmen in Fehlercode + Klartext
/// und in das, was einfache Leute tun können.
/// </summary>
public static class ErrorExplainer
{
    /// <summary>
    /// Sieht der Fehler wie ein Netzwerkproblem aus? Die Muster decken FTP/WebDAV/SSH
    /// ebenso ab wie SMB- und Laufwerksfehler.
    /// </summary>
    public static bool IsConnectionProblem(Exception ex)
    {
        // Checks the exception and then each InnerException in turn; the first match returns true,
        // and running off the end of the chain gives false.
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            // A cancellation is not a network problem by itself, but what it wraps might be, so
            // the walk continues to its inner exception.
            if (e is OperationCanceledException) continue;
            // Recurses and returns that result directly; an AggregateException with several inners
            // is not fanned out, and the walk follows only its InnerException.
            if (e is AggregateException ag && ag.InnerExceptions.Count == 1)
                return IsConnectionProblem(ag.InnerExceptions[0]);

            if (e is BackupException be) // bereits eingedeutschte Codes
            {
                if (be.Code is "NETZ-404" or "NETZ" or "ZEIT" or "NICHT-VERBUNDEN"
                    or "SERVER" or "SPEICHER-NETZ" or "STORAGEBOX" or "VERBINDUNG"
                    or "UPLOAD-UNVOLLSTAENDIG" or "DNS")
                    return true;
                // A BackupException with any other code is not decisive; the walk moves on to
                // whatever it wraps.
                continue; // andere BackupException: ihr eigener InnerException beschreibt es besser
            }
            // These types count as network problems regardless of their details.
            if (e is SocketException or TimeoutException or HttpRequestException) return true;
            if (e is WebException we)
            {
                // These transport-level states always count as network problems.
                switch (we.Status)
                {
                    case WebExceptionStatus.NameResolutionFailure:
                    case WebExceptionStatus.ConnectFailure:
                    case WebExceptionStatus.ReceiveFailure:
                    case WebExceptionStatus.SendFailure:
                    case WebExceptionStatus.PipelineFailure:
                    case WebExceptionStatus.ConnectionClosed:
                    case WebExceptionStatus.KeepAliveFailure:
                    case WebExceptionStatus.Timeout:
                        return true;
                }
                if (we.Response is FtpWebResponse fr)
                {
                    int fc = (int)fr.StatusCode;
                    // By pattern precedence this reads as 0 or 421 or (425 through 426); any other
                    // FTP reply code falls through to the checks below and then to the inner
                    // exception.
                    if (fc is 0 or 421 or >= 425 and <= 426) return true; // Dienst/Verb.-Ende
                }
                else if (we.Status is not (WebExceptionStatus.TrustFailure
                         or WebExceptionStatus.SecureChannelFailure))
                    return true; // nicht-FTP-WebException ohne TLS-Ursache = Netz
            }
            string name = e.GetType().FullName ?? "";
            // Matched by type name, so no compile-time reference to Renci.SshNet is needed; only
            // its types whose names contain "Connection" or "Timeout" count.
            if (name.StartsWith("Renci.SshNet", StringComparison.Ordinal)
                && (name.Contains("Connection") || name.Contains("Timeout"))) return true;
            // Laufwerks-/Netzlaufwerk-Fehler
            if (e is IOException)
            {
                // The low 16 bits of a Win32-based HResult are the Win32 error code; for example
                // 0x80070035 gives 0x35 = 53, which Explain also maps to "NETZ-404".
                int c = e.HResult & 0xFFFF;
                if (c is 53 or 59 or 64 or 67 or 109 or 121 or 1231 or 1232 or 1236) return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Exceptions that already carry their own meaning (BackupException, cancellation, a single
    /// wrapped exception) are resolved first, before any HResult is looked at.
    /// </summary>
    public static (string code, string reason, string fix) Explain(Exception ex)
    {
        switch (ex)
        {
            case BackupException be:
                return (be.Code, be.Reason, be.Fix);
            case OperationCanceledException:
                return ("ABBRUCH", "Das Backup wurde abgebrochen.", "Bei Bedarf einfach erneut starten.");
            // Unwraps only an AggregateException with exactly one inner; one with several falls to
            // "UNBEKANNT" with its combined message.
            case AggregateException ag when ag.InnerExceptions.Count == 1:
                return Explain(ag.InnerExceptions[0]);
        }

        // Computed once and used only by the IOException branch below, with the same Win32
        // extraction as in IsConnectionProblem.
        int hr = ex.HResult & 0xFFFF; // Win32-Fehlercode
        switch (ex)
        {
            case UnauthorizedAccessException:
                return ("RECHTE", "Zugriff verweigert: " + ex.Message,
                    "Prüfe, ob das Dienstkonto „biubackup-svc\" Lese-Rechte auf die Quelle und Schreib-Rechte auf das Ziel hat.");
            // DirectoryNotFoundException, FileNotFoundException and PathTooLongException derive
            // from IOException, so they must come before the general IOException case to keep
            // their own codes.
            case DirectoryNotFoundException:
                return ("ORDNER-404", "Ein Ordner wurde nicht gefunden: " + ex.Message,
                    "Prüfe, ob der Quellordner noch existiert bzw. das Ziel erreichbar ist.");
            // Uses FileName rather than Message, so the reason shows only the path, which may be
            // null.
            case FileNotFoundException fe:
                return ("DATEI-404", "Eine Datei wurde nicht gefunden: " + fe.FileName,
                    "Die Datei wurde vermutlich während des Backups gelöscht. Beim nächsten Lauf ist das erledigt.");
            case PathTooLongException:
                return ("PFAD-LANG", "Ein Dateipfad ist zu lang.", "Ordner- oder Dateinamen kürzen.");
            case WebException we:
                return ExplainWeb(we);
            case AuthenticationException:
                return ("TLS", "Die verschlüsselte Verbindung konnte nicht aufgebaut werden (Zertifikat ungültig oder nicht vertrauenswürdig).",
                    "Server-Adresse prüfen. Bei eigenem Zertifikat dieses in Windows als vertrauenswürdig hinterlegen.");
            case SocketException se:
                return ("NETZ", "Netzwerkfehler: " + se.Message,
                    "Netzwerkverbindung und Server-Adresse prüfen. Ist der Server eingeschaltet und erreichbar?");
            case IOException:
                // Any code not listed below ends in "EA-FEHLER" with the original message.
                switch (hr)
                {
                    case 112: // ERROR_DISK_FULL
                    case 39:  // ERROR_HANDLE_DISK_FULL
                        return ("VOLL", "Das Ziel ist voll – es ist kein Speicherplatz mehr frei.",
                            "Alte Versionen früher löschen lassen (Sicherungsart › Alte Versionen aufheben) oder ein größeres Ziel verwenden.");
                    case 32: // SHARING_VIOLATION
                    case 33: // LOCK_VIOLATION
                        return ("GESPERRT", "Eine Datei war gesperrt: " + ex.Message,
                            "Programm schließen, das die Datei geöffnet hat, oder „Geöffnete Dateien mitsichern\" einschalten.");
                    case 53:  // BAD_NETPATH
                    case 67:  // BAD_NET_NAME
                    case 64:  // NETNAME_DELETED
                        return ("NETZ-404", "Der Netzwerkpfad wurde nicht gefunden.",
                            "Ist das NAS/der Server eingeschaltet und im Netz? Stimmt der Pfad (\\\\NAS\\Freigabe)?");
                    case 1326: // LOGON_FAILURE
                    // Grouped with 1326 under the same sign-in message.
                    case 1387:
                        return ("ANMELDUNG", "Anmeldung am Netzlaufwerk fehlgeschlagen (Benutzer oder Passwort falsch).",
                            "Benutzer und Passwort beim Ziel prüfen.");
                    case 21:  // NOT_READY
                        return ("NICHT-BEREIT", "Das Laufwerk ist nicht bereit.", "USB-Platte prüfen bzw. neu anstecken.");
                    default:
                        return ("EA-FEHLER", "Lese-/Schreibfehler: " + ex.Message,
                            "Ziel-Datenträger prüfen. Wiederholt sich der Fehler, könnte die Platte defekt sein.");
                }
            // Any other exception type keeps its raw message under code "UNBEKANNT".
            default:
                return ("UNBEKANNT", ex.Message, "Bitte das Protokoll an service@helpdesk.example schicken.");
        }
    }

    private static (string, string, string) ExplainWeb(WebException we)
    {
        // An FTP reply code takes precedence over the WebException status, so an FTP failure is
        // always reported by its server reply.
        if (we.Response is FtpWebResponse fr)
        {
            int code = (int)fr.StatusCode;
            switch (code)
            {
                case 530: // nicht angemeldet
                    return ("FTP-530", "Anmeldung am FTP-Server fehlgeschlagen (Benutzer oder Passwort falsch).",
                        "Zugangsdaten beim Ziel prüfen.");
                case 550: // Datei nicht gefunden / keine Rechte
                    return ("FTP-550", "Der FTP-Server hat den Zugriff verweigert: " + fr.StatusDescription?.Trim(),
                        "Rechte des FTP-Kontos prüfen (Schreiben/Umbenennen im Zielordner).");
                case 452: // nicht genug Platz
                case 552:
                    return ("FTP-VOLL", "Auf dem FTP-Server ist kein Platz mehr frei.",
                        "Speicherplatz beim Anbieter erweitern oder alte Sicherungen entfernen.");
                // The code is built from the number, so a 553 reply becomes "FTP-553" with the
                // server's trimmed description.
                default:
                    return ($"FTP-{code}", $"FTP-Fehler {code}: {fr.StatusDescription?.Trim()}",
                        "Server-Einstellungen prüfen.");
            }
        }
        // Reached for non-FTP responses or none at all; any status not listed becomes generic
        // "NETZ".
        switch (we.Status)
        {
            case WebExceptionStatus.NameResolutionFailure:
                return ("DNS", "Die Server-Adresse wurde nicht gefunden.", "Schreibweise der Adresse und Internetverbindung prüfen.");
            case WebExceptionStatus.ConnectFailure:
                return ("VERBINDUNG", "Keine Verbindung zum Server möglich.",
                    "Ist der Server erreichbar? Stimmt der Port? Blockiert eine Firewall?");
            case WebExceptionStatus.Timeout:
                return ("ZEIT", "Der Server hat nicht rechtzeitig geantwortet.", "Internetverbindung prüfen und erneut versuchen.");
            case WebExceptionStatus.TrustFailure:
            case WebExceptionStatus.SecureChannelFailure:
                return ("TLS", "Die verschlüsselte Verbindung zum Server ist fehlgeschlagen (Zertifikat).",
                    "Zertifikat des Servers prüfen oder Protokoll umstellen.");
            default:
                return ("NETZ", "Netzwerkfehler: " + we.Message, "Netzwerkverbindung prüfen.");
        }
    }
}
