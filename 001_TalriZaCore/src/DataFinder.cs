/*
 * Builds a list of FoundItem suggestions for a backup by scanning the Windows folder layout
 * described by an Env record. Current produces that Env either from the running machine or, when a
 * test environment variable names an existing folder, from that folder's subfolders, which are
 * treated as drives. Find then runs fixed stages in order: user profiles, shared public documents,
 * per-user mail data, a per-user transfer folder, browser presence, the Programs table, and
 * leftover top-level drive folders. Stage 5 relies on the paths gathered by the earlier stages so
 * it does not list them again, and a final pass demotes items that already lie inside a
 * recommended user folder. Sizes come from SizeOf, which stops after about 1.5 seconds and marks
 * the result as cut.
 */
using System.Diagnostics;

namespace TalriZa.Core;

/// <summary>
/// Sucht auf dem PC automatisch nach allem, was man wahrscheinlich sichern will:
/// Benutzerordner, Outlook/Thunderbird, Fachsoftware von Hand (Lexware, DATEV, Buhl …)
/// und alles, was Programme im Hauptordner oder im Ordner „Documents“ angelegt
/// haben und was nicht ohnehin schon in einem der Benutzerordner liegt.
/// </summary>
public static class DataFinder
{
    /// <summary>Wo auf diesem Windows-PC alles zu finden ist.</summary>
    public sealed record Env(
        List<string> Drives,      // Laufwerks-Wurzeln, z. B. [C:\, D:\]
        string SystemDrive,       // das Windows-Laufwerk, z. B. C:\
        string UsersRoot,         // Users unter dem Windows-Laufwerk
        string ProgramData,       // ProgramData unter dem Windows-Laufwerk
        string Public);           // Public unter dem Windows-Laufwerk

    /// <summary>
    /// Erkennt die Pfade des laufenden Windows-PCs.
    /// Test-Schalter (DALNOZO_TEST_FINDROOT): Dann sucht der Finder unter diesem Ordner
    /// wie unter C:\ mit allen Laufwerks-Unterordnern – so lässt sich der Finder
    /// mit einer nachgebauten Festplatte testen.
    /// </summary>
    public static Env Current()
    {
        // In test mode each immediate subfolder stands in for a drive root. They are sorted, so
        // the alphabetically first one becomes the system drive: subfolders "C" and "D" make
        // ".../C" the system drive. With no subfolders, the test folder itself is the system drive
        // and the drive list is empty.
        var test = Environment.GetEnvironmentVariable("DALNOZO_TEST_FINDROOT");
        if (!string.IsNullOrEmpty(test) && Directory.Exists(test))
        {
            var drives = Directory.GetDirectories(test).OrderBy(x => x).ToList();
            string sys = drives.FirstOrDefault() ?? test;
            return new Env(drives, sys,
                Path.Combine(sys, "Users"), Path.Combine(sys, "ProgramData"),
                Path.Combine(sys, "Users", "Public"));
        }

        // GetPathRoot of the Windows folder yields a root such as "C:\"; a null result falls back
        // to "C:\".
        string systemDrive = Path.GetPathRoot(
            Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\";

        // Only fixed drives that report ready are collected. A drive that throws is skipped by the
        // inner catch. If GetDrives itself fails, the list stays empty and stages 4 and 5 search
        // no drive roots.
        var allDrives = new List<string>();
        try
        {
            foreach (var d in DriveInfo.GetDrives())
                try { if (d.IsReady && d.DriveType == DriveType.Fixed) allDrives.Add(d.RootDirectory.FullName); }
                catch { }
        }
        catch { }

        // Der Ordner „Public“ heißt in einer übersetzten Windows-Version anders –
        // in Deutschland „Öffentlich“. Darum den echten Ort aus der Umgebungsvariable nehmen.
        string publicDir = Environment.GetEnvironmentVariable("PUBLIC")
                           ?? Path.Combine(systemDrive, "Users", "Public");
        // Outside test mode, ProgramData comes from CommonApplicationData rather than being
        // combined from the system drive path.
        return new Env(allDrives, systemDrive,
            Path.Combine(systemDrive, "Users"),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), publicDir);
    }

    /// <summary>
    /// Profile folder names that are never treated as real users, compared case-insensitively. Find
    /// also skips any name starting with "." or "defaultuser".
    /// </summary>
    static readonly HashSet<string> SkipUsers = new(StringComparer.OrdinalIgnoreCase)
    {
        "Public", "Default", "Default User", "All Users", "defaultuser0", "defaultuser100000",
        "WDAGUtilityAccount", "Öffentlich", "biubackup-svc"
    };

