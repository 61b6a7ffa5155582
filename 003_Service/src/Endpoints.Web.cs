using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using TalriZa.Core;
using static Program;
using DT = TalriZa.Core.DalnozoTransfer;

namespace TalriZa.Service;

// Website, Mail, SMS, Zusätze, Tray, Einrichtung und Ziel-Test.
internal sealed partial class Endpoints
{
    /// <summary>
    /// Every heartbeat sends the plans built from the current configuration. The result is true
    /// when sending succeeded.
    /// </summary>
    Task<bool> Heartbeat() => orch.Watchdog.SendAsync("heartbeat", orch.Runner.Plans(orch.Config.Current));

    internal async Task<IResult> TestMail()
    {
        var (ok, message) = await orch.Watchdog.SendMailAsync(new() { ["kind"] = "notice", ["title"] = "Test-E-Mail", ["level"] = "ok",
            ["text"] = "Diese Test-E-Mail von DALNOZO-Backup ist angekommen – die Benachrichtigungen funktionieren." });
        return ok ? Results.Ok(new { ok, message }) : Results.BadRequest(new { error = message });
    }

    internal async Task<IResult> CreateWebAccount(AccountDto dto)
    {
        // An empty mode means "create". Missing fields are sent as empty strings.
        var (ok, error) = await orch.Watchdog.AccountAsync(string.IsNullOrEmpty(dto.Mode) ? "create" : dto.Mode,
            dto.Username ?? "", dto.Password ?? "", dto.Email ?? "");
        if (!ok) return Results.BadRequest(new { error });
        // The heartbeat result is ignored. The account list is copied from the watchdog into the
        // settings afterwards.
        await Heartbeat();
        // Die Konten bleiben in den Einstellungen, bis der Server wieder antwortet.
        orch.Config.Update(c => c.Settings.Watchdog.Accounts = orch.Watchdog.Accounts);
        return Results.Ok(new { ok });
    }

    internal async Task<IResult> WebLogin(AccountDto dto)
    {
        var r = await orch.Watchdog.AccountLoginAsync(dto.Username ?? "", dto.Password ?? "");
        if (!r.Ok) return Results.BadRequest(new { error = r.Error, network = r.NetworkProblem });
        orch.Config.Update(c => c.Settings.Watchdog.Accounts = orch.Watchdog.Accounts);
        // When the server returns no body, an empty JSON object is sent.
        return Results.Text(r.Body?.ToJsonString() ?? "{}", "application/json");
    }

    internal async Task<IResult> WebRestore(WebRestoreDto dto)
    {
        var r = await orch.Watchdog.AccountRestoreAsync(dto.Username ?? "", dto.Password ?? "", dto.SourcePc ?? "", dto.Replace);
        if (!r.Ok) return Results.BadRequest(new { error = r.Error, network = r.NetworkProblem });
        if (r.Body?["config"] is not JsonObject src)
            return Results.BadRequest(new { error = "Der Server hat für diesen PC keine Einstellungen geschickt." });
        var cfg = orch.Config.Current;
        // Verifizierte SMS-Nummern gelten nur, wenn dieser PC den anderen ersetzt.
        var res = ConfigSync.ApplyFromOtherPc(cfg, src, dto.Replace, Directory.Exists);
        // ApplyFromOtherPc changes the current configuration object in place, and Save stores that
        // same object.
        orch.Config.Save(cfg);
        return Results.Ok(new { jobs = res.Jobs, needPassword = res.NeedPassword, missingSources = res.MissingSources });
    }

    internal async Task<IResult> WebForget()
    {
        var (ok, error) = await orch.Watchdog.ForgetAsync();
        if (!ok) return Results.BadRequest(new { error });
        // The local disconnect happens only after the server has confirmed forgetting this PC.
        orch.DisconnectServer();
        return Results.Ok(new { ok });
    }

    internal async Task<IResult> WebReconnect()
    {
        // The reconnect comes first so the following heartbeat can reach the server again.
        orch.ReconnectServer();
        var ok = await Heartbeat();
        return Results.Ok(new { ok, error = orch.Watchdog.LastError });
    }

    internal async Task<IResult> WebResendConfirm()
    {
        var (sent, message) = await orch.Watchdog.ResendConfirmationsAsync();
        return sent ? Results.Ok(new { ok = true, message = "Die Bestätigungs-Mails werden erneut verschickt." })
            : Results.BadRequest(new { error = message });
    }

