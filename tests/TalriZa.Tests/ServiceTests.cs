/*
 * Drives the running service over HTTP through the shared fixture. Tests build jobs with LocalJob
 * and Source, run them with RunAndWait, and check results through API responses. In places they
 * also use core types that read the service's files directly. Because all tests share one service,
 * their jobs and runs stay visible to each other; the decoy test therefore releases its alarm and
 * deletes its job in a finally block.
 */
using System.Text.Json.Nodes;
using TalriZa.Core;
using Xunit;

namespace TalriZa.Tests;

/// <summary>The service as it starts: guard, status, jobs, a run to a local folder, its history and restore view, the tray's poll, the browser window.</summary>
[Collection("service")]
public class ServiceTests(ServiceFixture f)
{
    /// <summary>
    /// Builds the minimal JSON a file job needs: one source, a local target folder and a manual
    /// schedule; tests add to or override fields on the returned object.
    /// </summary>
    public static JsonObject LocalJob(string name, string source, string target) => new()
    {
        ["name"] = name,
        ["type"] = "Files",
        ["sources"] = new JsonArray(source),
        ["target"] = new JsonObject { ["kind"] = "Local", ["path"] = target },
        ["schedule"] = new JsonObject { ["kind"] = "Manual" },
    };

    /// <summary>
    /// Each call writes into a new folder whose last segment is always Quelle; names containing a
    /// slash get their subfolder created first.
    /// </summary>
    public static string Source(params (string name, string text)[] files)
    {
        var d = ServiceFixture.Temp("Quelle");
        foreach (var (n, t) in files) { Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(d, n))!); File.WriteAllText(Path.Combine(d, n), t); }
        return d;
    }

    [Fact]
    public async Task RequestsWithoutTokenAreRefused()
    {
        using var bare = new HttpClient { BaseAddress = new Uri(ServiceFixture.Base) };
        // A client without the token header gets 401, while the fixture's client succeeds on the
        // same endpoint and returns a non-empty version.
        Assert.Equal(401, (int)(await bare.GetAsync("/api/status")).StatusCode);
        var st = await f.Get("/api/status");
        Assert.False(string.IsNullOrEmpty((string?)st["version"]));
    }

    [Fact]
    public async Task FileJobRunsToLocalFolderAndShowsInHistoryAndRestore()
    {
        // An empty name must be rejected with 400 and an error text containing "Namen" before any
        // valid job is saved.
        var (code, err) = await f.Post("/api/jobs", LocalJob("", Source(("a.txt", "x")), ServiceFixture.Temp("Ziel")));
        Assert.Equal(400, code);
        Assert.Contains("Namen", (string?)err?["error"]);

        var src = Source(("a.txt", "Hallo"), ("Unter/b.txt", "Welt"));
        var id = await f.SaveJob(LocalJob("Dokumente", src, ServiceFixture.Temp("Ziel")));
        var run = await f.RunAndWait(id);
        Assert.Equal("Success", (string?)run["status"]);

        // folder=Quelle matches the source folder's last segment, and the listing must include the
        // Unter subfolder written by Source.
        var browse = await f.Get($"/api/restore/{id}/browse?folder=Quelle");
        Assert.Contains("Unter", browse.ToJsonString());
        var poll = await f.Get("/api/tray/poll?idle=0");
        foreach (var k in new[] { "level", "text", "notes", "actions" }) Assert.NotNull(poll[k]);

        // Ein Ziel auf einem eigenen Datenträger (hier tmpfs): Größe und freier Platz sind die dieses Datenträgers
        var shm = Path.Combine("/dev/shm", "talriza-" + Guid.NewGuid().ToString("N")[..8]);
        // /dev/shm is used as a separate tmpfs mount, so this part of the test depends on that
        // path existing.
        try
        {
            var onShm = await f.SaveJob(LocalJob("Eigener Datenträger", src, shm));
            Assert.Equal("Success", (string?)(await f.RunAndWait(onShm))["status"]);
            // The newest capacity entry in the job's saved state must equal the total size of the
            // /dev/shm drive, not that of the drive holding the temp folders.
            Assert.Equal(new DriveInfo("/dev/shm").TotalSize, new StateStore().Get(onShm).CapacityHistory[^1].Total);
        }
        finally { Directory.Delete(shm, true); }
    }

    [Fact]
    public async Task ScanHonoursExcludesHiddenFilesDecoysSizeLimitAndSingleFileSources()
    {
        // Each file exercises one filter: a.txt is kept, x.tmp matches *.tmp, .versteckt is
        // hidden, Cache/c.txt sits in the excluded Cache folder, and gross.bin at 2,000,000 bytes
        // exceeds the 0.001 GB limit.
        var src = Source(("a.txt", "a"), ("x.tmp", "t"), (".versteckt", "h"), ("Cache/c.txt", "c"), ("gross.bin", new string('g', 2_000_000)));
        var single = Path.Combine(Source(("Einzeln.cfg", "e")), "Einzeln.cfg");
        var target = ServiceFixture.Temp("Ziel");
        var job = LocalJob("Auswahl", src, target);
        job["sources"]!.AsArray().Add(single);
        job["excludes"] = new JsonArray("*.tmp", "Cache");
        job["maxFileSizeGB"] = 0.001;
        Assert.Equal("Success", (string?)(await f.RunAndWait(await f.SaveJob(job)))["status"]);
        var keys = Manifest.LoadFrom(new LocalStorage(Path.Combine(target, "Auswahl"), "x"))!.Files.Keys;
        // Manifest keys are prefixed with the source's last path segment, so the single-file
        // source appears as Einzeln.cfg/Einzeln.cfg; Order() makes the comparison independent of
        // manifest order.
        Assert.Equal(new[] { "Einzeln.cfg/Einzeln.cfg", "Quelle/a.txt" }, keys.Order());
        // Die Schutzdateien liegen in der Quelle, aber nicht in der Sicherung
        Assert.NotEmpty(Directory.GetFiles(src, Honeypots.NamePattern));
        // The search covers all subfolders of the target, including the job's own folder.
        Assert.Empty(Directory.GetFiles(target, Honeypots.NamePattern, SearchOption.AllDirectories));
    }

    [Fact]
    public async Task AcknowledgedFailureNoLongerTurnsTheTrayRed()
    {
        // A plain file sits at the target path, so the run must end with status Error.
        var blocked = Path.Combine(ServiceFixture.Temp("Ziel"), "datei");
        File.WriteAllText(blocked, "kein Ordner");
        var job = LocalJob("Fehlschlag", Source(("a.txt", "x")), blocked);
        job["schedule"] = new JsonObject { ["kind"] = "OnUsbConnect" };
        Assert.Equal("Error", (string?)(await f.RunAndWait(await f.SaveJob(job)))["status"]);
        Assert.Equal("error", (string?)(await f.Get("/api/tray/poll"))["level"]);
        // After the acknowledgement, the test only requires that the level is no longer error, not
        // any particular other level.
        await f.Ok("/api/tray/ack");
        Assert.NotEqual("error", (string?)(await f.Get("/api/tray/poll"))["level"]);
    }

    [Fact]
    public async Task DecoyChangedInTheSourceOfANewJobRaisesTheAlarm()
    {
        var src = Source(("a.txt", "x"));
        var id = await f.SaveJob(LocalJob("Wache", src, ServiceFixture.Temp("Ziel")));
        try
        {
            // Saving the job alone has already placed decoys in the source; overwriting the first
            // one must raise alarm within 50 polls of 200 ms, about 10 seconds.
            File.WriteAllText(Directory.GetFiles(src, Honeypots.NamePattern)[0], "verschlüsselt");
            string? level = null;
            for (int i = 0; i < 50 && level != "alarm"; i++) { await Task.Delay(200); level = (string?)(await f.Get("/api/tray/poll"))["level"]; }
            Assert.Equal("alarm", level);
        }
        finally
        {
            // Cleanup runs even when the assertion fails, so the alarm and the watched job cannot
            // affect later tests on the shared service.
            await f.Ok("/api/ransomware/release", new { jobId = id });
            await f.Http.DeleteAsync($"/api/jobs/{id}");
        }
    }

    [Fact]
    public async Task FolderPickerListsAndCreatesFolders()
    {
        var root = ServiceFixture.Temp("Wurzel");
        var made = await f.Ok("/api/fs/mkdir", new { parent = root, name = "Neu" });
        Assert.True(Directory.Exists((string)made["path"]!));
        // ".." as a folder name must be refused with 400.
        Assert.Equal(400, (await f.Post("/api/fs/mkdir", new { parent = root, name = ".." })).status);
        var list = await f.Get("/api/fs?path=" + Uri.EscapeDataString(root));
        // Neu must be the first directory listed, since the fresh root holds nothing else.
        Assert.Equal("Neu", (string?)list["dirs"]![0]!["name"]);
        Assert.NotNull((await f.Get("/api/networks")));
    }

    [Fact]
    public async Task BrowserWindowIsServed()
    {
        // GetStringAsync throws on a non-success status, so a missing page fails the test before
        // the title check.
        var html = await f.Http.GetStringAsync("/");
        Assert.Contains("<title>DALNOZO-Backup</title>", html);
    }
}
