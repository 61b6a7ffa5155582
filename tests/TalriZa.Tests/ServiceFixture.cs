/*
 * Starts the helper server from the built TalriZaStubs.dll as a separate process and runs the
 * service itself inside the test process. It links the two through environment variables and a
 * pre-seeded config, then gives tests HTTP helpers that already carry the access token.
 * InitializeAsync must run first: it launches the helper, waits for its port, sets the
 * environment, writes config, starts ServeAsync, then reads the token file and adds it as a
 * default header. RunAndWait polls run history and live state until a triggered run has finished.
 * DisposeAsync cancels the shared token and kills the helper process tree.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using TalriZa.Core;
using Xunit;

namespace TalriZa.Tests;

/// <summary>
/// The service as the README starts it (ServeAsync on 127.0.0.1:47811, data folder in TALRIZA_DATA),
/// pointed at the stand-in server of stubs/ (started as its own process on port 47901).
/// </summary>
public sealed class ServiceFixture : IAsyncLifetime
{
    public const string Stub = "http://127.0.0.1:47901";
    public const string Base = "http://127.0.0.1:47811";
    /// <summary>
    /// Each call to Temp makes a fresh random parent folder, so every fixture instance gets its own
    /// data, disk, Hyper-V and SMART folders.
    /// </summary>
    public string Data { get; } = Temp("data");
    public string Disks { get; } = Temp("disks");
    /// <summary>DALNOZO_TEST_HYPERV and DALNOZO_TEST_SMART point here; a test writes them when it needs them.</summary>
    public string HyperVFile { get; } = Path.Combine(Temp("hyperv"), "vms.json");
    public string SmartFile { get; } = Path.Combine(Temp("smart"), "smart.json");
    /// <summary>
    /// One client is shared by every test in the collection, so the token header added in
    /// InitializeAsync goes on every request it sends.
    /// </summary>
    public HttpClient Http { get; } = new() { BaseAddress = new Uri(Base), Timeout = TimeSpan.FromSeconds(60) };
    public HttpClient StubHttp { get; } = new() { BaseAddress = new Uri(Stub) };
    readonly CancellationTokenSource _stop = new();
    Process? _stub;
    Task? _service;

    public static string Temp(string name)
    {
        // Example: "data" becomes <temp>/talriza-test-<first 8 hex chars of a GUID>/data, giving
        // each call its own parent folder.
        var d = Path.Combine(Path.GetTempPath(), "talriza-test-" + Guid.NewGuid().ToString("N")[..8], name);
        Directory.CreateDirectory(d);
        return d;
    }

    public static string RepoRoot()
    {
        var d = new DirectoryInfo(AppContext.BaseDirectory);
        while (d != null && !File.Exists(Path.Combine(d.FullName, "TalriZa.sln"))) d = d.Parent;
        return d!.FullName;
    }

    public async Task InitializeAsync()
    {
        // First() throws if no TalriZaStubs.dll exists anywhere under stubs/bin, so that project
        // must be built before the tests run.
        var dll = Directory.GetFiles(Path.Combine(RepoRoot(), "stubs", "bin"), "TalriZaStubs.dll", SearchOption.AllDirectories).First();
        _stub = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" 47901 sftp=127.0.0.1:2222:dalnozo:dalnozo-test") { RedirectStandardOutput = true, UseShellExecute = false })!;
        await WaitForPort(47901);

        Environment.SetEnvironmentVariable("TALRIZA_DATA", Data);
        Environment.SetEnvironmentVariable("DALNOZO_LICENSE_URL", Stub + "/waechter/lizenz.php");
        Environment.SetEnvironmentVariable("DALNOZO_STORAGE_URL", Stub + "/waechter/speicher.php");
        Environment.SetEnvironmentVariable("DALNOZO_TEST_DISKS", Disks);
        Environment.SetEnvironmentVariable("DALNOZO_TEST_HYPERV", HyperVFile);
        Environment.SetEnvironmentVariable("DALNOZO_TEST_SMART", SmartFile);
        // The variables are set before AppPaths.Ensure, ConfigStore and ServeAsync run, so
        // anything they read from the environment sees the test values.
        AppPaths.Ensure();
        var store = new ConfigStore();
        // The config is written before the service starts, so it begins with the watchdog URL on
        // the helper server and with WelcomeDone already set.
        store.Update(c => { c.Settings.Watchdog.ServerUrl = Stub + "/waechter/api.php"; c.Settings.WelcomeDone = true; });

        _service = Task.Run(() => Program.ServeAsync(_stop.Token));
        await WaitForPort(47811);
        // The token file is read only after the service's port answers; its content is trimmed
        // before use as the header value.
        Http.DefaultRequestHeaders.Add("X-DALNOZO-Token", File.ReadAllText(AppPaths.TokenFile).Trim());
    }

    static async Task WaitForPort(int port)
    {
        // 300 attempts with a 100 ms pause after each failure allow roughly 30 seconds plus
        // connect time before the TimeoutException.
        for (int i = 0; i < 300; i++)
        {
            try { using var c = new TcpClient(); await c.ConnectAsync("127.0.0.1", port); return; }
            catch { await Task.Delay(100); }
        }
        throw new TimeoutException("Port " + port + " antwortet nicht.");
    }

    public async Task<JsonNode> Get(string url)
    {
        var r = await Http.GetAsync(url);
        var s = await r.Content.ReadAsStringAsync();
        // On a non-success status, the assertion message carries the URL, the numeric status and
        // the response body.
        Assert.True(r.IsSuccessStatusCode, url + " → " + (int)r.StatusCode + " " + s);
        return JsonNode.Parse(s)!;
    }

    public async Task<(int status, JsonNode? body)> Post(string url, object? body = null)
    {
        // A null body is sent as an empty JSON object, never as an empty request.
        var r = await Http.PostAsJsonAsync(url, body ?? new { });
        var s = await r.Content.ReadAsStringAsync();
        // The body is parsed only if it starts with { or [; empty or plain-text responses give
        // null alongside the status.
        return ((int)r.StatusCode, s.Length > 0 && (s[0] == '{' || s[0] == '[') ? JsonNode.Parse(s) : null);
    }

    public async Task<JsonNode> Ok(string url, object? body = null)
    {
        var (st, b) = await Post(url, body);
        Assert.True(st is >= 200 and < 300, url + " → " + st + " " + b?.ToJsonString());
        // A success without a JSON body yields an empty JsonObject, so callers can index the
        // result without a null check.
        return b ?? new JsonObject();
    }

    /// <summary>Saves a file job (POST /api/jobs) and returns its id.</summary>
    public async Task<string> SaveJob(JsonObject job) => (string)(await Ok("/api/jobs", job))["id"]!;

    /// <summary>Runs the job (POST /api/jobs/{id}/run) and waits for its run record in /api/runs.</summary>
    public async Task<JsonNode> RunAndWait(string id, object? body = null)
    {
        // Counting the existing runs before triggering lets the loop tell the new record apart
        // from earlier runs of the same job.
        var before = (await Get($"/api/runs?job={id}")).AsArray().Count;
        await Ok($"/api/jobs/{id}/run", body);
        for (int i = 0; i < 900; i++)
        {
            await Task.Delay(200);
            var runs = (await Get($"/api/runs?job={id}")).AsArray();
            // Done once there are more records than before and live state no longer reports
            // running; the method returns runs[0], the first list entry. 900 polls at 200 ms give
            // about three minutes.
            if (runs.Count > before && (await Get($"/api/jobs/{id}/live"))["running"]?.GetValue<bool>() != true) return runs[0]!;
        }
        throw new TimeoutException("Der Lauf wurde nicht fertig.");
    }

    public async Task DisposeAsync()
    {
        _stop.Cancel();
        // Waits up to 10 seconds for ServeAsync to end; exceptions, including the timeout, are
        // swallowed so the helper process still gets killed.
        try { if (_service != null) await _service.WaitAsync(TimeSpan.FromSeconds(10)); } catch { }
        // Kill(true) ends the helper's whole process tree.
        try { _stub?.Kill(true); } catch { }
    }
}

/// <summary>
/// Every class in the "service" collection shares one ServiceFixture, and therefore one service and
/// one helper process; xUnit runs the tests of a collection one after another.
/// </summary>
[CollectionDefinition("service")]
public sealed class ServiceCollection : ICollectionFixture<ServiceFixture> { }
