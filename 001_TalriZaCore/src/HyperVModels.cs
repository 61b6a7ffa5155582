using System.Text.Json;
using System.Text.Json.Serialization;

namespace TalriZa.Core;

/// <summary>Festplatte einer Hyper-V-VM.</summary>
public sealed class HyperVDisk
{
    /// <summary>
    /// Path of the disk the VM uses directly; when Chain is empty it is the only file backed up for
    /// this disk.
    /// </summary>
    public string Path { get; set; } = "";
    public string ControllerType { get; set; } = "";
    public int ControllerNumber { get; set; }
    public int ControllerLocation { get; set; }
    public long Size { get; set; }
    /// <summary>Differenzierungs-Kette: zuerst die Platte der VM, dann ihre Eltern. Die letzte ist die Basis.</summary>
    public List<string> Chain { get; set; } = new();
}

/// <summary>Hyper-V-VM mit allem, was zum Wiederherstellen gebraucht wird.</summary>
public sealed class HyperVVm
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string State { get; set; } = "";   // Running, Off, Saved, Paused …
    public long MemoryStartup { get; set; }
    public int Generation { get; set; } = 2;
    public int Cpus { get; set; } = 1;
    public string Version { get; set; } = "";
    public string Switch { get; set; } = "";
    public int Checkpoints { get; set; }
    public List<HyperVDisk> Disks { get; set; } = new();
    public List<string> ConfigFiles { get; set; } = new();

    /// <summary>
    /// Compares case-insensitively, so "running" from the host counts as well; every other state,
    /// including Paused and Saved, is treated as not running.
    /// </summary>
    public bool Running => State.Equals("Running", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Sums only the VM's own disk sizes; parent disks listed in Chain are not counted.
    /// </summary>
    public long SizeBytes => Disks.Sum(d => d.Size);
}

/// <summary>Beschreibung im Backup-Ordner – als „DALNOZO-VM.json“ neben den Platten.</summary>
public sealed class HyperVManifest
{
    public string Name { get; set; } = "";
    public string Id { get; set; } = "";
    public int Generation { get; set; } = 2;
    public long MemoryStartup { get; set; }
    public int Cpus { get; set; } = 1;
    public string Version { get; set; } = "";
    public string Switch { get; set; } = "";
    public string Machine { get; set; } = "";
    /// <summary>
    /// Defaults to the moment the object is created, so a manifest built during a run carries that
    /// run's time unless set otherwise.
    /// </summary>
    public DateTime CreatedUtc { get; set; } = DateTime.UtcNow;
    /// <summary>true = VM ausgeschaltet oder per Produktions-Prüfpunkt gesichert; false = „absturzsicher“, wie nach Stromausfall.</summary>
    public bool Consistent { get; set; }
    public List<ManifestDisk> Disks { get; set; } = new();

    public sealed class ManifestDisk
    {
        public string ControllerType { get; set; } = "";
        public int ControllerNumber { get; set; }
        public int ControllerLocation { get; set; }
        /// <summary>
        /// Filled from the sanitized disk label, so a restore can find the disk's folder by the
        /// same name the backup used.
        /// </summary>
        public string Source { get; set; } = "";   // Ordnername der Platte im Backup-Ordner
        /// <summary>Dateiname der Platte im Backup-Ordner.</summary>
        public string File { get; set; } = "";
        /// <summary>Eltern-Platten, von der VM-Platte aus aufwärts (Dateinamen).</summary>
        public List<string> Parents { get; set; } = new();
    }
}
