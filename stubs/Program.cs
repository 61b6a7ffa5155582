// Stand-in for the vendor's servers, which cannot be had here: the watchdog website (…/api.php),
// the licence server (…/lizenz.php, always refuses), the storage API (…/speicher.php) and the
// update file (…/update/version.json). Loopback only; state in memory.
// Start: dotnet run --project stubs -- <port> [sftp=host:port:user:pass] [version=x.y.z]
// Test routes under /test/ let a test read what was sent and play the vendor's part (queue a
// command, mark a purchase paid, issue a voucher code).
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json.Nodes;

var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 47900;
string Arg(string name) => args.FirstOrDefault(a => a.StartsWith(name + "="))?[(name.Length + 1)..] ?? "";
var sftp = Arg("sftp").Split(':');
var version = Arg("version");

var events = new ConcurrentQueue<JsonObject>();
var configs = new ConcurrentDictionary<string, JsonNode>();            // pcId → letzte Konfiguration
var pcs = new ConcurrentDictionary<string, JsonObject>();              // pcId → machine, label, lastUtc
var accounts = new ConcurrentDictionary<string, Account>();            // username → Konto
var mailCodes = new ConcurrentDictionary<string, string>();            // pcId|email → Code
var recipients = new ConcurrentDictionary<string, ConcurrentDictionary<string, bool>>();
var smsCodes = new ConcurrentDictionary<string, string>();             // pcId|phone → Code
var commands = new ConcurrentDictionary<string, ConcurrentQueue<JsonObject>>();
var addons = new ConcurrentDictionary<string, ConcurrentDictionary<string, string>>(); // pcId → addon → Status
var allocs = new ConcurrentDictionary<int, Alloc>();
var vouchers = new ConcurrentDictionary<string, int>();                // Code → GB
int nextAlloc = 0; long nextCommand = 0;
string Code() => RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
string S(JsonNode? n) => n?.GetValue<string>() ?? "";

var app = WebApplication.Create();
app.Urls.Add($"http://127.0.0.1:{port}");

app.MapPost("/waechter/api.php", async (HttpRequest req) =>
{
    var b = (await JsonNode.ParseAsync(req.Body))!.AsObject();
    events.Enqueue(b);
    var pc = S(b["pcId"]); var evt = S(b["event"]);
    if (pc.Length == 0) return Results.BadRequest(new { error = "pcId fehlt." });
    pcs[pc] = new JsonObject { ["pcId"] = pc, ["machine"] = S(b["machine"]), ["label"] = S(b["label"]), ["lastUtc"] = DateTime.UtcNow };
    if (b["config"] is JsonNode cfg) configs[pc] = cfg.DeepClone();
    var rec = recipients.GetOrAdd(pc, _ => new());
    foreach (var r in b["recipients"]?.AsArray() ?? new JsonArray()) rec.TryAdd(r?.GetValue<string>() ?? "", false);
    var ans = new JsonObject { ["configStored"] = configs.ContainsKey(pc), ["website"] = $"http://127.0.0.1:{port}/" };
    switch (evt)
    {
        case "mail":
            var to = rec.Where(x => x.Key.Length > 0 && x.Value).Select(x => x.Key).ToArray();   // nur bestätigte Empfänger
            ans["sent"] = to.Length; ans["to"] = new JsonArray(to.Select(t => (JsonNode?)t).ToArray());
            break;
        case "mail_code": mailCodes[pc + "|" + S(b["email"])] = Code(); rec.TryAdd(S(b["email"]), false); break;
        case "mail_verify":
            var ok = mailCodes.TryGetValue(pc + "|" + S(b["email"]), out var mc) && mc == S(b["code"]);
            if (ok) rec[S(b["email"])] = true;
            ans["confirmed"] = ok;
            break;
        case "sms_code": smsCodes[pc + "|" + S(b["sms"]?["phone"])] = Code(); break;
        case "sms_verify":
            if (!smsCodes.TryGetValue(pc + "|" + S(b["sms"]?["phone"]), out var sc) || sc != S(b["sms"]?["code"]))
                return Results.BadRequest(new { error = "Der Code stimmt nicht." });
            break;
        case "sms_remove": smsCodes.TryRemove(pc + "|" + S(b["sms"]?["phone"]), out _); break;
        case "account":
            var a = b["account"]!; var user = S(a["username"]); var mode = S(a["mode"]);
            accounts.TryGetValue(user, out var acc);
            if (mode is "login" or "restore")
            {
                if (acc == null || acc.Password != S(a["password"])) return Results.BadRequest(new { error = "Benutzername oder Passwort falsch." });
                acc.Pcs.TryAdd(pc, 0);
                if (mode == "restore")
                {
                    if (!configs.TryGetValue(S(a["sourcePc"]), out var src) || !acc.Pcs.ContainsKey(S(a["sourcePc"])))
                        return Results.BadRequest(new { error = "Für diesen PC ist keine Konfiguration gespeichert." });
                    ans["config"] = src.DeepClone();
                }
                ans["pcs"] = new JsonArray(acc.Pcs.Keys.Where(pcs.ContainsKey).Select(k => (JsonNode?)pcs[k].DeepClone()).ToArray());
            }
            else
            {
                if (acc != null && acc.Password != S(a["password"])) return Results.Conflict(new { error = "Diesen Benutzernamen gibt es schon." });
                acc ??= accounts.GetOrAdd(user, _ => new Account(S(a["password"]), S(a["email"])));
                acc.Pcs.TryAdd(pc, 0);
            }
            break;
        case "forget":
            configs.TryRemove(pc, out _); pcs.TryRemove(pc, out _);
            foreach (var ac in accounts.Values) ac.Pcs.TryRemove(pc, out _);
            break;
    }
    ans["accounts"] = new JsonArray(accounts.Where(x => x.Value.Pcs.ContainsKey(pc)).Select(x => (JsonNode?)x.Key).ToArray());
    ans["recipients"] = new JsonArray(rec.Where(x => x.Key.Length > 0).Select(x => (JsonNode?)new JsonObject { ["email"] = x.Key, ["confirmed"] = x.Value }).ToArray());
    ans["addons"] = new JsonArray(addons.GetOrAdd(pc, _ => new()).Where(x => x.Value == "paid").Select(x => (JsonNode?)x.Key).ToArray());
    var cmds = new JsonArray();
    if (evt == "poll" && commands.TryGetValue(pc, out var q)) while (q.TryDequeue(out var c)) cmds.Add(c);
    ans["commands"] = cmds;
    return Results.Json(ans);
});

