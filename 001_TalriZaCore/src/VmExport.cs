namespace TalriZa.Core;

/// <summary>
/// Festplatte einer Sicherung als startfähige virtuelle Maschine verpacken.
///
/// Aus einer bildlichen Sicherung wird eine .vhdx – das Hyper-V-Speicherformat – in einem
/// Übergabeordner zusammen mit einem Hyper-V-Anleitungstext und (optional) einem Skript, das
/// auf dem Windows-Rechner <c>New-VM</c> aufruft.
///
/// <b>Netzwerk bewusst getrennt:</b> Läuft der echte PC noch, hätten er und die VM denselben
/// Namen im Netzwerk. Das Skript trennt den Netzwerkadapter, der Anleitungstext weist
/// darauf hin.
/// </summary>
public static class VmExport
{
    public const string Addon = "vmexport";

    /// <summary>Generation passend zur Partitionierung – UEFI (GPT) verlangt Generation 2.</summary>
    public static int GenerationFor(DiskInfo d) =>
        d.Style.Equals("MBR", StringComparison.OrdinalIgnoreCase) ? 1 : 2;

    /// <summary>Liegt der Zielordner auf einer Partition der Festplatte, die exportiert wird?</summary>
    public static bool TargetOnDisk(DiskInfo d, string target)
    {
        // Only drive-letter roots can match a partition; UNC paths and other roots always return
        // false.
        string? drv = Path.GetPathRoot(Path.GetFullPath(target));
        if (drv is null || drv.Length < 2 || drv[1] != ':') return false;
        string letter = drv[..1];
        return d.Partitions.Any(p => p.Letter.Equals(letter, StringComparison.OrdinalIgnoreCase));
    }

    // ------------------------------------------------------------------
    //  Planung und Speicherbedarf
    // ------------------------------------------------------------------

