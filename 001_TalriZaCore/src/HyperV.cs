using System.IO;

namespace TalriZa.Core;

/// <summary>Hyper-V-Zusatz (freischaltbar, Zusatz-ID „hyperv“): Sicherung von VMs als eigener Sicherungs-Typ. Je VM werden
/// alle Festplatten (mit ihren Eltern-Platten) und Konfigurationsdateien gesichert, bei laufender VM auf Wunsch nach einem
/// Produktions-Prüfpunkt, dazu eine Beschreibung im Backup-Ordner („DALNOZO-VM.json“). Die angelegten Prüfpunkte werden nach
/// dem Lauf wieder entfernt. Ohne freigeschalteten Zusatz (oder wenn Hyper-V fehlt) entsteht ein verständlicher Fehler.</summary>
public static class HyperV
{
    /// <summary>Zusatz-ID (wie der Eintrag in „zusatz.json“).</summary>
    public const string Addon = "hyperv";

    /// <summary>Beschreibungs-Datei im Backup-Ordner.</summary>
    public const string InfoFile = "DALNOZO-VM.json";

    /// <summary>Host-Schnittstelle (Standard: Test-Host über DALNOZO_TEST_HYPERV).</summary>
    public static IHyperVHost Host { get; set; } = new TestHyperVHost();

    /// <summary>VM-Name in der Form, die für Quellennamen verwendet wird.</summary>
    public static string Safe(string vm) => TargetResolver.Safe(vm);

    /// <summary>Quellenname der n-ten Festplatte einer VM.</summary>
    public static string DiskLabel(string vm, int n) => $"{Safe(vm)} – Platte {n}";

    /// <summary>Quellenname einer Konfigurationsdatei einer VM.</summary>
    public static string ConfigLabel(string vm, string ext) => Safe(vm) + " – Konfiguration " + ext.TrimStart('.').ToLowerInvariant();
    public static string InfoLabel(string vm) => Safe(vm) + " – Info";

    /// <summary>true, wenn die Quelle (Quellenname) zu dieser VM gehört.</summary>
    public static bool IsVmSource(string sourceName, string vm)
        => sourceName.StartsWith(Safe(vm) + " – ", StringComparison.OrdinalIgnoreCase);

    /// <summary>Arbeitsordner für die Beschreibungs-Dateien einer Sicherung.</summary>
    private static string StageDir(string jobId) => Path.Combine(AppPaths.TempDir, Addon, jobId);

    /// <summary>Setzt die Quellen einer Hyper-V-Sicherung aus der Auswahl (VM-Kennungen als „hyperv:Kennung“).</summary>
    public static void ApplyToJob(BackupJob job)
    {
        job.Sources = new();
        job.SourceLabels = new();
        for (int i = 0; i < job.HyperV.VmIds.Count; i++)
        {
            // If there are fewer names than IDs, the ID is used as the display label.
            string name = i < job.HyperV.VmNames.Count ? job.HyperV.VmNames[i] : job.HyperV.VmIds[i];
            const string marker = "hyperv:";
            var key = marker + job.HyperV.VmIds[i];
            job.Sources.Add(key);
            job.SourceLabels[key] = name;
        }
        // Disk images of running VMs are held open, so they are read through a shadow copy; hidden
        // files and large files are allowed too.
        job.UseShadowCopy = true;
        job.IncludeHidden = true;
        job.MaxFileSizeGB = 0;          // keine Dateigröße-Grenze für Festplatten-Bilder
        job.Excludes = new();
    }