// Lizenzserver: lehnt immer ab und gibt nie ein Ticket aus.
app.MapPost("/waechter/lizenz.php", () => Results.Json(new { ok = false, error = "Test-Lizenzserver: abgelehnt" }));

app.MapPost("/waechter/speicher.php", async (HttpRequest req) =>
{
    var b = (await JsonNode.ParseAsync(req.Body))!.AsObject();
    events.Enqueue(b);
    var pc = S(b["pcId"]);
    int Id(string f) => b[f]?.GetValue<int>() ?? 0;
    Alloc? Own(int id) => allocs.TryGetValue(id, out var x) && x.PcId == pc ? x : null;
    IResult No(string code, string error) => Results.Json(new { ok = false, code, error });
    JsonObject View(Alloc x) => new() { ["id"] = x.Id, ["label"] = x.Label, ["gb"] = x.Gb, ["period"] = x.Period, ["status"] = x.Status, ["usedBytes"] = x.Used };
    switch (S(b["action"]))
    {
        case "list":
            return Results.Json(new JsonObject { ["ok"] = true, ["allocs"] = new JsonArray(allocs.Values.Where(x => x.PcId == pc).OrderBy(x => x.Id).Select(x => (JsonNode?)View(x)).ToArray()) });
        case "buy":
        case "redeem":
            int gb;
            if (S(b["action"]) == "redeem") { if (!vouchers.TryRemove(S(b["code"]), out gb)) return No("CODE", "Dieser Code ist ungültig oder schon eingelöst."); }
            else if ((gb = Id("gb")) <= 0) return No("MENGE", "Bitte eine Größe wählen.");
            var n = new Alloc(Interlocked.Increment(ref nextAlloc), pc, $"TalriZa Speicher {gb} GB") { Gb = gb, Period = S(b["period"]), Status = S(b["action"]) == "redeem" ? "active" : "unpaid" };
            allocs[n.Id] = n;
            return Results.Json(new JsonObject { ["ok"] = true, ["alloc"] = View(n), ["paid"] = n.Status == "active" });
        case "change":
            if (Own(Id("allocId")) is not Alloc ch) return No("UNBEKANNT", "Diesen Speicher gibt es nicht.");
            if (Id("gb") > 0) ch.Gb = Id("gb");
            if (S(b["period"]).Length > 0) ch.Period = S(b["period"]);
            return Results.Json(new JsonObject { ["ok"] = true, ["alloc"] = View(ch) });
        case "cancel":
            if (Own(Id("allocId")) is not Alloc ca) return No("UNBEKANNT", "Diesen Speicher gibt es nicht.");
            ca.Status = "cancelled";
            return Results.Json(new JsonObject { ["ok"] = true, ["alloc"] = View(ca) });
        case "creds":
            if (Own(Id("id")) is not Alloc cr) return No("UNBEKANNT", "Diesen Speicher gibt es nicht.");
            if (cr.Status == "unpaid") return No("UNBEZAHLT", "Dieser Speicher ist noch nicht bezahlt.");
            if (sftp.Length < 4) return No("SERVER", "Kein SFTP-Zugang eingerichtet.");
            return Results.Json(new JsonObject { ["ok"] = true, ["host"] = sftp[0], ["port"] = int.Parse(sftp[1]), ["user"] = sftp[2], ["pass"] = sftp[3],
                ["limitBytes"] = cr.Gb * 1_000_000_000L, ["usedBytes"] = cr.Used, ["label"] = cr.Label, ["status"] = cr.Status == "cancelled" ? "expired" : "active" });
        case "usage":
            if (Own(Id("id")) is Alloc u) u.Used = b["bytes"]?.GetValue<long>() ?? u.Used;
            return Results.Json(new { ok = true });
        case "problem": return Results.Json(new { ok = true });
        case "addon_buy":
        case "addon_redeem":
            var add = addons.GetOrAdd(pc, _ => new());
            if (S(b["action"]) == "addon_redeem" && !vouchers.TryRemove(S(b["code"]), out _)) return No("CODE", "Dieser Code ist ungültig oder schon eingelöst.");
            add[S(b["addon"])] = S(b["action"]) == "addon_redeem" ? "paid" : add.GetValueOrDefault(S(b["addon"])) ?? "unpaid";
            return Results.Json(new { ok = true, status = add[S(b["addon"])] });
    }
    return No("AKTION", "Unbekannte Aktion.");
});