    /// <summary>
    /// Top-level drive folder names that stage 5 never offers as extra folders, compared
    /// case-insensitively.
    /// </summary>
    static readonly HashSet<string> SkipRoot = new(StringComparer.OrdinalIgnoreCase)
    {
        "Windows", "Program Files", "Program Files (x86)", "ProgramData", "Users", "Benutzer",
        "PerfLogs", "Recovery", "System Volume Information", "$Recycle.Bin", "$RECYCLE.BIN",
        "$WinREAgent", "$Windows.~BT", "$Windows.~WS", "$SysReset", "Config.Msi",
        "Documents and Settings", "MSOCache", "Intel", "AMD", "NVIDIA", "Drivers", "OneDriveTemp",
        "inetpub", "ESD", "Windows.old", "_biubackup", "DALNOZO-Backup", "Boot", "EFI", "swapfile.sys",
        "Temp", "tmp", "found.000", "XboxGames", "WindowsApps", "Microsoft"
    };

    /// <summary>Bekannte Programme und wo ihre eigenen Daten liegen.</summary>
    static readonly Program[] Programs =
    [
        new("AntragNI", ["AntragNI", "ANDI", "AntragNI*"], ["{pd}/AntragNI*", "{docs}/AntragNI*"],
            "Agrarantrag Niedersachsen – Antragsdaten"),
        new("BHZP", ["BHZP", "BHZP*"], ["{pd}/BHZP*", "{docs}/BHZP*"],
            "BHZP – Daten der Sauenplaner-/Zucht-Software"),
        new("WISO Mein Büro", ["Buhl*", "WISO*", "MeinBuero*", "Mein Büro*"],
            ["{pd}/Buhl*", "{pd}/WISO*", "{pd}/MeinBuero*", "{pd}/Mein Büro*",
             "{pub}/Documents/Buhl*", "{pub}/Documents/WISO*", "{docs}/Buhl*", "{docs}/WISO*",
             "{docs}/Mein Büro*", "{docs}/MeinBuero*"],
            "Buhl / WISO – Datenbank, Belege und Einstellungen"),
        new("Lexware", ["Lexware*"], ["{pd}/Lexware*", "{pub}/Documents/Lexware*", "{docs}/Lexware*"],
            "Lexware – Firmendaten (zusätzlich die Datensicherung im Programm nutzen)"),
        new("DATEV", ["DATEV*"], ["{pd}/DATEV*"],
            "DATEV – bitte zusätzlich mit der DATEV-Datensicherung prüfen"),
        new("Thunderbird", [], ["{roam}/Thunderbird/Profiles"],
            "E-Mails, Adressbuch und Einstellungen von Thunderbird"),
        new("Sage / GS-Office", ["Sage*", "GSOffice*"], ["{pd}/Sage*", "{pub}/Documents/Sage*"],
            "Sage – Firmendaten"),
        new("orgaMAX", ["orgaMAX*", "deltra*"], ["{pd}/deltra*", "{pub}/Documents/orgaMAX*"],
            "orgaMAX – Firmendaten"),
    ];

    /// <summary>
    /// RootFolders are wildcard folder names matched directly under every drive root. Each DataGlob
    /// starts with a placeholder that Find resolves: {pd} to ProgramData, {pub} to the public
    /// folder, {docs} to each user's Documents and {roam} to each user's AppData\Roaming. A
    /// "/"-separated relative path follows, in which segments containing "*" are wildcards.
    /// </summary>
    sealed record Program(string Name, string[] RootFolders, string[] DataGlobs, string Note);