    /// <summary>
    /// Wie viele Bytes belegt das Image? Eine virtuelle Platte braucht nur für tatsächlich
    /// belegte Blöcke Speicherplatz – die freie Kapazität jeder Partition wird abgezogen,
    /// damit der Ziellaufwerk-Test nicht an leeren Bereichen scheitert.
    /// </summary>
    public static long EstimateBytes(DiskInfo d, Func<string, (long total, long free)?> capacity)
    {
        long used = 0;
        foreach (var p in d.Partitions)
        {
            long part;
            // A partition without a letter or without capacity data counts at full size, so the
            // estimate errs high.
            if (p.Letter.Length > 0 && capacity(p.Letter + @":\") is { } c)
                part = Math.Max(0, c.total - c.free);
            else
                part = p.Size;
            used += part;
        }
        // When every partition reports zero usage, or none are listed, the whole disk size is
        // used.
        return used > 0 ? used : d.Size;
    }

    /// <summary>Unterordnername aus dem Rechnernamen (ohne ungültige Zeichen).</summary>
    public static string SafeName(string s)
    {
        // Quote, backtick and dollar are also replaced because the name ends up in a PowerShell
        // string literal.
        var bad = "<>:\"/\\|?*'`$".ToHashSet();
        var clean = new string(s.Trim().Select(c => bad.Contains(c) || c < ' ' ? '_' : c).ToArray())
            .Trim('.', ' ');
        // An empty result, for example a name made only of dots, falls back to "PC".
        return clean.Length > 0 ? (clean.Length > 60 ? clean[..60] : clean) : "PC";
    }

    // ------------------------------------------------------------------
    //  Hyper-V-Skript (PowerShell) – legt die VM auf einem Windows-Rechner an
    // ------------------------------------------------------------------

    /// <summary>Inhalt eines '…'-Textes in PowerShell: jedes Zeichen, das PowerShell als einfaches Anführungszeichen liest (auch ‘ ’ ‚ ‛), wird verdoppelt.</summary>
    static string PsQuote(string s) => System.Text.RegularExpressions.Regex.Replace(s, "['\u2018\u2019\u201A\u201B]", "$0$0");

    /// <summary>
    /// PowerShell-Skript, das mit <c>New-VM</c> eine startfähige VM anlegt und das VHDX darin
    /// befestigt. Die VHDX wird über <c>$PSScriptRoot</c> gefunden, damit der Ordner
    /// woanders liegen kann.
    /// </summary>
    public static string Script(string vmName, string vhdxFile, int generation, int memoryMb, int cpus)
    {
        // $$ makes {{ }} the interpolation markers, so single braces pass through to PowerShell
        // unchanged.
        return $$"""
# DALNOZO-Backup – VM in Hyper-V anlegen
# Rechtsklick › „Mit PowerShell ausführen“ (als Administrator) – auf dem PC/Server mit Hyper-V.
# Die VHDX-Datei muss im selben Ordner liegen wie dieses Skript.
$ErrorActionPreference = 'Stop'
if (-not ([Security.Principal.WindowsPrincipal][Security.Principal.WindowsIdentity]::GetCurrent()).IsInRole([Security.Principal.WindowsBuiltInRole]::Administrator)) {
  Write-Host 'Bitte als Administrator ausführen: PowerShell mit Rechtsklick „Als Administrator ausführen“ öffnen und dieses Skript starten.' -ForegroundColor Yellow; Read-Host 'Enter zum Beenden'; exit 1
}
$name = '{{PsQuote(vmName)}}'
$vhdx = Join-Path $PSScriptRoot '{{PsQuote(vhdxFile)}}'
if (-not (Get-Command New-VM -ErrorAction SilentlyContinue)) { Write-Host 'Hyper-V ist auf diesem PC nicht installiert.' -ForegroundColor Red; Read-Host 'Enter zum Beenden'; exit 1 }
if (Get-VM -Name $name -ErrorAction SilentlyContinue) { $name = $name + ' (' + (Get-Date -Format 'yyyy-MM-dd HH-mm') + ')' }
$vm = New-VM -Name $name -Generation {{generation}} -MemoryStartupBytes {{(long)memoryMb * 1024 * 1024}} -VHDPath $vhdx -Path $PSScriptRoot
Set-VMProcessor -VM $vm -Count {{cpus}}
Set-VMMemory -VM $vm -DynamicMemoryEnabled $true -MinimumBytes 1GB -MaximumBytes {{Math.Max(memoryMb, 2048) * 2L * 1024 * 1024}}
{{(generation == 2 ? "Set-VMFirmware -VM $vm -EnableSecureBoot On -SecureBootTemplate MicrosoftWindows -FirstBootDevice (Get-VMHardDiskDrive -VM $vm | Select-Object -First 1)\ntry { Set-VMKeyProtector -VM $vm -NewLocalKeyProtector; Enable-VMTPM -VM $vm } catch { }" : "")}}
# Netzwerk bewusst NICHT verbunden: Der echte PC hat denselben Namen – erst nach dem Ausschalten des echten PCs verbinden.
Get-VMNetworkAdapter -VM $vm | Disconnect-VMNetworkAdapter
Write-Host "Die VM „$name“ ist angelegt (Generation {{generation}}). Im Hyper-V-Manager starten." -ForegroundColor Green
Read-Host 'Enter zum Beenden'

""";
    }

    /// <summary>Hinweis zum Start in Hyper-V (Text für den Ordner).</summary>
    public static string Readme(string vmName, string vhdxFile, DiskInfo d, int generation, string machine,
        DateTime when)
    {
        // The step text names „In-Hyper-V-anlegen.ps1“, so the script must be written under
        // exactly that file name.
        return $"""
DALNOZO-Backup – Festplatte als virtuelle Maschine (Hyper-V)
=========================================================

PC:          {machine}
Festplatte:  {d.Model} · {Format.Bytes(d.Size)} · {(d.Style.Length > 0 ? d.Style : "?")}{(d.Bus == "USB" ? " · per USB angeschlossen" : "")}
Erstellt:    {when:dd.MM.yyyy HH:mm}
Datei:       {vhdxFile}
Hyper-V:     Generation {generation} ({(generation == 2 ? "UEFI, für GPT-Platten" : "BIOS, für MBR-Platten")})

So starten Sie den PC als VM
----------------------------
1. Diesen Ordner auf den PC/Server mit Hyper-V kopieren (falls er nicht schon dort liegt).
2. „In-Hyper-V-anlegen.ps1“ mit Rechtsklick › „Mit PowerShell ausführen“ starten.
   Das Skript legt die VM „{vmName}“ an (Generation {generation}, Arbeitsspeicher/CPUs wie gewählt, Secure Boot bei Generation 2).
3. Im Hyper-V-Manager die VM starten.

Von Hand geht es auch: Hyper-V-Manager › Neu › Virtueller Computer › Generation {generation} ›
„Vorhandene virtuelle Festplatte verwenden“ › diese VHDX-Datei auswählen.

Wichtig
-------
• Das Netzwerk der VM ist zuerst getrennt. Läuft der echte PC noch, hätten beide denselben Namen im Netzwerk.
  Erst den echten PC ausschalten, dann in Hyper-V den Netzwerkadapter mit einem virtuellen Switch verbinden.
• Windows kann nach dem Umzug eine erneute Aktivierung verlangen (andere „Hardware“). Das ist normal.
• Programme mit Hardware-Bindung (Dongle, Lizenz an den PC gebunden) müssen evtl. neu freigeschaltet werden.
• War BitLocker aktiv, sind die Daten in der VHDX entschlüsselt. Die Datei bitte sicher aufbewahren.
• Startet die VM nicht: bei Generation 2 im Hyper-V-Manager unter Einstellungen › Sicherheit die Vorlage
  „Microsoft UEFI-Zertifizierungsstelle“ wählen oder Secure Boot ausschalten.

Diese Datei ist eine Momentaufnahme. Laufende Sicherungen des echten PCs bleiben davon unberührt.

""";
    }

    public sealed record Request(
        int DiskNumber, string TargetFolder, string VmName, bool CreateInHyperV, int MemoryMb, int Cpus);
}