    /// <summary>Ersetzt die Quellen durch die Festplatten und Konfigurationsdateien der gewählten VMs und schreibt die
    /// Beschreibungs-Dateien – gibt die VM-Kennungen mit einem angelegten Produktions-Prüfpunkt für <see cref="FinishRun"/>
    /// zurück. Fehler (kein freigeschalteter Zusatz, Hyper-V fehlt, keine VMs gefunden) erklären, was zu tun ist.</summary>
    public static List<string> PrepareRun(BackupJob job, IPlatform platform, Action<string> log, Action<string> warn)
    {
        if (!Addons.IsActive(Addon))
            throw new BackupException("HYPERV-ZUSATZ",
                "Der Zusatz „Hyper-V sichern“ ist auf diesem PC nicht freigeschaltet.",
                "Im Programm unter „Hyper-V“ freischalten oder bei TalriZa melden.");
        var all = Host.ListVms()
            ?? throw new BackupException("HYPERV-FEHLT",
                "Hyper-V ist auf diesem PC nicht installiert oder nicht erreichbar.",
                "Hyper-V in den Windows-Features einschalten bzw. den Hyper-V-Dienst starten.");
        var stage = StageDir(job.Id);
        // Leftover manifests from an earlier run of the same job are removed; if deletion fails,
        // the directory is still recreated and the files overwritten.
        try { if (Directory.Exists(stage)) Directory.Delete(stage, recursive: true); } catch { }
        Directory.CreateDirectory(stage);
        job.Sources = new();
        job.SourceLabels = new();
        var checkpointed = new List<string>();
        // A later step that fails (a manifest, the next checkpoint) must not leave the
        // checkpoints made so far in Hyper-V.
        try
        {
            for (int i = 0; i < job.HyperV.VmIds.Count; i++)
            {
                var id = job.HyperV.VmIds[i];
                // Matching by ID first and then by name keeps a VM whose ID changed after it was
                // re-imported under the same name.
                var vm = all.FirstOrDefault(v => v.Id.Equals(id, StringComparison.OrdinalIgnoreCase))
                         ?? all.FirstOrDefault(v => i < job.HyperV.VmNames.Count
                             && v.Name.Equals(job.HyperV.VmNames[i], StringComparison.OrdinalIgnoreCase));
                if (vm is null)
                {
                    warn($"Die virtuelle Maschine „{(i < job.HyperV.VmNames.Count ? job.HyperV.VmNames[i] : id)}“ wurde nicht gefunden (gelöscht oder umbenannt?) – übersprungen.");
                    continue;
                }
                if (vm.Checkpoints > 0)
                    warn($"„{vm.Name}“ hat {vm.Checkpoints} eigene Prüfpunkt(e). Gesichert werden alle Prüfpunkt-Dateien; zum Wiederherstellen als neue VM bitte die Prüfpunkte vorher in Hyper-V zusammenführen (löschen).");
                bool consistent = false;
                // A stopped VM is consistent on disk; a running VM without the option, or with a
                // failed checkpoint, is only crash-consistent.
                if (vm.Running && job.HyperV.Consistent)
                {
                    var res = Host.CreateCheckpoint(vm.Id);
                    if (res == "PRODUKTION")
                    {
                        consistent = true;
                        // Only VMs with a checkpoint created here are returned, so FinishRun removes
                        // no checkpoints it did not make.
                        checkpointed.Add(vm.Id);
                        log($"„{vm.Name}“: Produktions-Prüfpunkt erstellt – Windows in der VM hat alles sauber weggeschrieben.");
                    }
                    else
                    {
                        warn($"„{vm.Name}“: Kein Produktions-Prüfpunkt möglich ({res}). Gesichert wird trotzdem – aber nur „absturzsicher“, als wäre der VM der Strom weggenommen worden. Abhilfe: in der VM die Hyper-V-Integrationsdienste („Sicherung“) einschalten.");
                    }
                }
                else if (!vm.Running)
                {
                    consistent = true;
                    log($"„{vm.Name}“ ist ausgeschaltet – wird direkt gesichert.");
                }
                // Beschreibungs-Datei
                var manifest = new HyperVManifest
                {
                    Name = vm.Name, Id = vm.Id, Generation = vm.Generation, MemoryStartup = vm.MemoryStartup,
                    Cpus = vm.Cpus, Version = vm.Version, Switch = vm.Switch,
                    // Gerät, auf dem diese VM läuft
                    Machine = platform.MachineName, Consistent = consistent,
                };
                int n = 0;
                foreach (var d in vm.Disks)
                {
                    n++;
                    var label = DiskLabel(vm.Name, n);
                    // Without a known chain, the disk path alone is backed up as a base disk.
                    var chain = d.Chain.Count > 0 ? d.Chain : new List<string> { d.Path };
                    for (int k = 0; k < chain.Count; k++)
                    {
                        // The disk itself gets the plain label; parents are numbered upward from 1,
                        // matching the order of Parents in the manifest.
                        var l = k == 0 ? label : $"{label} Eltern {k}";
                        job.Sources.Add(chain[k]);
                        job.SourceLabels[chain[k]] = l;
                    }
                    manifest.Disks.Add(new HyperVManifest.ManifestDisk
                    {
                        ControllerType = d.ControllerType, ControllerNumber = d.ControllerNumber,
                        ControllerLocation = d.ControllerLocation, Source = Safe(label),
                        File = Path.GetFileName(chain[0]),
                        Parents = chain.Skip(1).Select(Path.GetFileName).Select(x => x!).ToList(),
                    });
                }
                // Konfigurationsdateien (kein Festplatten-Bild)
                foreach (var cfg in vm.ConfigFiles)
                {
                    job.Sources.Add(cfg);
                    job.SourceLabels[cfg] = ConfigLabel(vm.Name, Path.GetExtension(cfg));
                }
                var manifestDir = Path.Combine(stage, TargetResolver.Safe(vm.Name));
                Directory.CreateDirectory(manifestDir);
                Json.WriteAtomic(Path.Combine(manifestDir, InfoFile), manifest);
                // The VM's folder in the stage directory is added as its own source so the
                // description ends up in the backup next to the disks.
                job.Sources.Add(manifestDir);
                job.SourceLabels[manifestDir] = InfoLabel(vm.Name);
                log($"„{vm.Name}“: {vm.Disks.Count} Platte(n), {Format.Bytes(vm.SizeBytes)}.");
            }
        }
        catch { FinishRun(checkpointed, log); throw; }
        // Empty only if no selected VM was found, since every VM found adds at least its manifest
        // folder.
        if (job.Sources.Count == 0)
            throw new BackupException("HYPERV-LEER",
                "Keine der gewählten virtuellen Maschinen wurde gefunden.",
                "Backup bearbeiten und die VMs neu auswählen.");
        return checkpointed;
    }

    /// <summary>Nach dem Lauf: die angelegten Prüfpunkte wieder entfernen (Hyper-V führt sie im Hintergrund zusammen).</summary>
    public static void FinishRun(List<string> checkpointed, Action<string> log)
    {
        foreach (var id in checkpointed)
        {
            // A failure for one VM is logged and the loop continues, so the remaining checkpoints
            // are still removed.
            try { Host.RemoveCheckpoint(id); log("Prüfpunkt von DALNOZO-Backup wieder entfernt (Hyper-V führt ihn im Hintergrund zusammen)."); }
            catch (Exception ex) { log("Der Prüfpunkt von DALNOZO-Backup konnte nicht entfernt werden: " + ex.Message + " – bitte in Hyper-V „DALNOZO-Backup“ löschen."); }
        }
    }
}
