/*
 * Tests the backup service through its HTTP API: the program password, copying and deleting jobs,
 * secrets in settings, cancelling a run, restoring versions and folder trees, encrypted archives
 * and their import, consistency checks, the command before a backup, history export and chained
 * jobs. Each test builds a source with Source, saves a job with LocalJob, runs it with the
 * fixture's RunAndWait, and then restores or checks the result. Restores and checks are background
 * tasks, so they are polled with WaitTask or Check. SameTree compares a restored tree with its
 * source. Settings and the program password belong to the shared service, so the tests that change
 * them reset them in a finally block.
 */
using System.IO.Compression;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalriZa.Core;
using TalriZa.Service;
using Xunit;
using static TalriZa.Tests.ServiceTests;

namespace TalriZa.Tests;

/// <summary>The service's jobs through its HTTP API: access, jobs and settings, cancel, versions and restore, encrypted archives, checks, history, chained runs.</summary>
[Collection("service")]
public class JobTests(ServiceFixture f)
{
    /// <summary>
    /// This is a short form of the fixture's temp-folder helper.
    /// </summary>
    static string Temp(string n) => ServiceFixture.Temp(n);

    async Task<HttpResponseMessage> Send(HttpMethod m, string url, string session, object? body = null)
    {
        // With no body the request is sent without content. Otherwise the body is serialized as
        // JSON.
        var req = new HttpRequestMessage(m, url) { Content = body == null ? null : JsonContent.Create(body) };
        // The session header carries the login from /api/auth/login, which the service asks for
        // once a program password is set.
        req.Headers.Add("X-DALNOZO-Session", session);
        return await f.Http.SendAsync(req);
    }

    async Task<JsonNode> WaitTask(JsonNode started)
    {
        // Polls up to 300 times at 200 ms, about one minute.
        for (int i = 0; i < 300; i++)
        {
            var t = await f.Get($"/api/task/{started["taskId"]}");
            // Returns the whole task node on success, so callers can read more than the message.
            if ((bool)t["done"]!) { Assert.True((bool)t["ok"]!, t.ToJsonString()); return t; }
            await Task.Delay(200);
        }
        throw new TimeoutException("Die Aufgabe wurde nicht fertig.");
    }

    // Die Schutzdateien (~dalnozo-*), die das Programm in die Quellen legt, zählen nicht mit
    static void SameTree(string expected, string actual)
    {
        // Lists all files as sorted paths relative to the root, leaving out the "~dalnozo-" files.
        // Comparing these lists also catches extra or missing files.
        string[] Files(string d) => Directory.GetFiles(d, "*", SearchOption.AllDirectories).Where(p => !Path.GetFileName(p).StartsWith("~dalnozo-"))
            .Select(p => Path.GetRelativePath(d, p)).Order().ToArray();
        Assert.Equal(Files(expected), Files(actual));
        // Each file's content is compared byte for byte as well as its name.
        foreach (var rel in Files(expected)) Assert.Equal(File.ReadAllBytes(Path.Combine(expected, rel)), File.ReadAllBytes(Path.Combine(actual, rel)));
    }

    [Fact]
    public async Task ProgramPasswordNeedsLoginForChanges()
    {
        var id = await f.SaveJob(LocalJob("Gesperrt", Source(("a.txt", "x")), Temp("Ziel")));
        // Sets a program password, so unauthenticated calls that change something are refused from
        // here on.
        await f.Ok("/api/auth/password", new { newPassword = "geheim123" });
        var session = "";
        try
        {
            // Duplicating a job without a session gives 403.
            Assert.Equal(403, (await f.Post($"/api/jobs/{id}/duplicate")).status);
            Assert.Equal(403, (await f.Post("/api/auth/login", new { password = "falsch" })).status);
            session = (string)(await f.Ok("/api/auth/login", new { password = "geheim123" }))["session"]!;
            // The same kind of change succeeds when the header carries the session from a correct
            // login.
            Assert.True((await Send(HttpMethod.Delete, $"/api/jobs/{id}", session)).IsSuccessStatusCode);
        }
        finally { await Send(HttpMethod.Post, "/api/auth/password", session, new { newPassword = "" }); }
        Assert.False((bool)(await f.Get("/api/auth/state"))["hasPassword"]!);
    }

