/*
 * Tests the service against real FTP and SFTP servers and against the stub server, which stands in
 * for the licence server, watchdog, website, add-on and update services. The stub also has /test/
 * endpoints: the tests read the events and codes it recorded, and they trigger payments, vouchers
 * and commands through it. Backups to remote targets are checked by restoring them with
 * RestoreAndCompare. PcId takes this PC's id from the recorded events, and the mail and SMS codes
 * are looked up under keys built from it.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using Xunit;

namespace TalriZa.Tests;

/// <summary>The service against the outside servers: FTP (vsftpd), the storage service over SFTP (sshd), and the stand-in's licence, watchdog, website, add-on and update parts; the tray's and setup's calls; the target test.</summary>
[Collection("service")]
public class ServerTests(ServiceFixture f)
{
    /// <summary>
    /// Gets every event the service has reported to the stub.
    /// </summary>
    async Task<JsonArray> Events() => (await f.StubHttp.GetFromJsonAsync<JsonArray>("/test/events"))!;
    /// <summary>
    /// Takes the first event with a non-empty pcId, so some event must already have been sent.
    /// </summary>
    async Task<string> PcId() => (await Events()).Select(e => (string?)e?["pcId"]).First(p => !string.IsNullOrEmpty(p))!;
    /// <summary>
    /// Gets the mail and SMS codes the stub has sent, keyed by PC id and address.
    /// </summary>
    async Task<JsonNode> Codes() => (await f.StubHttp.GetFromJsonAsync<JsonNode>("/test/codes"))!;

    // Restores the source folder into a new folder and compares the given files (the decoy files the run puts in the source are not backed up).
    async Task RestoreAndCompare(string id, string src, params (string name, string text)[] files)
    {
        // Each call restores into a new temp folder, so earlier restores don't mix in.
        var dest = ServiceFixture.Temp("Zurueck");
        var name = Path.GetFileName(src);
        // The tree key is the source folder's name, and an empty stamp restores the latest state.
        var task = (string)(await f.Ok($"/api/restore/{id}/tree", new { key = name, stamp = "", mode = "folder", folder = dest }))["taskId"]!;
        JsonNode t;
        // Polls the task at 200 ms and fails after 300 tries with its own message.
        for (int i = 0; !(t = await f.Get($"/api/task/{task}"))["done"]!.GetValue<bool>(); i++) { Assert.True(i < 300, "Wiederherstellen hängt."); await Task.Delay(200); }
        Assert.True(t["ok"]!.GetValue<bool>(), t.ToJsonString());
        // Only the listed files are compared, so extra files in the source don't matter.
        foreach (var (n, text) in files) Assert.Equal(text, File.ReadAllText(Path.Combine(dest, name, n)));
    }

    [Fact]
    public async Task FileJobToFtpRunsAndRestores()
    {
        (string, string)[] files = [("a.txt", "Hallo FTP"), ("Unter/b.txt", "Welt")];
        var src = ServiceTests.Source(files);
        var job = ServiceTests.LocalJob("FTP", src, "");
        // A random 8-character subfolder keeps each run's files apart on the shared FTP server.
        job["target"] = new JsonObject { ["kind"] = "Ftp", ["host"] = "127.0.0.1", ["port"] = 2121, ["protocol"] = "Ftp",
            ["user"] = "dalnozo", ["subFolder"] = "ftp-" + Guid.NewGuid().ToString("N")[..8] };
        // The FTP password goes in the job's secrets, not in the target.
        job["secrets"] = new JsonObject { ["targetPassword"] = "dalnozo-test" };
        var id = await f.SaveJob(job);
        var run = await f.RunAndWait(id);
        Assert.Equal("Success", (string?)run["status"]);
        await RestoreAndCompare(id, src, files);
    }

    [Fact]
    public async Task BoughtStorageIsUsableOnlyOncePaidAndBacksUpOverSftp()
    {
        // Buying storage returns an allocation id at once but leaves it unpaid.
        var bought = await f.Ok("/api/dalnozo-storage/buy", new { gb = 5, name = "Anna Test", email = "anna@example.org" });
        Assert.False(bought["paid"]!.GetValue<bool>());
        var alloc = bought["alloc"]!["id"]!.GetValue<int>();
        (string, string)[] files = [("a.txt", "Hallo SFTP"), ("Unter/b.txt", "Speicher")];
        var src = ServiceTests.Source(files);
        var job = ServiceTests.LocalJob("Speicher", src, "");
        var pc = "t-" + Guid.NewGuid().ToString("N")[..8];
        // The target refers to the allocation by its id. The random subfolder separates this
        // test's data.
        job["target"] = new JsonObject { ["kind"] = "DalnozoStorage", ["storageId"] = alloc, ["subFolder"] = pc };
        job["secrets"] = new JsonObject { ["archivePassword"] = "geheim-123" };
        var id = await f.SaveJob(job);
        // Before payment the run fails, and its reason mentions that the storage is not paid.
        Assert.Contains("bezahlt", (string?)(await f.RunAndWait(id))["reason"]);

        // The stub marks the allocation as paid.
        await f.StubHttp.PostAsync($"/test/pay/{alloc}", null);
        var list = await f.Get("/api/dalnozo-storage");
        Assert.True(list["connected"]!.GetValue<bool>());
        // After payment the list shows a connection and this allocation as "active".
        Assert.Contains(list["allocs"]!.AsArray(), a => a!["id"]!.GetValue<int>() == alloc && (string?)a["status"] == "active");
        var run = await f.RunAndWait(id);
        Assert.Equal("Success", (string?)run["status"]);
        await RestoreAndCompare(id, src, files);
        // Übernehmen mit falschem Passwort: abgelehnt, und von der Probe bleibt nichts liegen
        var (st, _) = await f.Post("/api/dalnozo-storage/adopt", new { allocId = alloc, pcFolder = pc, jobFolder = "Speicher", password = "FALSCH" });
        Assert.Equal(400, st);
        // The refused adopt must leave no "import-*" files in the temp folder.
        Assert.Empty(Directory.GetFiles(Path.Combine(f.Data, "temp"), "import-*"));
    }

    [Fact]
    public async Task LicenceServerRefusesWhileTrialRuns()
    {
        var (st, b) = await f.Post("/api/license/activate", new { key = "TEST-1234-5678" });
        Assert.Equal(400, st);
        // The stub's licence server refuses, and its message is passed through unchanged.
        Assert.Equal("Test-Lizenzserver: abgelehnt", (string?)b?["error"]);
        (st, b) = await f.Post("/api/license/check");
        Assert.Equal(400, st);
        Assert.Contains("abgelehnt", (string?)b?["error"]);
        var lic = await f.Get("/api/license");
        // After the refusals the licence stays in Trial and can still run jobs.
        Assert.Equal("Trial", (string?)lic["state"]);
        Assert.True(lic["canRun"]!.GetValue<bool>());
    }

    [Fact]
    public async Task WatchdogHearsJobEndAndStartsJobByCommand()
    {
        var id = await f.SaveJob(ServiceTests.LocalJob("Wächter", ServiceTests.Source(("a.txt", "x")), ServiceFixture.Temp("Ziel")));
        await f.RunAndWait(id);
        // Finishing the job sends a "job_finished" event that carries the job id.
        Assert.Contains(await Events(), e => (string?)e?["event"] == "job_finished" && (string?)e["run"]?["jobId"] == id);
        Assert.True((await f.Ok("/api/test/watchdog"))["ok"]!.GetValue<bool>());

        // The run count before the command, so that one more run shows the command arrived.
        var before = (await f.Get($"/api/runs?job={id}")).AsArray().Count;
        // Sends a "run" command through the stub for this PC's id.
        await f.StubHttp.PostAsJsonAsync("/test/command", new { type = "run", jobId = id, pcId = await PcId() });
        // Waits up to 90 × 500 ms, about 45 seconds, for a new run.
        for (int i = 0; (await f.Get($"/api/runs?job={id}")).AsArray().Count == before; i++) { Assert.True(i < 90, "Befehl kam nicht an."); await Task.Delay(500); }
        // The service must confirm the command with a successful acknowledgement.
        Assert.Contains(await Events(), e => (string?)e?["event"] == "command_ack" && e["ack"]?["ok"]?.GetValue<bool>() == true);
    }

    [Fact]
    public async Task WebsiteAccountRestoresJobsAndMailAndSmsAreVerified()
    {
        await f.SaveJob(ServiceTests.LocalJob("Konto", ServiceTests.Source(("a.txt", "x")), ServiceFixture.Temp("Ziel")));
        var user = "anna" + Guid.NewGuid().ToString("N")[..6];
        // An empty mode creates the website account.
        await f.Ok("/api/web/account", new { mode = "", username = user, password = "pw-123456", email = user + "@example.org" });
        var pc = await PcId();
        var login = await f.Ok("/api/web/login", new { username = user, password = "pw-123456" });
        // Logging in must list this PC among the account's PCs.
        Assert.Contains(login["pcs"]!.AsArray(), p => (string?)p!["pcId"] == pc);
        // Ein Konto, das ein anderer PC angelegt hat: die Anmeldung hier behält es in den Einstellungen.
        var other = "otto" + Guid.NewGuid().ToString("N")[..6];
        // Creates a second account through the watchdog endpoint as another PC, which goes past
        // this service.
        await f.StubHttp.PostAsJsonAsync("/waechter/api.php", new { pcId = "anderer-pc", @event = "account", account = new { mode = "create", username = other, password = "pw-123456", email = "" } });
        await f.Ok("/api/web/login", new { username = other, password = "pw-123456" });
        // Logging in here must still add that account's name to the watchdog settings.
        Assert.Contains((await f.Get("/api/config"))["settings"]!["watchdog"]!["accounts"]!.AsArray(), a => (string?)a == other);
        // With replace = false the jobs saved under this PC are added from the account.
        var restored = await f.Ok("/api/web/restore", new { username = user, password = "pw-123456", sourcePc = pc, replace = false });
        Assert.True(restored["jobs"]!.GetValue<int>() > 0);
        Assert.Contains((await f.Get("/api/config"))["jobs"]!.AsArray(), j => (string?)j!["name"] == "Konto");

        var mail = user + "@example.org";
        // An empty code starts the mail check and returns unconfirmed.
        Assert.False((await f.Ok("/api/mail/code", new { email = mail, code = "" }))["confirmed"]!.GetValue<bool>());
        // The code is taken from the stub under "pcId|address".
        var code = (string)(await Codes())["mail"]![pc + "|" + mail]!;
        Assert.True((await f.Ok("/api/mail/code", new { email = mail, code }))["confirmed"]!.GetValue<bool>());

        var phone = (string)(await f.Ok("/api/sms/code", new { phone = "0170 1234567", code = "" }))["phone"]!;
        // The phone number comes back normalised to international form.
        Assert.Equal("+491701234567", phone);
        // A wrong code gives 400.
        var (st, _) = await f.Post("/api/sms/verify", new { phone, code = "000000x" });
        Assert.Equal(400, st);
        await f.Ok("/api/sms/verify", new { phone, code = (string)(await Codes())["sms"]![pc + "|" + phone]! });
        // A number that is too short cannot be read and is refused.
        var (st2, b) = await f.Post("/api/sms/code", new { phone = "12", code = "" });
        Assert.Equal(400, st2);
        Assert.Contains("nicht lesbar", (string?)b?["error"]);
    }

    [Fact]
    public async Task AddonStaysInactiveWhenBoughtAndActivatesWithVoucher()
    {
        // Reads the current state first, because another test in the shared service may have
        // activated this add-on already.
        var wasActive = (await f.Get("/api/addons/hyperv"))["active"]!.GetValue<bool>();
        var bought = await f.Ok("/api/addons/hyperv/buy", new { name = "Anna Test", email = "anna@example.org" });
        // Buying alone does not change whether the add-on is active.
        Assert.Equal(wasActive, bought["active"]!.GetValue<bool>());
        var code = "HV" + Guid.NewGuid().ToString("N")[..8];
        // Registers a voucher code at the stub for the redeem call below.
        await f.StubHttp.PostAsync($"/test/voucher/{code}/0", null);
        Assert.True((await f.Ok("/api/addons/hyperv/redeem", new { code }))["active"]!.GetValue<bool>());
        // The add-on's state afterwards must also report it as active.
        Assert.True((await f.Get("/api/addons/hyperv"))["active"]!.GetValue<bool>());
    }

    [Fact]
    public async Task UpdateCheckWithoutPublishedVersionFindsNone()
    {
        var u = await f.Ok("/api/update/check");
        // Without a published version no update is available, and the text says the program is up
        // to date.
        Assert.False(u["available"]!.GetValue<bool>());
        Assert.Contains("aktuell", (string?)u["text"]);
        // The stored update state must agree with the check.
        Assert.False((await f.Get("/api/update/state"))["available"]!.GetValue<bool>());
    }

    [Fact]
    public async Task TargetTestWritesToFolderAndRefusesAFile()
    {
        var src = ServiceTests.Source(("a.txt", "x"));
        var ok = await f.Ok("/api/test/target", ServiceTests.LocalJob("Test", src, ServiceFixture.Temp("Ziel")));
        // A writable folder target reports free space greater than 0 and returns a log.
        Assert.True(ok["free"]!.GetValue<long>() > 0);
        Assert.NotNull(ok["log"]);
        var file = Path.Combine(ServiceFixture.Temp("Ziel"), "datei");
        File.WriteAllText(file, "x");
        // A target path that points to a file, not a folder, is refused with a non-empty error.
        var (st, b) = await f.Post("/api/test/target", ServiceTests.LocalJob("Test", src, file));
        Assert.Equal(400, st);
        Assert.False(string.IsNullOrEmpty((string?)b?["error"]));
    }

    [Fact]
    public async Task TrayReportsUserAndStartsJobs()
    {
        // Reports the signed-in user, home and special folders as the tray does. transfer is sent
        // as null.
        await f.Ok("/api/tray/user", new { user = "anna", home = "/home/anna", folders = new JsonObject { ["Desktop"] = "/home/anna/Schreibtisch" }, transfer = (object?)null });
        var info = await f.Get("/api/setup/info");
        Assert.Equal("anna", (string?)info["user"]);
        // Setup info must return what the tray reported.
        Assert.Equal("/home/anna/Schreibtisch", (string?)info["folders"]?["Desktop"]);

        var id = await f.SaveJob(ServiceTests.LocalJob("Symbol", ServiceTests.Source(("a.txt", "x")), ServiceFixture.Temp("Ziel")));
        Assert.True((await f.Ok("/api/tray/start", new { jobId = id }))["started"]!.GetValue<bool>());
        // An unknown job id answers "started": false with an error instead of a failing status
        // code.
        var bad = await f.Ok("/api/tray/start", new { jobId = "gibtsnicht" });
        Assert.False(bad["started"]!.GetValue<bool>());
        Assert.Contains("gibt es nicht mehr", (string?)bad["error"]);
        // Waits up to 100 × 300 ms for the run the tray started to show up.
        for (int i = 0; (await f.Get($"/api/runs?job={id}")).AsArray().Count == 0; i++) { Assert.True(i < 100, "Lauf fehlt."); await Task.Delay(300); }
    }
}
