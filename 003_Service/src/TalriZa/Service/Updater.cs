using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using TalriZa.Core;

namespace TalriZa.Service;

/// <summary>
/// Onlinespiegel für das Update auf eine neue Version.
///
/// Der Server stellt unter `&lt;Serveradresse&gt;/update/` bereit:
///   • `version.json` – Versionsnummer, Dateiname, Prüfsumme, Änderungen
///   • die Installationsdatei selbst
///
/// Geprüft wird die Prüfsumme (SHA-256) sowie die Authenticode-Signatur; an-
/// schließend wird die Datei im Stillen installiert („/S“). Ein Marker in den
/// Programmdaten zeigt nach dem Neustart des Dienstes an, wie es ausging.
/// </summary>
public sealed class Updater
{
  private readonly Func<Configuration> _config;

  private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromMinutes(10) };

  private string MarkerFile => Path.Combine(AppPaths.DataRoot, "update", @"update-laeuft.json");

  /// <summary>Das zuletzt vom Server gemeldete Update (null: keines vorhanden).</summary>
  public UpdateInfo? Latest { get; private set; }

  /// <summary>Zeitpunkt der letzten Überprüfung beim Server (null: noch nie).</summary>
  public DateTime? LastCheckUtc { get; private set; }

  /// <summary>Kurze Meldung zur letzten Überprüfung oder Installation.</summary>
  public string LastError { get; private set; } = "";

  public string LastResult { get; private set; } = "";

  /// <summary>Wird gerade ein Update heruntergeladen oder installiert?</summary>
  public bool Installing { get; private set; }

  public Updater(Func<Configuration> config) => _config = config;

  /// <summary>True, wenn eine höhere Version als die laufende bereitsteht.</summary>
  public bool UpdateAvailable =>
    Latest is not null && AppInfo.Compare(Latest.Version, AppInfo.Version) > 0;

  /// <summary>
  /// Wird vom Dienst belegt: Liefert zur nötigen Schlüsselgeneration eine Meldung,
  /// warum die neue Version noch gesperrt bleibt; sonst null.
  /// </summary>
  public Func<int, string?>? KeyGenBlock { get; set; }

  /// <summary>
  /// Warum die aktuelle Verschlüsselung die neue Version noch nicht öffnet (leer,
  /// wenn das Update gleich freigegeben wird).
  /// </summary>
  public string KeyBlockReason => Latest is { KeyGeneration: > 1 } l && UpdateAvailable
    ? KeyGenBlock?.Invoke(l.KeyGeneration) ?? ""
    : "";

  private Uri BaseUri()
  {
    var s = _config().Settings.Watchdog.ServerUrl;
    if (string.IsNullOrWhiteSpace(s))
      throw new BackupException("UPDATE", "Keine Server-Adresse eingetragen.");
    // The trailing slash matters: without it the relative names would replace the last path
    // segment of the server address instead of being added after it.
    return new Uri(new Uri(s), "update/");
  }

  /// <summary>
  /// Fragt beim Server die Versionsnummer ab. Liefert die Version, oder null,
  /// wenn für DALNOZO-Backup noch kein Update bereitliegt.
  /// </summary>
  public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
  {
    try
    {
      using var resp = await Http.GetAsync(
        new Uri(BaseUri(), "version.json?t=" + DateTime.UtcNow.Ticks), ct);
      LastCheckUtc = DateTime.UtcNow;
      // A 404 means no update has been published yet, not a failure: Latest is cleared and null is
      // returned without throwing.
      if (resp.StatusCode == HttpStatusCode.NotFound)
      {
        Latest = null;
        LastError = "Auf dem Server liegt noch kein Update (Ordner „update“ fehlt).";
        return null;
      }
      resp.EnsureSuccessStatusCode();

      using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
      var r = doc.RootElement;
      string S(string k) =>
        r.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String
          ? e.GetString() ?? "" : "";
      var info =
        new UpdateInfo(S("version"), S("file"), S("sha256").ToLowerInvariant(),
          r.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var sval) ? sval : 0,
          S("notes"), S("date"),
          // Generation, die zum Öffnen nötig ist (fehlend: 1 = immer offen)
          r.TryGetProperty("keyGeneration", out var kv) && kv.TryGetInt32(out var kval)
            ? Math.Max(1, kval) : 1);
      // The file name later becomes a path under the update folder, so a slash or backslash is
      // refused; 64 is the length of a SHA-256 hash written as hex digits.
      if (info.Version.Length == 0 || info.File.Length == 0
          || info.File.Contains('/') || info.File.Contains('\\')
          || info.Sha256.Length != 64)
        throw new BackupException("UPDATE", "Die Update-Beschreibung auf dem Server ist unvollständig.");

      Latest = info;
      LastError = "";
      return info;
    }
    catch (BackupException e)
    {
      LastError = e.Reason;
      throw;
    }
    // A cancellation by the caller stays a cancellation; a timeout still counts as unreachable.
    catch (Exception e) when (!ct.IsCancellationRequested)
    {
      LastError = "Der Server ist nicht erreichbar: " + e.Message;
      throw new BackupException("UPDATE", LastError,
        "Internetverbindung prüfen und später erneut versuchen.", e);
    }
  }

  /// <summary>
  /// Lädt das angebotene Update, prüft es und startet die Installation im Stillen.
  /// Der Dienst wird durch den nachfolgenden Start der neuen Version ersetzt.
  /// </summary>
  public async Task<string> InstallAsync(Action<double, string> progress, CancellationToken ct)
  {
    if (!OperatingSystem.IsWindows())
      throw new BackupException("UPDATE", "Updates können nur unter Windows installiert werden.");

    var info = await CheckAsync(ct)
      ?? throw new BackupException("UPDATE", LastError);

    if (AppInfo.Compare(info.Version, AppInfo.Version) <= 0)
      return "DALNOZO-Backup ist aktuell (Version " + AppInfo.Version + ").";

    // Verlangt die neue Version eine Schlüsselgeneration, die noch nicht
    // bereitsteht? Dann wird sie nicht installiert.
    var block = KeyBlockReason;
    if (!string.IsNullOrEmpty(block))
      throw new BackupException("UPDATE-KEY", block);

    Installing = true;
    try
    {
      var dir = Path.Combine(AppPaths.DataRoot, "update");
      Directory.CreateDirectory(dir);
      // Installers from earlier attempts are deleted first; a file that is locked is skipped and
      // does not stop the update.
      foreach (var old in Directory.GetFiles(dir, "*.exe"))
        try { File.Delete(old); } catch { }

      var file = Path.Combine(dir, info.File);
      progress(0, "Version " + info.Version + " wird heruntergeladen …");
      using (var resp = await Http.GetAsync(
        new Uri(BaseUri(), Uri.EscapeDataString(info.File)),
        HttpCompletionOption.ResponseHeadersRead, ct))
      {
        resp.EnsureSuccessStatusCode();
        // If the server sends no Content-Length, the size from version.json is used; when both are
        // unknown, no download progress is reported.
        var total = resp.Content.Headers.ContentLength ?? info.Size;
        await using var src = await resp.Content.ReadAsStreamAsync(ct);
        await using var dst = File.Create(file);
        var buf = new byte[81920];
        long done = 0; int n;
        while ((n = await src.ReadAsync(buf, ct)) > 0)
        {
          await dst.WriteAsync(buf.AsMemory(0, n), ct);
          done += n;
          if (total > 0)
            progress(Math.Min(95, done * 95.0 / total),
              "Wird heruntergeladen … " + Format.Bytes(done) + " von " + Format.Bytes(total));
        }
      }

      progress(96, "Prüfsumme wird kontrolliert …");
      string hash;
      await using (var fs = File.OpenRead(file))
        hash = Convert.ToHexString(await SHA256.HashDataAsync(fs, ct)).ToLowerInvariant();
      // Both checks must pass before anything runs: a matching hash with a wrong length still
      // fails, and the length is compared only when version.json gave a size above zero.
      if (hash != info.Sha256 || (info.Size > 0 && new FileInfo(file).Length != info.Size))
      {
        try { File.Delete(file); } catch { }
        throw new BackupException("UPDATE-PRUEFSUMME",
          "Die heruntergeladene Datei ist beschädigt (Prüfsumme stimmt nicht). Es wurde nichts installiert.",
          "Bitte später erneut versuchen.");
      }

      // Prüfung 2: trägt die Datei den erwarteten Urheber? Ist noch keiner
      // festgehalten, wird er bei Bedarf gelernt und gespeichert.
      progress(98, "Signatur wird geprüft …");
      var (valid, subject) = Authenticode.Check(file);
      var expected = ExpectedSigner();
      // Decide combines the signature result, the signer subject and the expected subject into
      // three answers: whether to proceed, whether to store this subject as the expected one, and
      // a message that is shown as an error or printed as a warning.
      var (ok, learn, warn) = UpdateSignature.Decide(valid, subject, expected);
      if (!ok)
      {
        // A file that failed the signature check is deleted, so it can never be started later by
        // mistake.
        try { File.Delete(file); } catch { }
        LastError = warn;
        throw new BackupException("UPDATE-SIGNATUR", warn,
          "Bitte TalriZa Bescheid geben (hilfe@anbieter.example · 0123 / 4567890). " +
          "DALNOZO-Backup läuft unverändert weiter.");
      }
      if (learn)
        try { Json.WriteAtomic(SignerFile, new SignerPin(subject, DateTime.UtcNow)); } catch { }
      if (warn.Length > 0)
        Console.WriteLine(warn);

      // Marker anlegen: Der neue Dienst kontrolliert seinen Start danach.
      Json.WriteAtomic(MarkerFile, new Marker(AppInfo.Version, info.Version, DateTime.UtcNow));

      progress(100, "Update wird installiert – DALNOZO-Backup startet gleich neu …");
      // Die Installationsdatei im Stillen starten.
      Process.Start(new ProcessStartInfo(file, "/S")
      {
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = dir
      });
      return "Update auf Version " + info.Version + " wird installiert. DALNOZO-Backup startet in etwa einer Minute neu.";
    }
    catch
    {
      Installing = false;
      throw;
    }
  }

  private static string SignerFile =>
    Path.Combine(AppPaths.DataRoot, "update-signer.json");

  /// <summary>
  /// Urheber, den eine Update-Datei tragen muss: zuerst der im Build eingetragene,
  /// dann der festgehaltene, sonst der der eigenen Dateien.
  /// </summary>
  private static string ExpectedSigner()
  {
    // A subject built into the program always wins, a stored subject comes second, and the
    // program's own validly signed files come last; an empty result means no signer is known.
    if (UpdateSignature.ExpectedSubject.Length > 0) return UpdateSignature.ExpectedSubject;
    try
    {
      if (File.Exists(SignerFile))
      {
        var pin = Json.Read<SignerPin>(SignerFile)?.Subject;
        if (!string.IsNullOrEmpty(pin)) return pin!;
      }
    }
    catch { }
    // Aus den eigenen, gültig signierten Dateien lernen
    foreach (var name in new[] { "DALNOZO-Backup.exe", UpdateSignature.ServiceExeName })
    {
      var path = Path.Combine(AppContext.BaseDirectory, name);
      if (!File.Exists(path)) continue;
      var (v, s) = Authenticode.Check(path);
      if (v && !string.IsNullOrEmpty(s)) return s;
    }
    return "";
  }

  /// <summary>
  /// Wird beim Start des Dienstes aufgerufen: Meldet, ob die letzte Update-
  /// Installation geklappt hat. Räumt den Marker und die heruntergeladenen
  /// Installationsdateien auf und startet das Tray-Programm.
  /// </summary>
  public string? AfterServiceStart()
  {
    try
    {
      if (!File.Exists(MarkerFile)) return null;
      var m = Json.Read<Marker>(MarkerFile);
      // The marker and leftover installers are removed before the result is judged, so an empty
      // marker is still cleared and is not reported again on the next start.
      File.Delete(MarkerFile);
      foreach (var f in Directory.GetFiles(Path.GetDirectoryName(MarkerFile)!, "*.exe"))
        try { File.Delete(f); } catch { }
      if (m is null) return null;
      // The update counts as done when the running version is at least the target one; a newer
      // version than the target also counts as success.
      var ok = AppInfo.Compare(AppInfo.Version, m.To) >= 0;
      LastResult = ok
        ? $"Update von {m.From} auf {AppInfo.Version} wurde installiert."
        : $"Das Update auf {m.To} hat nicht geklappt – es läuft weiter Version {AppInfo.Version}.";
      if (OperatingSystem.IsWindows()) UserSession.StartTray();
      return LastResult;
    }
    catch
    {
      return null;
    }
  }

  /// <summary>Merkt die Versionen für die Meldung nach dem Neustart.</summary>
  private sealed record Marker(string From, string To, DateTime Utc);

  /// <summary>
  /// Der festgehaltene Urheber, gegen den spätere Update-Dateien geprüft werden.
  /// </summary>
  private sealed record SignerPin(string Subject, DateTime SinceUtc);

  /// <summary>
  /// Beschreibung eines Updates aus `version.json`.
  /// </summary>
  public sealed record UpdateInfo(
    string Version,
    string File,
    string Sha256,
    long Size,
    string Notes,
    string Date,
    // Schlüsselgeneration, die zum Öffnen nötig ist; nicht angegeben gilt 1.
    int KeyGeneration = 1);
}