    [Fact]
    public async Task JobDuplicatedAndDeletedAndSettingsKeepSecrets()
    {
        var id = await f.SaveJob(LocalJob("Vorlage", Source(("a.txt", "x")), Temp("Ziel")));
        // A duplicate gets a new id, and its name is the original with " (Kopie)" appended.
        var copy = (string)(await f.Ok($"/api/jobs/{id}/duplicate"))["id"]!;
        // Looks the job up by id in /api/status and returns null once the job is gone.
        async Task<string?> Name(string jid) => (string?)(await f.Get("/api/status"))["jobs"]!.AsArray().FirstOrDefault(j => (string?)j!["id"] == jid)?["name"];
        Assert.Equal("Vorlage (Kopie)", await Name(copy));
        Assert.True((await f.Http.DeleteAsync($"/api/jobs/{copy}")).IsSuccessStatusCode);
        Assert.Null(await Name(copy));

        // Re-parses the settings so they become a standalone object apart from the config
        // response, which can then be changed and sent back.
        var settings = JsonNode.Parse((await f.Get("/api/config"))["settings"]!.ToJsonString())!.AsObject();
        settings["secrets"] = new JsonObject { ["smtpPassword"] = "geheim" };
        // The response reports only whether an SMTP password is stored, not the password itself.
        Assert.True((bool)(await f.Ok("/api/settings", settings))["settings"]!["smtp"]!["hasPassword"]!);
        settings.Remove("secrets");
        // Sending the settings again without "secrets" must keep the stored password rather than
        // clear it.
        Assert.True((bool)(await f.Ok("/api/settings", settings))["settings"]!["smtp"]!["hasPassword"]!);
    }

    [Fact]
    public async Task RunningBackupIsCancelled()
    {
        var src = Temp("Gross");
        // 20 MiB of random data, so that with the speed limit the run still lasts long enough to
        // be cancelled.
        var data = new byte[20 << 20];
        Random.Shared.NextBytes(data);
        File.WriteAllBytes(Path.Combine(src, "gross.bin"), data);
        var id = await f.SaveJob(LocalJob("Abbruch", src, Temp("Ziel")));
        // speed = 1 slows the run, as opposed to the unthrottled speed = 0 used below.
        await f.Ok($"/api/jobs/{id}/run", new { speed = 1 });
        // Waits up to 100 × 100 ms until the live endpoint reports the run as running, so the
        // cancel hits an active run.
        for (int i = 0; i < 100 && (await f.Get($"/api/jobs/{id}/live"))["running"]?.GetValue<bool>() != true; i++) await Task.Delay(100);
        Assert.True((bool)(await f.Ok($"/api/jobs/{id}/cancel"))["ok"]!);
        // Then waits up to 100 × 200 ms for the run to stop.
        for (int i = 0; i < 100 && (await f.Get($"/api/jobs/{id}/live"))["running"]?.GetValue<bool>() == true; i++) await Task.Delay(200);
        // The job has exactly one run at this point, so index 0 is the run that was cancelled.
        Assert.Equal("Cancelled", (string?)(await f.Get($"/api/runs?job={id}"))[0]!["status"]);
        // Der nächste Lauf (ohne Bremse) kommt durch
        Assert.Equal("Success", (string?)(await f.RunAndWait(id, new { speed = 0 }))["status"]);
    }

    [Fact]
    public async Task EarlierVersionAndFolderTreeAreRestored()
    {
        // "Unter/b.txt" puts a file in a subfolder, so the tree restore below must also create
        // folders.
        var src = Source(("a.txt", "alt"), ("Unter/b.txt", "Welt"));
        var target = Temp("Ziel");
        var id = await f.SaveJob(LocalJob("Versionen", src, target));
        await f.RunAndWait(id);
        File.WriteAllText(Path.Combine(src, "a.txt"), "neuer Inhalt");
        // The second run replaces a.txt. The first content should then stay available as an older
        // version.
        await f.RunAndWait(id);

        // The key is the source folder name followed by the path inside it.
        var key = "Quelle/a.txt";
        var versions = (await f.Get($"/api/restore/{id}/versions?key={key}")).AsArray();
        // The last entry that has a stamp is taken as the older version. Its restore must give
        // back "alt".
        var older = (string)versions.Last(v => v!["stamp"] != null)!["stamp"]!;
        var dest = Temp("Zurueck");
        await WaitTask(await f.Ok($"/api/restore/{id}/file", new { key, stamp = older, mode = "folder", folder = dest }));
        Assert.Equal("alt", File.ReadAllText(Path.Combine(dest, "a.txt")));
        // An empty stamp restores the tree as of the latest run.
        await WaitTask(await f.Ok($"/api/restore/{id}/tree", new { key = "Quelle", stamp = "", mode = "folder", folder = dest }));
        SameTree(src, Path.Combine(dest, "Quelle"));

        // Reads the manifest directly from the job's folder in the target, which is named after
        // the job.
        var m = Manifest.LoadFrom(new LocalStorage(Path.Combine(target, "Versionen"), "x"))!;
        Assert.Contains("Quelle/Unter/b.txt", m.Files.Keys);
        // a.txt has exactly one stored earlier version, and its stamp is the one restored above.
        Assert.Equal(older, Assert.Single(m.Files[key].Versions).Stamp);
    }