    internal async Task<IResult> WebRefresh()
    {
        await Heartbeat();
        var w = orch.Watchdog;
        var ws = orch.Config.Current.Settings.Watchdog;
        return Results.Ok(new { enabled = ws.Enabled, lastOkUtc = w.LastOkUtc, lastError = w.LastError,
            pcId = w.PcId.Substring(0, 8).ToUpperInvariant(), name = w.DisplayName, recipients = w.Recipients,
            accounts = w.LastOkUtc == null ? ws.Accounts : w.Accounts,
            website = w.Website.Length > 0 ? w.Website : ws.ServerUrl.Replace("api.php", "") });
    }

    internal async Task<IResult> MailCode(MailCodeDto dto)
    {
        var (ok, confirmed, error) = await orch.Watchdog.MailCodeAsync(dto.Email ?? "", dto.Code ?? "");
        return ok ? Results.Ok(new { ok, confirmed }) : Results.BadRequest(new { error });
    }

    internal Task<IResult> SmsCode(SmsDto dto) => Sms("code", dto);
    internal Task<IResult> SmsVerify(SmsDto dto) => Sms("verify", dto);
    internal Task<IResult> SmsRemove(SmsDto dto) => Sms("remove", dto);

    async Task<IResult> Sms(string action, SmsDto dto)
    {
        var phone = NormalizePhone(dto.Phone ?? "");
        // NormalizePhone returns null for numbers it cannot read. Everything after this uses the
        // normalised form.
        if (phone == null)
            return Results.BadRequest(new { error = "Diese Handynummer ist nicht lesbar. Bitte mit Vorwahl eingeben, z. B. 0170 1234567 oder +43 660 1234567." });
        var (ok, error) = await orch.Watchdog.SmsAsync(action, phone, dto.Code ?? "");
        // Entfernt wird auch, wenn der Server nicht antwortet: die Nummernliste geht mit jeder Meldung mit.
        if (!ok && action != "remove") return Results.BadRequest(new { error });
        orch.Config.Update(c =>
        {
            var s = c.Settings.Sms;
            // Every entry with this number is removed.
            if (action == "remove") { s.Phones.RemoveAll(p => p.Phone == phone); return; }
            var p = s.Phones.FirstOrDefault(x => x.Phone == phone);
            // A number that is not listed yet is added unverified. Only "verify" marks it and
            // switches SMS on.
            if (p == null) s.Phones.Add(p = new SmsPhone { Phone = phone });
            if (action == "verify") { p.Verified = true; s.Enabled = true; }
        });
        // error is passed back even on success, since a removal can succeed locally while the
        // server failed.
        return Results.Ok(new { ok, phone, error });
    }

    internal IResult AddonInfo(string addon) => Results.Ok(new { addon, active = Addons.IsActive(addon), addons = Addons.All });

    internal async Task<IResult> AddonBuy(string addon, HttpRequest req)
    {
        var o = (await JsonNode.ParseAsync(req.Body))?.AsObject();
        // Missing fields are sent as empty strings.
        string S(string k) => o?[k]?.GetValue<string>() ?? "";
        return await AddonAnswer(addon, await DalnozoStorage.CallAsync("addon_buy",
            new { addon, name = S("name"), street = S("street"), city = S("city"), phone = S("phone"), email = S("email") }));
    }

    internal async Task<IResult> AddonRedeem(string addon, HttpRequest req)
    {
        var o = (await JsonNode.ParseAsync(req.Body))?.AsObject();
        return await AddonAnswer(addon, await DalnozoStorage.CallAsync("addon_redeem", new { addon, code = o?["code"]?.GetValue<string>() ?? "" }));
    }

    // Freigeschaltet ist ein Zusatz erst, wenn die Website ihn in „addons“ meldet.
    async Task<IResult> AddonAnswer(string addon, JsonObject j)
    {
        await Heartbeat();
        // The heartbeat runs first so that "active" reflects what the website has just reported.
        j["active"] = Addons.IsActive(addon);
        return Results.Text(j.ToJsonString(), "application/json");
    }

    // Der PC geht in den Energiesparmodus: Website auf den Stand bringen, Prüfung anhalten.
    internal IResult TraySuspend()
    {
        orch.PauseCheck("Energiesparmodus");
        // The heartbeat is not awaited, so the answer does not wait for the server.
        _ = Heartbeat();
        return Results.Ok(new { ok = true });
    }

    internal IResult TrayUser(TrayUserDto dto)
    {
        orch.SetInteractiveUser(new Orchestrator.UserInfo(dto.User, dto.Home, dto.Folders ?? new(), DateTime.UtcNow));
        // The user is set on the transfer before DT.Complete uses it.
        if (dto.Transfer is { } t) { t.User = dto.User; DT.Complete(t, dto.Home); }
        orch.ReportTransferFromTray(dto.User, dto.Transfer);
        return Results.Ok(new { ok = true });
    }