app.MapGet("/waechter/update/version.json", () => version.Length == 0 ? Results.NotFound()
    : Results.Json(new { version, file = "DALNOZO-Backup-Setup.exe", sha256 = new string('0', 64), size = 0, notes = "Test-Update", date = DateTime.UtcNow.ToString("yyyy-MM-dd"), keyGeneration = 1 }));

// Was nur ein Test tut: gesendete Ereignisse lesen, Befehle einreihen, Käufe als bezahlt markieren,
// Gutscheine ausgeben, Codes lesen (die der echte Server per Mail oder SMS verschickt).
app.MapGet("/test/events", () => Results.Json(events.ToArray()));
app.MapGet("/test/codes", () => Results.Json(new { mail = mailCodes, sms = smsCodes }));
app.MapPost("/test/command", async (HttpRequest req) =>
{
    var c = (await JsonNode.ParseAsync(req.Body))!.AsObject();
    c["id"] = Interlocked.Increment(ref nextCommand);
    commands.GetOrAdd(S(c["pcId"]), _ => new()).Enqueue(c);
    return Results.Json(c);
});
app.MapPost("/test/pay/{id:int}", (int id) => { if (!allocs.TryGetValue(id, out var a)) return Results.NotFound(); a.Status = "active"; return Results.Json(a); });
app.MapPost("/test/pay-addon/{pc}/{addon}", (string pc, string addon) => { addons.GetOrAdd(pc, _ => new())[addon] = "paid"; return Results.Ok(); });
app.MapPost("/test/voucher/{code}/{gb:int}", (string code, int gb) => { vouchers[code] = gb; return Results.Ok(); });

Console.WriteLine($"TalriZa-Stand-in auf http://127.0.0.1:{port}/waechter/api.php");
app.Run();

sealed record Account(string Password, string Email) { public ConcurrentDictionary<string, byte> Pcs { get; } = new(); }
sealed record Alloc(int Id, string PcId, string Label)
{
    public int Gb { get; set; }
    public string Period { get; set; } = "month";
    public string Status { get; set; } = "unpaid";
    public long Used { get; set; }
}