    [Fact]
    public async Task EncryptedArchivesAreWrittenAndRestored()
    {
        var src = Source(("a.txt", "geheim"), ("Unter/b.txt", "auch geheim"));
        var target = Temp("Ziel");
        var job = LocalJob("Verschluesselt", src, target);
        // Turns on archive mode with encryption, and the password comes from the job's secrets.
        job["archive"] = new JsonObject { ["enabled"] = true, ["encrypt"] = true };
        job["secrets"] = new JsonObject { ["archivePassword"] = "Kennwort-123" };
        var id = await f.SaveJob(job);
        Assert.Equal("Success", (string?)(await f.RunAndWait(id))["status"]);
        Assert.NotEmpty(Directory.GetFiles(target, "*.biuenc*", SearchOption.AllDirectories));
        // No file in the target may contain the plain text of a source file.
        Assert.DoesNotContain(Directory.GetFiles(target, "*", SearchOption.AllDirectories), p => File.ReadAllText(p).Contains("auch geheim"));

        var dest = Temp("Zurueck");
        await WaitTask(await f.Ok($"/api/restore/{id}/tree", new { key = "Quelle", stamp = "", mode = "folder", folder = dest }));
        SameTree(src, Path.Combine(dest, "Quelle"));

        // Übernehmen liest die Sicherung mit dem Passwort: ein falsches oder fehlendes fügt nichts hinzu
        async Task<int> Jobs() => (await f.Get("/api/status"))["jobs"]!.AsArray().Count;
        int before = await Jobs();
        // Covers both a wrong password and an empty one.
        foreach (var pw in new[] { "FALSCH", "" })
        {
            var (st, err) = await f.Post("/api/import", new { target = new { kind = "Local", path = target }, folder = "Verschluesselt", password = pw });
            Assert.Equal(400, st);
            // Each refusal names the password as its cause.
            Assert.Contains("Passwort", (string?)err?["error"]);
        }
        // Failed imports must add no job.
        Assert.Equal(before, await Jobs());
        // They must also leave no "import-*" files in the service's temp folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(f.Data, "temp"), "import-*"));
        await f.Ok("/api/import", new { target = new { kind = "Local", path = target }, folder = "Verschluesselt", password = "Kennwort-123" });
        // With the right password exactly one job is taken over.
        Assert.Equal(before + 1, await Jobs());
    }

    [Fact]
    public async Task WholeSourceFolderRestoresToItsOriginalPlace()
    {
        var files = new[] { ("a.txt", "eins"), ("Unter/b.txt", "zwei"), ("Unter/c.txt", "drei") };
        var src = Source(files);
        var id = await f.SaveJob(LocalJob("Original", src, Temp("Ziel")));
        Assert.Equal("Success", (string?)(await f.RunAndWait(id))["status"]);
        // Deletes a subfolder and changes a file, so the restore must both recreate and overwrite.
        Directory.Delete(Path.Combine(src, "Unter"), true);
        File.WriteAllText(Path.Combine(src, "a.txt"), "geändert");
        // Overwrite mode with no folder restores into the original source location.
        await WaitTask(await f.Ok($"/api/restore/{id}/tree", new { key = "Quelle", stamp = "", mode = "overwrite" }));
        // A fresh Source(files) with the same content is the expected tree to compare with the
        // restored source.
        SameTree(Source(files), src);

        // Die Aufgabe zählt die Dateien ab 0, nie „-1 von …“ (alle Aufrufer geben progress: null)
        var job = (await f.Get("/api/config"))["jobs"]!.AsArray().First(j => (string?)j!["id"] == id).Deserialize<BackupJob>(Json.Options)!;
        var rp = new RestoreService.Progress();
        // The progress object is passed in so that FilesDone can be read after the call returns.
        new RestoreService(new BasicPlatform()).RestoreTree(job, "Quelle", null, Temp("Zaehlung"), false, _ => { }, null, CancellationToken.None, rp);
        // The counter ends at 2 for this three-file tree.
        Assert.Equal(2, rp.FilesDone);
    }