    internal IResult TransferResult(TransferResultDto dto)
    {
        orch.TransferResult(dto.Id, dto.Code);
        return Results.Ok(new { ok = true });
    }

    internal IResult DalnozoTransfer()
    {
        var jobs = orch.Config.Current.Jobs;
        return Results.Ok(new
        {
            hint = DT.RestoreHint,
            installs = orch.TransferInstalls().Select(t => new
            {
                t.User, t.Exe, t.Version, t.FilesDir, t.SettingsBackup, t.SettingsUtc,
                warning = DT.AgeWarning(t.SettingsUtc, DateTime.UtcNow, "Sie wird bei jedem Backup frisch geschrieben, das den Ordner sichert, während der Benutzer angemeldet ist."),
                jobs = jobs.Where(j => DT.CoveredBy(j, [t]).Count > 0).Select(j => new { id = j.Id, name = j.Name }),
            }),
        });
    }

    internal IResult SetupInfo()
    {
        var cfg = orch.Config.Current;
        var u = orch.InteractiveUser;
        return Results.Ok(new { machine = platform.MachineName, user = u?.Name, home = u?.Profile, folders = u?.Folders,
            trayConnected = orch.TrayConnected, jobs = cfg.Jobs.Count, welcomeDone = cfg.Settings.WelcomeDone, license = LicenseJson(orch) });
    }

    internal IResult SetupShortcut()
    {
        var error = orch.CreateSetupShortcut();
        // An empty string from CreateSetupShortcut means success.
        return error.Length == 0 ? Results.Ok(new { ok = true }) : Results.BadRequest(new { error });
    }

    internal IResult SetupDone()
    {
        orch.RemoveSetupShortcut();
        orch.Config.Update(c => c.Settings.WelcomeDone = true);
        return Results.Ok(new { ok = true });
    }

    internal async Task<IResult> TestTarget(HttpRequest req)
    {
        var body = (await JsonNode.ParseAsync(req.Body))!.AsObject();
        var job = JsonSerializer.Deserialize<BackupJob>(body, Json.Options)!;
        // Secrets come from the body or from the stored job with the same id, as when saving a
        // job.
        ApplySecrets(body, job, orch.Config.FindJob(job.Id), platform, orch.Config.FindJob);
        ValidateJob(job);
        job.Target.EjectAfterBackup = false;   // nach dem Test nicht auswerfen
        var log = new List<string>();
        try
        {
            // Log lines are added under a lock on the list because the target may report from
            // another thread. The list is returned in both answers.
            using var st = new TargetResolver(platform).Open(job.Target, job.FolderName, s => { lock (log) log.Add(s); });
            const string name = "DALNOZO-Test.tmp";
            var data = Encoding.UTF8.GetBytes("DALNOZO-Backup Schreibtest " + DateTime.UtcNow.ToString("o"));
            // This is a round trip of write, read back and delete. The read-back bytes must match
            // exactly.
            st.Upload(new MemoryStream(data), name, _ => { }, CancellationToken.None);
            var back = new MemoryStream();
            using (var rs = st.OpenRead(name)) rs.CopyTo(back);
            st.Delete(name);
            if (!back.ToArray().AsSpan().SequenceEqual(data))
                throw new BackupException("ZIEL-TEST", "Die Testdatei kam aus dem Ziel verändert zurück.", "Ziel-Datenträger bzw. Verbindung prüfen.");
            // free may be null when the target cannot report free space. It is then left out of
            // the message.
            var free = st.FreeSpace;
            return Results.Ok(new { ok = true, free, log,
                message = $"Schreiben und Lesen in „{st.Describe}“ hat geklappt." + (free is long f ? $" Frei: {Format.Bytes(f)}." : "") });
        }
        catch (Exception e)
        {
            // Errors other than BackupException are wrapped as "ZIEL-SCHREIBEN" so the answer
            // always carries a reason, a fix and a category.
            var be = e as BackupException ?? new BackupException("ZIEL-SCHREIBEN", $"In das Ziel „{job.Target.Describe()}“ lässt sich nicht schreiben: {e.Message}",
                "Prüfen, ob das Ziel erreichbar und beschreibbar ist und genug Platz frei ist.");
            return Results.BadRequest(new { ok = false, error = be.Reason, fix = be.Fix, category = be.Code, log });
        }
    }
}
