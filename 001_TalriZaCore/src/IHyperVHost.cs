/*
 * Declares what a Hyper-V host offers: listing VMs, creating and removing a checkpoint, importing
 * a VM from a manifest, and creating one from a VHDX.
 */
namespace TalriZa.Core;

public interface IHyperVHost
{
    List<HyperVVm> ListVms();
    string CreateCheckpoint(string vmId);
    void RemoveCheckpoint(string vmId);
    string ImportVm(string folder, HyperVManifest manifest, string newName, Action<string> log, CancellationToken ct);
    string CreateVmFromVhdx(string folder, string vhdxPath, string name, int generation, int memoryMb, int cpus,
        Action<string> log, CancellationToken ct);
}