    async Task<JsonNode> Check(string id, bool full)
    {
        // Turns the check on weekly with the given full flag, which must be saved before the check
        // is started.
        await f.Ok($"/api/consistency/{id}", new { enabled = true, interval = "weekly", full });
        await f.Ok($"/api/consistency/{id}/run");
        JsonNode? check = null;
        // Polls up to 150 × 200 ms until the job's check status is not empty. If the time runs
        // out, the returned node may be null.
        for (int i = 0; i < 150 && check?["status"]?.GetValue<string>() is null or ""; i++)
        {
            await Task.Delay(200);
            var c = await f.Get("/api/consistency");
            // The job entry is read only when no check is running ("current" is null), so a status
            // from an unfinished check is not taken.
            if (c["current"] == null) check = c["jobs"]!.AsArray().First(j => (string?)j!["id"] == id);
        }
        return check!;
    }

    [Fact]
    public async Task ConsistencyCheckFindsDamagedFile()
    {
        var target = Temp("Ziel");
        var id = await f.SaveJob(LocalJob("Pruefung", Source(("a.txt", "richtig")), target));
        await f.RunAndWait(id);
        // An interval the service does not accept is refused with 400, while "weekly" is accepted
        // by Check.
        Assert.Equal(400, (await f.Post($"/api/consistency/{id}", new { enabled = true, interval = "stündlich", full = true })).status);
        // Overwrites the backed-up copy in the target's Live folder, so it no longer matches what
        // was recorded.
        File.WriteAllText(Path.Combine(target, "Pruefung", "Live", "Quelle", "a.txt"), "falsch!");
        var check = await Check(id, full: true);
        // A full check must report "error" and name the damaged file.
        Assert.Equal("error", (string?)check["status"]);
        Assert.Contains("a.txt", check["problems"]!.ToJsonString());
    }

    [Fact]
    public async Task QuickCheckReadsChangeArchivesAndFullCopiesAreFound()
    {
        // Archiv-Betrieb: die Schnellprüfung liest die Archive der laufenden Kette, auch die Änderungsarchive
        var src = Source(("a.txt", "eins"));
        var target = Temp("Ziel");
        var job = LocalJob("Kette", src, target);
        job["archive"] = new JsonObject { ["enabled"] = true };
        var id = await f.SaveJob(job);
        await f.RunAndWait(id);
        File.WriteAllText(Path.Combine(src, "a.txt"), "zwei, geändert");
        await f.RunAndWait(id);
        // Two runs in archive mode leave exactly one change archive ("Aenderung_*").
        var change = Assert.Single(Directory.GetFiles(target, "Aenderung_*", SearchOption.AllDirectories));
        // Zeroes the last 64 bytes of that archive in place, so the file keeps its size but its
        // content no longer matches.
        using (var fs = File.OpenWrite(change)) { fs.Seek(-64, SeekOrigin.End); fs.Write(new byte[64]); }
        var check = await Check(id, full: false);
        Assert.Equal("error", (string?)check["status"]);
        // Even the quick check must find the damage and name the archive.
        Assert.Contains(Path.GetFileNameWithoutExtension(change), check["problems"]!.ToJsonString());
        // Eine fortgesetzte Prüfung, die vor ihrem ersten Archiv abgebrochen wird, behält ihre Stelle
        var storage = new LocalStorage(Path.Combine(target, "Kette"), "x");
        // The first archive in ordinal order is the starting point of a resumed check.
        var first = Manifest.LoadFrom(storage)!.Archives.Select(a => a.Name).Order(StringComparer.Ordinal).First();
        // The token is already cancelled, so the check stops before it reads any archive.
        var stopped = ConsistencyChecker.Run(new BackupJob(), storage, null, false, first, null, new CancellationToken(true));
        Assert.Equal(first, stopped.Cursor);

        // „Jedes Mal komplett“: ein heiles Ziel hat keinen Befund
        var every = LocalJob("Jedesmal", Source(("b.txt", "x"), ("Unter/c.txt", "y")), Temp("Ziel"));
        // In this mode every run writes a full copy. The full check must find it and report it
        // intact.
        every["mode"] = "FullEachTime";
        var everyId = await f.SaveJob(every);
        await f.RunAndWait(everyId);
        check = await Check(everyId, full: true);
        Assert.Equal("ok", (string?)check["status"]);
    }