    /// <summary>Sucht alles, was man wahrscheinlich sichern will.</summary>
    public static List<FoundItem> Find(Env env, CancellationToken ct = default)
    {
        // Items are appended stage by stage, and the final projection keeps that order.
        var items = new List<FoundItem>();

        // 1) Alle Benutzer-Ordner
        var users = new List<(string Name, string Path)>();
        // A profile counts as a user only if its name is not skipped and at least one of the six
        // library folders holds a file other than desktop.ini or Thumbs.db directly inside it;
        // HasFiles is not deep here.
        if (Directory.Exists(env.UsersRoot))
            foreach (var ud in SafeDirs(env.UsersRoot))
            {
                var nm = Path.GetFileName(ud);
                if (SkipUsers.Contains(nm) || nm.StartsWith('.') || nm.StartsWith("defaultuser", StringComparison.OrdinalIgnoreCase)) continue;
                // Gibt es einen wirklichen Benutzer (eine der typischen Bibliotheken)?
                if (!new[] { "Desktop", "Documents", "Pictures", "Downloads", "Music", "Videos" }
                        .Any(sub => HasFiles(Path.Combine(ud, sub)))) continue;
                // The users list drives stages 2 to 4. The profile's size leaves out the AppData
                // folder directly under it, which matches the note that program caches are not
                // included.
                users.Add((nm, ud));
                var (sz, cut) = SizeOf(ud, ct, skipAppData: true);
                items.Add(new FoundItem("Benutzerordner", $"Benutzer „{nm}“ (ganzer Ordner)", ud,
                    "Desktop, Dokumente, Bilder, Downloads, Musik, Videos usw. – Zwischenspeicher von Programmen werden nicht mitgesichert.",
                    true, sz, cut));
            }

        // Öffentliche Dokumente – für alle Benutzer geteilt
        if (Directory.Exists(env.Public))
        {
            // Public Documents is listed only when it holds a real file, and it is not
            // recommended.
            var pub = Path.Combine(env.Public, "Documents");
            if (HasFiles(pub))
            {
                var (sz, cut) = SizeOf(pub, ct);
                items.Add(new FoundItem("Benutzerordner", "Öffentliche Dokumente (für alle Benutzer)", pub,
                    "Hier legen manche Programme ihre Daten ab.", false, sz, cut));
            }
        }

        // 2) Outlook, Signaturen, Kontakte, Thunderbird – im Benutzerordner
        foreach (var (nm, ud) in users)
        {
            // Cancellation throws at the top of each user, program and drive loop. Inside SizeOf
            // it only ends the measurement with a cut result.
            ct.ThrowIfCancellationRequested();
            // Outlook-Datendateien liegen oft unter „Dokumente“ – aber nicht immer
            var cands = new[]
            {
                Path.Combine(ud, "AppData", "Local", "Microsoft", "Outlook"),
                Path.Combine(ud, "Documents", "Outlook-Dateien"),
                Path.Combine(ud, "Documents", "Outlook Files"),
                Path.Combine(ud, "Documents", "Outlook"),
            };
            // In each candidate folder, .pst files give a recommended item, and only when there
            // are none do .ost files give an unrecommended one. The note names at most four files;
            // six files show four names plus " …". The size sums the file lengths, counting
            // unreadable files as 0.
            foreach (var dir in cands)
            {
                var pst = SafeFiles(dir, "*.pst").ToList();
                var ost = SafeFiles(dir, "*.ost").ToList();
                if (pst.Count > 0)
                    items.Add(new FoundItem("E-Mail und Kontakte", $"Outlook-Datendateien (.pst) – {nm}", dir,
                        $"{pst.Count} Datei(en): {string.Join(", ", pst.Take(4).Select(Path.GetFileName))}{(pst.Count > 4 ? " …" : "")}. Am besten sichern, während Outlook geschlossen ist (DALNOZO-Backup nutzt sonst die Schattenkopie).",
                        true, pst.Sum(LenOf)));
                else if (ost.Count > 0)
                    items.Add(new FoundItem("E-Mail und Kontakte", $"Outlook-Zwischenspeicher (.ost) – {nm}", dir,
                        "Nur .ost-Dateien: Die E-Mails liegen beim Mail-Anbieter (Exchange/IMAP/Microsoft 365) – Sichern ist meist nicht nötig.",
                        false, ost.Sum(LenOf)));
            }

            // Signatures sit under AppData\Roaming. Only the byte count from SizeOf is used, so
            // its cut flag is not passed on.
            var sig = Path.Combine(ud, "AppData", "Roaming", "Microsoft", "Signatures");
            if (HasFiles(sig)) items.Add(new FoundItem("E-Mail und Kontakte", $"Outlook-Signaturen – {nm}", sig,
                "E-Mail-Signaturen (liegen in AppData und werden beim Benutzerordner sonst nicht mitgesichert).",
                true, SizeOf(sig, ct).bytes));

            // Contacts qualify when the folder has .contact or .vcf files at its top level;
            // subfolders are not searched.
            var kontakte = Path.Combine(ud, "Contacts");
            if (SafeFiles(kontakte, "*.contact").Any() || SafeFiles(kontakte, "*.vcf").Any())
                items.Add(new FoundItem("E-Mail und Kontakte", $"Windows-Kontakte – {nm}", kontakte,
                    "Adressbuch von Windows.", true, SizeOf(kontakte, ct).bytes));

            // Recommended only when the Profiles folder has at least one subfolder; loose files
            // alone do not count.
            var tb = Path.Combine(ud, "AppData", "Roaming", "Thunderbird", "Profiles");
            if (Directory.Exists(tb) && SafeDirs(tb).Any())
            {
                var (sz, cut) = SizeOf(tb, ct);
                items.Add(new FoundItem("E-Mail und Kontakte", $"Thunderbird (E-Mails, Adressbuch) – {nm}", tb,
                    "Thunderbird vor dem Backup möglichst schließen.", true, sz, cut));
            }
        }

        // 3) DALNOZO-Transfer
        foreach (var (nm, ud) in users)
        {
            // Only existence is checked, so an empty transfer folder is still listed.
            var tr = Path.Combine(ud, "DALNOZO-Transfer");
            if (Directory.Exists(tr))
            {
                var (sz, cut) = SizeOf(tr, ct);
                items.Add(new FoundItem("Programme und Fachsoftware", $"DALNOZO-Transfer – {nm}", tr,
                    "Transferordner und die verschlüsselte Einstellungs-Sicherung. Vor jeder Sicherung werden die Einstellungen automatisch frisch geschrieben.",
                    true, sz, cut));
            }
        }

        // 3b) Browser – sagen wir, man kann sie über das Browser-Backup sichern
        var browsers = new List<string>();
        // A browser name is added once for each user who has its profile folder, and Distinct in
        // the title removes repeats: two users with the same browser list it once. The item has an
        // empty path, a null size and "browser" as its last argument. The empty path also makes
        // the final pass return it unchanged.
        foreach (var (nm, ud) in users)
        {
            if (Directory.Exists(Path.Combine(ud, "AppData", "Local", "Google", "Chrome", "User Data"))) browsers.Add("Chrome");
            if (Directory.Exists(Path.Combine(ud, "AppData", "Local", "Microsoft", "Edge", "User Data"))) browsers.Add("Edge");
            if (Directory.Exists(Path.Combine(ud, "AppData", "Roaming", "Mozilla", "Firefox", "Profiles"))) browsers.Add("Firefox");
        }
        if (browsers.Count > 0)
            items.Add(new FoundItem("Browser", $"Lesezeichen und Passwörter ({string.Join(", ", browsers.Distinct())})", "",
                "Dafür gibt es ein eigenes Backup „Browser-Daten“ – sichert Lesezeichen, gespeicherte Passwörter und Einstellungen.",
                false, null, false, "browser"));

        // 4) Daten, die Programme im Hauptordner oder im Ordner „Documents“ abgelegt haben
        var docsOf = users.Select(u => Path.Combine(u.Path, "Documents")).ToList();
        // One Documents path and one Roaming path are built per accepted user, so {docs} and
        // {roam} globs run once for each user.
        var roamOf = users.Select(u => Path.Combine(u.Path, "AppData", "Roaming")).ToList();

        // Candidate folders for a program come from two sources: its root-folder patterns on every
        // drive, and its data globs under the resolved base folders.
        foreach (var p in Programs)
        {
            ct.ThrowIfCancellationRequested();
            var roots = new List<string>();
            // A root pattern such as "X*" matches any top-level folder whose name starts with X on
            // each drive, ignoring case.
            foreach (var d in env.Drives)
                foreach (var rf in p.RootFolders) roots.AddRange(Glob(d, rf));
            foreach (var g in p.DataGlobs)
            {
                // A glob without one of the four known placeholders gets no base folders and finds
                // nothing.
                string[] baseDirs = g.StartsWith("{pd}") ? [env.ProgramData]
                    : g.StartsWith("{pub}") ? [env.Public]
                    : g.StartsWith("{docs}") ? [.. docsOf]
                    : g.StartsWith("{roam}") ? [.. roamOf] : [];
                // Everything after the closing brace, minus leading slashes, is the relative path:
                // "{pub}/Documents/Foo*" becomes "Documents/Foo*".
                var rel = g[(g.IndexOf('}') + 1)..].TrimStart('/');
                foreach (var bd in baseDirs)
                    roots.AddRange(GlobPath(bd, rel));
            }
            // Duplicates that differ only in case are dropped, since a root pattern and a data
            // glob can match the same folder. A folder counts only if some non-system file exists
            // anywhere below it. The Thunderbird entry is skipped here because stage 2 already
            // lists each user's profiles, although its candidate folders are still computed.
            foreach (var dir in roots.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (p.Name == "Thunderbird") continue; // schon bei den Benutzern
                if (!HasFiles(dir, deep: true)) continue;
                var (sz, cut) = SizeOf(dir, ct);
                items.Add(new FoundItem("Programme und Fachsoftware", p.Name, dir, p.Note, true, sz, cut));
            }
        }

        // 5) Sonstige Ordner in den Hauptordnern der Laufwerke (angelegt von Programmen)
        var known = new HashSet<string>(items.Select(i => i.Path), StringComparer.OrdinalIgnoreCase);
        // The known set holds every item path found so far, so a top-level folder already reported
        // by a program entry is not offered again.
        foreach (var d in env.Drives)
        {
            ct.ThrowIfCancellationRequested();
            // eine gesicherte Festplatte durchsuchen wir nicht
            if (Directory.Exists(Path.Combine(d, "_biubackup"))) continue;
            // SafeDirs returns full paths such as "D:\Projects", which are compared
            // case-insensitively with the stored item paths.
            foreach (var full in SafeDirs(d))
            {
                var nm = Path.GetFileName(full);
                if (SkipRoot.Contains(nm) || nm.StartsWith('$') || nm.StartsWith('.')) continue;
                if (known.Contains(full)) continue;
                // A folder whose attributes cannot be read counts as hidden or system and is
                // skipped.
                if (IsHiddenOrSystem(full)) continue;
                // Leftover folders are only suggested and never recommended, because their owner
                // is unknown.
                if (!HasFiles(full, deep: true)) continue;
                var (sz, cut) = SizeOf(full, ct);
                items.Add(new FoundItem("Weitere Ordner auf den Laufwerken", nm, full,
                    "Bitte prüfen: Gehört das zu Ihren Daten oder zu einem Programm?", false, sz, cut));
            }
        }

        // 6) Einordnen: was Programm-eigene Unterordner der Benutzerordner sind, taucht dort
        //    schon auf und wird nicht noch einmal als Standardvorschlag angeboten.
        var userDirs = items.Where(i => i.Category == "Benutzerordner" && i.Recommended).Select(i => i.Path).ToList();
        // For each non-user item that has a path, the first recommended user folder containing it
        // demotes the item: Recommended becomes false and the note names that user. Paths with an
        // AppData segment are exempt, matching the user-folder size that leaves out AppData. A
        // folder under a user's Documents is demoted, while a signatures folder under AppData
        // stays recommended.
        return items.Select(i =>
        {
            if (i.Category == "Benutzerordner" || i.Path.Length == 0) return i;
            var ue = userDirs.FirstOrDefault(u => IsInside(i.Path, u)
                                                  && !i.Path.Contains($@"{Path.DirectorySeparatorChar}AppData{Path.DirectorySeparatorChar}", StringComparison.OrdinalIgnoreCase));
            return ue is null ? i : i with { Recommended = false, Note = i.Note + $" Ist im Benutzerordner „{Path.GetFileName(ue)}“ schon enthalten." };
        }).ToList();
    }

