/*
 * Implements the host interface from a JSON VM list named by DALNOZO_TEST_HYPERV. ListVms reads
 * that file again on every call, and CreateCheckpoint looks its VM up in the result. The import
 * methods only log and return a message without creating anything.
 */
using System.Text.Json;

namespace TalriZa.Core;

/// <summary>
/// DALNOZO_TEST_HYPERV: Pfad einer Datei mit einer JSON-Liste von HyperVVm – liefert die Schnittstelle, damit ohne
/// Hyper-V auf dem Gerät getestet werden kann. Ohne Variable (oder Datei) liefert ListVms null.
/// </summary>
public sealed class TestHyperVHost : IHyperVHost
{
    public List<HyperVVm>? ListVms()
    {
        var path = TestFile;
        if (path is null)
            return null;
        return JsonSerializer.Deserialize<List<HyperVVm>>(File.ReadAllText(path), Json.Options);
    }

    public string CreateCheckpoint(string vmId)
    {
        var vm = ListVms()?.FirstOrDefault(v => v.Id == vmId);
        // Only a VM found with State "Running" gives "PRODUKTION", which PrepareRun records for
        // FinishRun. Any other answer makes PrepareRun warn and back up crash-consistently. The Id
        // match is case-sensitive, unlike the lookup in PrepareRun.
        return vm is not null && vm.Running ? "PRODUKTION" : "AUS";
    }

    public void RemoveCheckpoint(string vmId)
    {
    }

    public string ImportVm(string folder, HyperVManifest manifest, string newName,
                           Action<string> log, CancellationToken ct)
    {
        log($"(Test) VM „{newName}“ würde aus {folder} angelegt.");
        return $"(Test) Die VM „{newName}“ wurde angelegt.";
    }

    public string CreateVmFromVhdx(string folder, string vhdxPath, string name, int generation,
                                   int memoryMb, int cpus, Action<string> log, CancellationToken ct)
    {
        log($"(Test) VM „{name}“ (Generation {generation}) würde aus {vhdxPath} angelegt.");
        return $"(Test) Die VM „{name}“ wurde in Hyper-V angelegt.";
    }

    private static string? TestFile
    {
        get
        {
            var v = Environment.GetEnvironmentVariable("DALNOZO_TEST_HYPERV");
            // An empty variable or a path to a missing file both give null.
            return v is { Length: > 0 } && File.Exists(v) ? v : null;
        }
    }
}
