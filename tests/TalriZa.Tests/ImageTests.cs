/*
 * Tests disk images, Hyper-V backups, VM export and disk health against the running service
 * through its HTTP API, with a few direct calls to VhdxReader and ConsistencyChecker. StandInDisk
 * writes a disk file into the fixture's disk folder, and DiskNumber then finds that file in the
 * service's disk list by its model name and returns its number. Jobs that start background tasks
 * are followed with WaitTask, which polls the task endpoint. Addon registers a voucher at the stub
 * server and redeems it, and it must run before any feature that is locked behind an add-on.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using TalriZa.Core;
using Xunit;

namespace TalriZa.Tests;

/// <summary>Disk images of a stand-in disk file, Hyper-V backups on TestHyperVHost, VM export, disk health.</summary>
[Collection("service")]
public class ImageTests(ServiceFixture f)
{
    /// <summary>18 MiB disk file with an MBR (one partition from 1 MiB), random data and one all-zero 4 MiB block.</summary>
    byte[] StandInDisk(string name)
    {
        // 18 << 20 is 18,874,368 bytes, which is 36,864 sectors of 512 bytes.
        var b = new byte[18 << 20];
        Random.Shared.NextBytes(b);
        // Zeroes sector 0 so the boot code and the three unused partition entries are empty before
        // the single entry is filled in.
        Array.Clear(b, 0, 512);
        // Clears 8 MiB to 12 MiB, so the image has one block with only zeros next to blocks of
        // random data.
        Array.Clear(b, 8 << 20, 4 << 20);
        // Offset 446 is the first 16-byte MBR partition entry, and +4 is its type byte.
        b[446 + 4] = 0x07;
        // The entry's start sector at +8 is 2048, which is 2048 × 512 = 1 MiB into the disk.
        BitConverter.TryWriteBytes(b.AsSpan(446 + 8), 2048u);
        // The sector count at +12 is 36,864 − 2048 = 34,816, so the partition fills the rest of
        // the disk.
        BitConverter.TryWriteBytes(b.AsSpan(446 + 12), (uint)(b.Length / 512 - 2048));
        // This is the MBR boot signature in the last two bytes of sector 0.
        b[510] = 0x55; b[511] = 0xAA;
        File.WriteAllBytes(Path.Combine(f.Disks, name), b);
        return b;
    }

    async Task<int> DiskNumber(string name)
    {
        // The disk is matched by a "model" equal to the file name, and First throws if the service
        // does not list it.
        var d = (await f.Get("/api/disks")).AsArray().First(x => (string?)x!["model"] == name)!;
        // Only the MBR style and a single partition are checked, which confirms that the service
        // parsed the table StandInDisk wrote.
        Assert.Equal("MBR", (string?)d["style"]);
        Assert.Single(d["partitions"]!.AsArray());
        return (int)d["number"]!;
    }

    async Task<string> WaitTask(JsonNode started)
    {
        var id = (string)started["taskId"]!;
        // Polls up to 600 times at 200 ms, about two minutes, before it gives up.
        for (int i = 0; i < 600; i++)
        {
            var t = await f.Get($"/api/task/{id}");
            // A finished task that failed fails the test with the whole task JSON as the message,
            // and a successful one returns its message text.
            if ((bool)t["done"]!) { Assert.True((bool)t["ok"]!, t.ToJsonString()); return (string)t["message"]!; }
            await Task.Delay(200);
        }
        throw new TimeoutException("Die Aufgabe wurde nicht fertig.");
    }

    async Task Addon(string addon)
    {
        // The code is built from the add-on name, so each add-on gets its own voucher.
        var code = "CODE-" + addon;
        (await f.StubHttp.PostAsync($"/test/voucher/{code}/1", null)).EnsureSuccessStatusCode();
        var r = await f.Ok($"/api/addons/{addon}/redeem", new { code });
        // Redeeming must switch the add-on on, or the later calls that need it would be refused.
        Assert.True((bool)r["active"]!, r.ToJsonString());
    }

    [Fact]
    public async Task ImageJobBacksUpTheDiskPlainEncryptedAndZipped()
    {
        var disk = StandInDisk("platte-image.img");
        int number = await DiskNumber("platte-image.img");
        // Gepackt mit der voreingestellten Prüfung („Image prüfen“)
        foreach (var (pw, zip) in new (string?, bool)[] { (null, false), ("Geheim-123", false), (null, true) })
        {
            var job = ServiceTests.LocalJob("Systemplatte" + (pw == null ? "" : " verschlüsselt") + (zip ? " gepackt" : ""), "", ServiceFixture.Temp("Ziel"));
            job["type"] = "DiskImage";
            // The source list is empty because the source is the disk given under "image".
            job["sources"] = new JsonArray();
            job["image"] = new JsonObject { ["diskNumber"] = number, ["zip"] = zip };
            if (pw != null)
            {
                job["archive"] = new JsonObject { ["encrypt"] = true };
                job["secrets"] = new JsonObject { ["archivePassword"] = pw };
            }
            var id = await f.SaveJob(job);
            var run = await f.RunAndWait(id);
            Assert.Equal("Success", (string?)run["status"]);

            var image = (await f.Get($"/api/images/{id}")).AsArray().Single()!;
            var path = (string)image["file"]!;
            // Suffixes stack in a fixed order. An encrypted image ends in ".vhdx.biuenc" and a
            // zipped one in ".vhdx.zip".
            Assert.EndsWith(".vhdx" + (zip ? ".zip" : "") + (pw != null ? ".biuenc" : ""), path);
            var info = await f.Get("/api/image/info?path=" + Uri.EscapeDataString(path));
            Assert.Equal(disk.Length, (long)info["info"]!["diskSize"]!);
            // Both "encrypted" and "passwordKnown" are expected true only in the password case,
            // because the job stores its archive password as a secret.
            Assert.Equal(pw != null, (bool)info["encrypted"]!);
            Assert.Equal(pw != null, (bool)info["passwordKnown"]!);

            using var r = new VhdxReader(path, pw);
            Assert.Equal(disk.Length, r.DiskSize);
            var back = new byte[r.DiskSize];
            // Each block is copied to offset b × BlockSize with length BlockLength(b), which
            // allows the last block to be shorter. The whole disk, zero block included, must then
            // match byte for byte.
            for (long b = 0; b < r.BlockCount; b++) r.ReadBlock(b, back.AsSpan((int)(b * r.BlockSize), r.BlockLength(b)));
            Assert.True(disk.AsSpan().SequenceEqual(back));
            // A wrong password must already fail when the reader is built, not later during the
            // reads.
            if (pw != null) Assert.Throws<BackupException>(() => new VhdxReader(path, "falsch"));
            // Eine fortgesetzte Prüfung, die vor ihrem ersten Image abgebrochen wird, behält ihre Stelle
            var cursor = Path.GetFileName(path)[..^1];
            // The storage root is two folders above the image. The token is already cancelled, so
            // the check stops before it reads any image.
            var stopped = ConsistencyChecker.Run(new BackupJob { Type = JobType.DiskImage }, new LocalStorage(Path.GetDirectoryName(Path.GetDirectoryName(path))!, "x"), pw, false, cursor, null, new CancellationToken(true));
            // Stopping early must return the cursor unchanged, so the next check resumes at the
            // same place.
            Assert.Equal(cursor, stopped.Cursor);
        }

        // Keine VHDX-Datei: abgelehnt, ohne dass die Datei offen bleibt
        var fake = Path.Combine(ServiceFixture.Temp("Kein"), "kein.vhdx");
        File.WriteAllText(fake, "kein Festplatten-Image");
        // A text file with a .vhdx name must be refused with BackupException.
        Assert.Throws<BackupException>(() => new VhdxReader(fake));
        // Goes through the process's own descriptors under /proc/self/fd, which exists only on
        // Linux. It checks that none still points at the refused file. Descriptors that vanish or
        // can't be read count as no match.
        Assert.DoesNotContain(Directory.GetFiles("/proc/self/fd"), fd => { try { return new FileInfo(fd).LinkTarget == fake; } catch { return false; } });

        // Zurückschreiben auf eine Platte geht hier nicht – mit dem Grund auf Deutsch
        var (st, err) = await f.Post("/api/disk/restore", new { image = "x.vhdx", disk = number, confirm = "" });
        // Writing an image back to a disk is refused with 400 on this platform, whatever the
        // request holds.
        Assert.Equal(400, st);
        Assert.Contains("nur unter Windows", (string?)err?["error"]);
    }

    [Fact]
    public async Task HyperVJobBacksUpTheVmAndRestoresItsDisk()
    {
        var vmDir = ServiceFixture.Temp("VMs");
        var vhdx = Path.Combine(vmDir, "Server.vhdx");
        // A 3 MiB file of random data serves as the VM's disk.
        var bytes = new byte[3 << 20];
        Random.Shared.NextBytes(bytes);
        File.WriteAllBytes(vhdx, bytes);
        File.WriteAllText(Path.Combine(vmDir, "Server.vmcx"), "<config/>");
        var vm = new HyperVVm
        {
            Id = "1b2c3d4e-0000-4000-8000-000000000001", Name = "Server", State = "Off",
            Disks = { new HyperVDisk { Path = vhdx, ControllerType = "SCSI", Size = bytes.Length } },
            ConfigFiles = { Path.Combine(vmDir, "Server.vmcx") },
        };
        // Writes the VM list to the fixture's Hyper-V file as JSON. The next assertion shows that
        // the service lists VMs from this file.
        File.WriteAllText(f.HyperVFile, JsonSerializer.Serialize(new List<HyperVVm> { vm }, Json.Options));
        Assert.Contains("Server", (await f.Get("/api/hyperv/vms"))["vms"]!.ToJsonString());

        // The Hyper-V add-on is redeemed first so that the job is allowed to back up the VM.
        await Addon("hyperv");
        var job = ServiceTests.LocalJob("Hyper-V", "", ServiceFixture.Temp("Ziel"));
        job["sources"] = new JsonArray();
        // Selects the VM by both its id and its name.
        job["hyperV"] = new JsonObject { ["enabled"] = true, ["vmIds"] = new JsonArray(vm.Id), ["vmNames"] = new JsonArray(vm.Name) };
        var id = await f.SaveJob(job);
        Assert.Equal("Success", (string?)(await f.RunAndWait(id))["status"]);

        var points = (await f.Get($"/api/hyperv/{id}/points"))["vms"]![0]!["points"]!.AsArray();
        // A single run gives exactly one restore point, and its stamp picks the point to restore.
        var stamp = (string)points.Single()!["stamp"]!;
        var folder = ServiceFixture.Temp("Wiederhergestellt");
        // import = false only restores the files into the folder, and the call returns a task that
        // is waited for.
        await WaitTask(await f.Ok($"/api/hyperv/{id}/restore", new { vm = "Server", stamp, folder, newName = "", import = false }));
        var restored = Directory.GetFiles(folder, "Server.vhdx", SearchOption.AllDirectories).Single();
        // The restored disk must match the original bytes, wherever inside the folder it lands.
        Assert.Equal(bytes, File.ReadAllBytes(restored));
        // Exactly one info file from HyperV.InfoFile must come with the restored files.
        Assert.Single(Directory.GetFiles(folder, HyperV.InfoFile, SearchOption.AllDirectories));
    }

    [Fact]
    public async Task VmExportNeedsItsAddonAndWritesVhdxScriptAndReadme()
    {
        StandInDisk("platte-export.img");
        int number = await DiskNumber("platte-export.img");
        var info = await f.Get("/api/vmexport/info");
        var d = info["disks"]!.AsArray().Single(x => (int)x!["number"]! == number)!;
        Assert.Equal(1, (int)d["generation"]!);

        var folder = ServiceFixture.Temp("Export");
        var req = new { disk = number, folder, name = "Mein PC", createInHyperV = false, memoryMb = 4096, cpus = 2 };
        // The export add-on must still be inactive here, so the first request below is refused.
        Assert.False((bool)info["active"]!);
        var (st, err) = await f.Post("/api/vmexport", req);
        Assert.Equal(400, st);
        // The refusal message names the missing add-on unlock, and the same request succeeds after
        // Addon("vmexport").
        Assert.Contains("nicht freigeschaltet", (string?)err?["error"]);
        await Addon("vmexport");
        await WaitTask(await f.Ok("/api/vmexport", req));
        // The export writes into exactly one new subfolder of the chosen folder.
        var dir = Directory.GetDirectories(folder).Single();
        // The subfolder must hold one .vhdx, one .ps1 script and one LIESMICH.txt.
        foreach (var n in new[] { ".vhdx", ".ps1", "LIESMICH.txt" }) Assert.Single(Directory.GetFiles(dir).Where(x => x.EndsWith(n)));
        using var r = new VhdxReader(Directory.GetFiles(dir, "*.vhdx").Single());
        Assert.Equal(18 << 20, r.DiskSize);
    }

    [Fact]
    public async Task DiskHealthReportsTheSmartValues()
    {
        // Writes the health data to the fixture's SMART file, from which the check below reads its
        // values.
        File.WriteAllText(f.SmartFile, JsonSerializer.Serialize(new List<PhysicalDiskHealth>
            { new() { Number = 0, Model = "Test-SSD", Serial = "S-4711", Media = "SSD", Bus = "NVMe", Size = 1L << 40, Health = "Healthy", Temperature = 41, Wear = 3 } }, Json.Options));
        await f.Ok("/api/disk-health/check");
        // The disk is found by "key", which here carries the serial number.
        var d = (await f.Get("/api/disk-health"))["disks"]!.AsArray().Single(x => (string?)x!["key"] == "S-4711")!;
        // A healthy disk at 41 degrees with 3 wear is rated "ok".
        Assert.Equal("ok", (string?)d["level"]);
        Assert.Equal(41, (int)d["temperature"]!);
    }
}