    /// <summary>
    /// Both paths are normalized and stripped of trailing separators, then a separator is appended
    /// to the folder. So "C:\Users\Ann" contains "C:\Users\Ann\Docs" but contains neither
    /// "C:\Users\Anna" nor itself.
    /// </summary>
    static bool IsInside(string path, string dir)
    {
        string p = Path.GetFullPath(path).TrimEnd('\\', '/'), d = Path.GetFullPath(dir).TrimEnd('\\', '/');
        return p.StartsWith(d + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Returns only the immediate subfolders matching the pattern, ignoring case and skipping
    /// inaccessible ones. A missing folder or any exception gives an empty result.
    /// </summary>
    static IEnumerable<string> Glob(string dir, string pattern)
    {
        try { return Directory.Exists(dir) ? Directory.GetDirectories(dir, pattern, new EnumerationOptions
        { MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true }) : []; }
        catch { return []; }
    }

    /// <summary>
    /// Walks the relative path one segment at a time. Wildcard segments expand through Glob, and
    /// plain segments are kept only if that subfolder exists. With base P and "Documents/Foo*", the
    /// walk gives P\Documents if it exists, then its subfolders matching Foo*. ToList fixes each
    /// step before the next one. An empty relative path returns the base unchecked.
    /// </summary>
    static IEnumerable<string> GlobPath(string baseDir, string rel)
    {
        IEnumerable<string> cur = [baseDir];
        foreach (var part in rel.Split('/', StringSplitOptions.RemoveEmptyEntries))
            cur = cur.SelectMany(c => part.Contains('*')
                ? Glob(c, part)
                : Directory.Exists(Path.Combine(c, part)) ? [Path.Combine(c, part)] : []).ToList();
        return cur;
    }

    /// <summary>
    /// Any error, including a missing folder, gives an empty list instead of an exception.
    /// </summary>
    static IEnumerable<string> SafeDirs(string dir)
    { try { return Directory.GetDirectories(dir); } catch { return []; } }

    static IEnumerable<string> SafeFiles(string dir, string pattern)
    {
        try { return Directory.Exists(dir) ? Directory.GetFiles(dir, pattern, new EnumerationOptions
        { MatchCasing = MatchCasing.CaseInsensitive, IgnoreInaccessible = true }) : []; }
        catch { return []; }
    }

    /// <summary>
    /// Returns 0 for a file that vanished or cannot be read, so sums over a listing stay usable.
    /// </summary>
    static long LenOf(string f) { try { return new FileInfo(f).Length; } catch { return 0; } }

    /// <summary>
    /// Treats the folder as hidden when the attributes include either Hidden or System; on error it
    /// returns true so the folder is skipped.
    /// </summary>
    static bool IsHiddenOrSystem(string d)
    {
        try { return (File.GetAttributes(d) & (FileAttributes.Hidden | FileAttributes.System)) != 0; }
        catch { return true; }
    }

    /// <summary>
    /// Returns true at the first file that is not desktop.ini or Thumbs.db, so a folder holding
    /// only those counts as empty. Files with the System attribute are skipped, deep recurses into
    /// subfolders, and a missing folder or any error gives false.
    /// </summary>
    static bool HasFiles(string dir, bool deep = false)
    {
        try
        {
            if (!Directory.Exists(dir)) return false;
            var opts = new EnumerationOptions { IgnoreInaccessible = true, RecurseSubdirectories = deep, AttributesToSkip = FileAttributes.System };
            foreach (var f in Directory.EnumerateFiles(dir, "*", opts))
            {
                var g = Path.GetFileName(f);
                if (!g.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase) &&
                    !g.Equals("Thumbs.db", StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        catch { return false; }
    }

    /// <summary>Größe in Bytes; nach max. 1,5 Sekunden wird abgebrochen (cut = true).</summary>
    static (long? bytes, bool cut) SizeOf(string dir, CancellationToken ct, bool skipAppData = false)
    {
        // Walks the folder tree depth-first with an explicit stack. Before each folder it checks
        // the time and cancellation: after more than 1500 ms, or once cancelled, it returns the
        // partial total with cut set to true.
        var sw = Stopwatch.StartNew();
        long total = 0;
        try
        {
            var stack = new Stack<string>();
            stack.Push(dir);
            while (stack.Count > 0)
            {
                if (sw.ElapsedMilliseconds > 1500 || ct.IsCancellationRequested)
                    return (total, true);
                var d = stack.Pop();
                // An error while listing one folder is swallowed, so that folder adds only the
                // files counted before the error and the walk continues.
                try
                {
                    // Reparse points are skipped, so junctions and symbolic links are neither
                    // followed nor counted.
                    foreach (var e in new DirectoryInfo(d).EnumerateFileSystemInfos("*",
                                 new EnumerationOptions { IgnoreInaccessible = true, AttributesToSkip = FileAttributes.ReparsePoint }))
                    {
                        if (e is DirectoryInfo sub)
                        {
                            // AppData is skipped only as a direct child of the starting folder;
                            // deeper folders named AppData are still counted.
                            if (skipAppData && sub.Name.Equals("AppData", StringComparison.OrdinalIgnoreCase) &&
                                string.Equals(sub.Parent?.FullName, dir, StringComparison.OrdinalIgnoreCase)) continue;
                            stack.Push(sub.FullName);
                        }
                        else if (e is FileInfo f) total += f.Length;
                    }
                }
                catch { }
            }
        }
        catch { }
        // The whole tree was walked within the time limit, so the total is complete.
        return (total, false);
    }
}
