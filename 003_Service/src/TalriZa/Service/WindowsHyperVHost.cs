using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using TalriZa.Core;
using static TalriZa.Service.WindowsDisk;

namespace TalriZa.Service;

/// <summary>
/// Hyper-V über PowerShell (Modul „Hyper-V“), wie <see cref="WindowsDisk.StartInHyperVAsync"/>.
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class WindowsHyperVHost : IHyperVHost
{
    /// <summary>
    /// Every script here gets this prefix. Exit code 3 means Hyper-V is missing, and ListVms maps
    /// that to null. With 'Stop', any cmdlet error ends the script with a non-zero code.
    /// </summary>
    private const string Missing = "if (-not (Get-Command New-VM -ErrorAction SilentlyContinue)) { 'Hyper-V ist auf diesem PC nicht installiert.'; exit 3 }\n$ErrorActionPreference='Stop'; $ProgressPreference='SilentlyContinue'\n";
    /// <summary>
    /// The name is fixed so that RemoveCheckpoint finds the checkpoint CreateCheckpoint made.
    /// </summary>
    private const string CheckpointName = "DALNOZO-Backup";

    /// <summary>null = Hyper-V fehlt.</summary>
    public List<HyperVVm>? ListVms()
    {
        // @() keeps the JSON an array even for zero or one VM. Depth 5 stops Disks and Chain from
        // being cut off. Chain lists the disk first, then each parent until ParentPath is empty.
        var (code, outp) = PowerShell(Missing + """
            $r = @(Get-VM | ForEach-Object { $vm = $_
              [pscustomobject]@{ Id="$($vm.Id)"; Name=$vm.Name; State="$($vm.State)"; MemoryStartup=[int64]$vm.MemoryStartup; Generation=[int]$vm.Generation
                Cpus=[int]$vm.ProcessorCount; Version="$($vm.Version)"; Switch="$(@($vm.NetworkAdapters)[0].SwitchName)"; Checkpoints=@(Get-VMSnapshot -VM $vm).Count
                Disks=@(Get-VMHardDiskDrive -VM $vm | Where-Object Path | ForEach-Object {
                  $chain = @(); $p = $_.Path; while ($p) { $chain += $p; $p = (Get-VHD -Path $p).ParentPath }
                  [pscustomobject]@{ Path=$_.Path; ControllerType="$($_.ControllerType)"; ControllerNumber=$_.ControllerNumber; ControllerLocation=$_.ControllerLocation; Size=[int64](Get-VHD -Path $_.Path).FileSize; Chain=$chain } })
                ConfigFiles=@(Get-ChildItem -LiteralPath (Join-Path $vm.ConfigurationLocation 'Virtual Machines') -File -Filter "$($vm.Id)*" -ErrorAction SilentlyContinue | ForEach-Object FullName) } })
            ConvertTo-Json -InputObject $r -Depth 5 -Compress
            """, 180);
        if (code == 3) return null;
        // Any output before the JSON array is skipped.
        var start = outp.IndexOf('[');
        if (code != 0 || start < 0) throw new BackupException("HYPERV", "Die virtuellen Maschinen konnten nicht gelesen werden: " + outp.Trim(),
            "Läuft der Dienst „Hyper-V-Verwaltung“ (vmms)?");
        // Web defaults match property names case-insensitively. A null result becomes an empty
        // list.
        return JsonSerializer.Deserialize<List<HyperVVm>>(outp[start..], new JsonSerializerOptions(JsonSerializerDefaults.Web)) ?? new();
    }

    /// <summary>„PRODUKTION“ bei Erfolg, „AUS“ bei ausgeschalteter VM, sonst der Grund.</summary>
    public string CreateCheckpoint(string vmId)
    {
        // Der Prüfpunkt-Typ der VM wird nur für diesen einen Prüfpunkt umgestellt
        var (code, outp) = PowerShell(Missing + $$"""
            $vm = Get-VM -Id {{PsString(vmId)}}
            if ($vm.State -ne 'Running') { 'AUS'; exit }
            $old = $vm.CheckpointType
            Set-VM -VM $vm -CheckpointType ProductionOnly
            try { Checkpoint-VM -VM $vm -SnapshotName '{{CheckpointName}}'; 'PRODUKTION' } finally { Set-VM -VM $vm -CheckpointType $old }
            """, 600);
        // ProductionOnly fails instead of falling back to a standard checkpoint, and the finally
        // block restores the old type even then. Only the last output line carries the result
        // marker.
        var last = outp.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).LastOrDefault() ?? "";
        return code == 0 ? last : outp.Trim();
    }

    public void RemoveCheckpoint(string vmId) =>
        Run($"Get-VM -Id {PsString(vmId)} | Get-VMSnapshot -Name '{CheckpointName}' | Remove-VMSnapshot", 600, default, "Der Prüfpunkt konnte nicht entfernt werden: ");

    public string ImportVm(string folder, HyperVManifest manifest, string newName, Action<string> log, CancellationToken ct)
    {
        // Jede Platte liegt im Ordner ihres Quellennamens, Eltern in „<Quelle> Eltern <k>“ (wie HyperVRestore sie zurückschreibt);
        // ein gemeinsamer Elternteil liegt nur unter einer Platte und wird im ganzen Ordner gesucht
        string Find(string source, string file) => Path.Combine(folder, source, file) is var p && File.Exists(p) ? p
            : Directory.EnumerateFiles(folder, file, SearchOption.AllDirectories).FirstOrDefault()
            ?? throw new BackupException("HYPERV", $"Die Platte „{file}“ fehlt in {folder}.", "Die Wiederherstellung vollständig durchlaufen lassen und erneut versuchen.");
        // With no stored size, 2L << 30 = 2,147,483,648 bytes (2 GiB) is used. -NoVHD because the
        // disks are attached below, after their chains are relinked.
        var s = new StringBuilder($"$vm = New-VM -Name {PsString(newName)} -Generation {manifest.Generation} -MemoryStartupBytes {(manifest.MemoryStartup > 0 ? manifest.MemoryStartup : 2L << 30)} -NoVHD -Path {PsString(folder)}\n");
        s.Append($"Set-VMProcessor -VM $vm -Count {Math.Max(1, manifest.Cpus)}\n");
        foreach (var d in manifest.Disks)
        {
            // chain[0] is the disk itself, followed by its parents in order. Parent k comes from
            // "<Source> Eltern k", e.g. two parents give [disk, "Src Eltern 1\a", "Src Eltern
            // 2\b"].
            var chain = d.Parents.Select((f, k) => Find($"{d.Source} Eltern {k + 1}", f)).Prepend(Find(d.Source, d.File)).ToList();
            // Differenz-Platten auf die zurückgeschriebenen Eltern zeigen lassen
            for (int i = 0; i + 1 < chain.Count; i++) s.Append($"Set-VHD -Path {PsString(chain[i])} -ParentPath {PsString(chain[i + 1])}\n");
            // SCSI controllers are added until index ControllerNumber exists, e.g. number 1 needs
            // two controllers.
            if (d.ControllerType == "SCSI") s.Append($"while (@(Get-VMScsiController -VM $vm).Count -le {d.ControllerNumber}) {{ Add-VMScsiController -VM $vm }}\n");
            s.Append($"Add-VMHardDiskDrive -VM $vm -ControllerType {d.ControllerType} -ControllerNumber {d.ControllerNumber} -ControllerLocation {d.ControllerLocation} -Path {PsString(chain[0])}\n");
        }
        // The first attached disk, i.e. the first entry in manifest.Disks, becomes the boot
        // device.
        if (manifest.Generation == 2) s.Append("Set-VMFirmware -VM $vm -FirstBootDevice (Get-VMHardDiskDrive -VM $vm | Select-Object -First 1)\n");
        log($"VM „{newName}“ wird aus {folder} angelegt …");
        Run(s.ToString(), 600, ct, "Die virtuelle Maschine konnte nicht angelegt werden: ");
        // Netzwerk bleibt getrennt: die ursprüngliche VM könnte noch laufen
        log(manifest.Switch.Length > 0 ? $"Netzwerk nicht verbunden – bei Bedarf in Hyper-V mit „{manifest.Switch}“ verbinden." : "Netzwerk nicht verbunden.");
        return $"Die VM „{newName}“ wurde in Hyper-V angelegt.";
    }

    public string CreateVmFromVhdx(string folder, string vhdxPath, string name, int generation, int memoryMb, int cpus,
        Action<string> log, CancellationToken ct)
    {
        log($"VM „{name}“ (Generation {generation}) wird aus {vhdxPath} angelegt …");
        // memoryMb is widened to long before multiplying: 4096 MB gives 4,294,967,296 bytes, which
        // is beyond int range. Key protector and TPM are optional, and a failure there is ignored
        // so the VM is still created.
        Run($"""
            $vm = New-VM -Name {PsString(name)} -Generation {generation} -MemoryStartupBytes {(long)memoryMb * 1024 * 1024} -VHDPath {PsString(vhdxPath)} -Path {PsString(folder)}
            Set-VMProcessor -VM $vm -Count {cpus}
            {(generation == 2 ? "Set-VMFirmware -VM $vm -EnableSecureBoot On -SecureBootTemplate MicrosoftWindows -FirstBootDevice (Get-VMHardDiskDrive -VM $vm | Select-Object -First 1)\ntry { Set-VMKeyProtector -VM $vm -NewLocalKeyProtector; Enable-VMTPM -VM $vm } catch { }" : "")}
            Get-VMNetworkAdapter -VM $vm | Disconnect-VMNetworkAdapter
            """, 600, ct, "Die virtuelle Maschine konnte nicht angelegt werden: ");
        return $"Die VM „{name}“ wurde in Hyper-V angelegt.";
    }

    /// <summary>
    /// The Missing prefix is added here too, so a missing Hyper-V surfaces as this error carrying
    /// its message.
    /// </summary>
    private static void Run(string script, int timeoutSeconds, CancellationToken ct, string error)
    {
        var (code, outp) = PowerShell(Missing + script, timeoutSeconds, ct);
        if (code != 0) throw new BackupException("HYPERV", error + outp.Trim(), "Im Hyper-V-Manager nachsehen.");
    }
}