    [Fact]
    public async Task CommandBeforeBackupWithMuchErrorOutputDoesNotHoldUpTheRun()
    {
        var id = await f.SaveJob(LocalJob("Mit Befehl", Source(("a.txt", "x")), Temp("Ziel")));
        var settings = JsonNode.Parse((await f.Get("/api/config"))["settings"]!.ToJsonString())!.AsObject();
        // Writes 200,000 "x" characters to stderr and then "fertig" to stdout. The run must not
        // stall while that much error output is pending.
        settings["preBackupCommand"] = "head -c 200000 /dev/zero | tr '\\0' x >&2; echo fertig";
        await f.Ok("/api/settings", settings);
        try
        {
            var run = await f.RunAndWait(id);
            Assert.Equal("Success", (string?)run["status"]);
            // The log line must show exit code 0 and the stdout text.
            Assert.Contains(run["lines"]!.AsArray(), l => ((string?)l)!.Contains("Befehl vor dem Backup beendet (Code 0). fertig"));
        }
        finally
        {
            // Clears the command in finally, so no other test runs it.
            settings["preBackupCommand"] = "";
            await f.Ok("/api/settings", settings);
        }
    }

    [Fact]
    public async Task RunHistoryExportsCsvAndSupportBundle()
    {
        var id = await f.SaveJob(LocalJob("Verlauf-Äpfel", Source(("a.txt", "x")), Temp("Ziel")));
        await f.RunAndWait(id);
        var csv = await f.Http.GetStringAsync("/api/runs/export");
        // A leading byte order mark is trimmed first. The CSV uses semicolons and begins with this
        // header.
        Assert.StartsWith("Datum;Uhrzeit;Backup;Status", csv.TrimStart('\uFEFF'));
        // The umlaut in the job name must survive in the exported text.
        Assert.Contains("Verlauf-Äpfel", csv);

        using var zip = new ZipArchive(await f.Http.GetStreamAsync("/api/support/bundle"));
        // The support bundle must contain the configuration and at least one .jsonl log under
        // protokoll/.
        Assert.Contains(zip.Entries, e => e.FullName == "konfiguration.json");
        Assert.Contains(zip.Entries, e => e.FullName.StartsWith("protokoll/") && e.FullName.EndsWith(".jsonl"));
    }

    [Fact]
    public async Task ChainedJobStartsAfterItsPredecessor()
    {
        var a = await f.SaveJob(LocalJob("Erster", Source(("a.txt", "x")), Temp("Ziel")));
        var second = LocalJob("Zweiter", Source(("b.txt", "y")), Temp("Ziel"));
        // Lists all seven days, so the chained start is not blocked by the day of the week.
        second["schedule"] = new JsonObject { ["kind"] = "AfterJob", ["afterJobId"] = a, ["days"] = new JsonArray(Enum.GetNames<DayOfWeek>().Select(d => (JsonNode)d).ToArray()) };
        var b = await f.SaveJob(second);
        // A job that another job depends on cannot be deleted while that link exists.
        Assert.Equal(400, (int)(await f.Http.DeleteAsync($"/api/jobs/{a}")).StatusCode);   // B hängt an A

        await f.RunAndWait(a);
        // Waits up to 150 × 200 ms for the first run of the second job, which starts on its own
        // after the first job finishes.
        for (int i = 0; i < 150 && (await f.Get($"/api/runs?job={b}")).AsArray().Count == 0; i++) await Task.Delay(200);
        Assert.Equal("Success", (string?)(await f.Get($"/api/runs?job={b}"))[0]?["status"]);
    }
}
