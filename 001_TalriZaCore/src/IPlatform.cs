namespace TalriZa.Core;

/// <summary>
/// Was der Kern vom Betriebssystem braucht: Windows im Dienst (WindowsPlatform), sonst BasicPlatform.
/// </summary>
public interface IPlatform
{
    string MachineName { get; }
    string? HardwareId { get; }
    string? MachineKey { get; }
    string ProtectSecret(string plain);
    string UnprotectSecret(string protectedValue);
    /// <summary>Hält den PC wach, bis das Ergebnis freigegeben wird.</summary>
    IDisposable PreventSleep();
    /// <summary>Wirft Win32Exception; NativeErrorCode 1219 = andere Anmeldedaten für denselben Server.</summary>
    void ConnectShare(string share, string user, string? password);
    void DisconnectShare(string share);
    IShadowCopy? CreateShadowCopy(string path, Action<string> log);
    /// <summary>Rechte am Zielordner so setzen, dass normale Benutzer ihn nicht ändern können.</summary>
    void HardenTargetFolder(string root, Action<string> log);
    bool EjectVolume(string drive, out string error);
    List<DiskInfo> ListDisks();
    DiskImagingSession OpenDiskForImaging(int diskNumber, Action<string> log);
    string? ReadMarker(string name);
    void WriteMarker(string name, string value);
    /// <summary>"" = kein gemeinsamer Desktop.</summary>
    string CommonDesktop { get; }
    /// <summary>"" = in Ordnung, sonst Fehlertext.</summary>
    string CreateShortcut(string link, string exe, string args, string icon, string description);
    List<DalnozoTransferInstall> FindDalnozoTransfer();
    List<CurrentNetwork> CurrentNetworks();
    DateTime BootUtc { get; }
    /// <summary>Wache Zeit seit dem Start, ohne Schlaf.</summary>
    long AwakeMilliseconds { get; }
    /// <summary>"" oder ein Warnhinweis.</summary>
    string EnsureWakeTimersAllowed();
    /// <summary>null löscht den Wecker; "" = in Ordnung, sonst Fehlertext.</summary>
    string SetWakeTimer(DateTime? utc);
    /// <summary>"sleep", "hibernate" oder "shutdown" → Meldung.</summary>
    string PowerAction(string action);
    List<PhysicalDiskHealth> ReadDiskHealth();
    /// <summary>Wer über die lokale TCP-Verbindung remotePort → localPort anfragt.</summary>
    ApiCaller Caller(int remotePort, int localPort);
}

/// <summary>Schattenkopie eines Laufwerks; Dispose löscht sie.</summary>
public interface IShadowCopy : IDisposable
{
    /// <summary>Geräte-Pfad der Schattenkopie (zum rohen Lesen).</summary>
    string Device { get; }
    /// <summary>Originalpfad → derselbe Pfad in der Schattenkopie.</summary>
    string Translate(string path);
}

/// <summary>Ein aktuell verbundenes Netzwerk.</summary>
public sealed class CurrentNetwork
{
    /// <summary>"Lan" oder "Wlan".</summary>
    public string Kind { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>LAN: MAC-Adresse des Routers.</summary>
    public string Id { get; set; } = "";
    public string Adapter { get; set; } = "";
}
