/*
 * Finds browser profiles in every user folder under a users root and turns a job's chosen profiles
 * into backup sources. Find walks the chromium, firefox and favorites locations and builds one
 * BrowserProfile per usable profile. ApplyToJob maps the selected profile ids to paths, shared key
 * files and a per-job export folder. PrepareRun must run before each backup: it adds cache and
 * history excludes, has ExportBookmarks write each selected profile's bookmarks as Netscape HTML
 * into that folder, and then drops sources that do not exist. Readers build a Bookmark tree from
 * the profile's own format, and ToHtml renders that tree.
 */
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TalriZa.Core;

/// <summary>Erkennung installierter Browser je Benutzerprofil und Sicherung der Inhalte.</summary>
public static class BrowserData
{
    /// <summary>
    /// Display label stored in SourceLabels for the export folder that ApplyToJob adds.
    /// </summary>
    public const string ExportLabel = "Lesezeichen (HTML für jeden Browser)";

    /// <summary>Chromium-basierte Browser: Pfad relativ zu %LOCALAPPDATA%/%APPDATA%, je
    /// Benutzerdatenordner laufen die Profilunterordner (Default, Profile 1 …) mit.</summary>
    private static readonly (string Label, string Dir, bool Roaming, bool SingleProfile)[] Chromium =
    [
        ("Chrome", @"Google\Chrome\User Data", false, false),
        ("Edge", @"Microsoft\Edge\User Data", false, false),
        ("Brave", @"BraveSoftware\Brave-Browser\User Data", false, false),
        ("Vivaldi", @"Vivaldi\User Data", false, false),
        ("Opera", @"Opera Software\Opera Stable", true, true),
        ("Opera GX", @"Opera Software\Opera GX Stable", true, true),
    ];

    /// Zwischenspeicher der Browser (entbehrlich, werden neu aufgebaut). Login-Daten und
    /// Autoausfüllen (Web Data/Local Storage/IndexedDB) sowie Sitzungen bleiben gesichert.
    public static readonly string[] CacheExcludes =
    [
        "Cache", "Code Cache", "GPUCache", "DawnCache", "DawnGraphiteCache", "DawnWebGPUCache",
        "GrShaderCache", "ShaderCache", "GraphiteDawnCache", "CacheStorage", "ScriptCache",
        "Crashpad", "Crash Reports", "crashes", "minidumps", "cache2", "startupCache",
        "thumbnails", "jumpListCache", "Safe Browsing*", "optimization_guide*",
        "OnDeviceHeadSuggestModel", "screen_ai", "component_crx_cache", "BrowserMetrics*",
        "*.tmp", "*.lock", "lock", "parent.lock", "LOCK", "SingletonLock", "SingletonCookie",
        "SingletonSocket", "datareporting", "saved-telemetry-pings", "storage/temporary",
    ];

    /// Zusätzlich ausschließbar, wenn der Verlauf nicht gesichert wird.
    public static readonly string[] HistoryExcludes =
    [
        "History", "History-journal", "Visited Links", "Top Sites", "Top Sites-journal",
        "Network Action Predictor*", "Shortcuts", "Shortcuts-journal",
    ];

    /// <summary>
    /// The users root comes from the argument, else the environment variable, else a Users folder
    /// at the root of the Windows drive. "C:\" is used when no drive root is found. A missing root
    /// gives an empty list, not an error.
    /// </summary>
    public static List<BrowserProfile> Find(string? usersRoot = null)
    {
        usersRoot ??= Environment.GetEnvironmentVariable("DALNOZO_TEST_USERS");
        usersRoot ??= Path.Combine(Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows)) ?? "C:\\", "Users");
        var result = new List<BrowserProfile>();
        if (!Directory.Exists(usersRoot))
            return result;
        foreach (var userDir in SafeDirs(usersRoot))
        {
            var user = Path.GetFileName(userDir);
            if (user is "Public" or "Default" or "Default User" or "All Users" or "Öffentlich" ||
                user.StartsWith("defaultuser", StringComparison.OrdinalIgnoreCase))
                continue;
            var localApp = Path.Combine(userDir, "AppData", "Local");
            var roamApp = Path.Combine(userDir, "AppData", "Roaming");
            foreach (var (label, dir, roaming, singleProfile) in Chromium)
            {
                // The relative location is split on backslashes and its parts are combined, so the
                // path is built with the platform's separator.
                var baseDir = Path.Combine([roaming ? roamApp : localApp, .. dir.Split('\\')]);
                if (!Directory.Exists(baseDir)) continue;
                var localState = Path.Combine(baseDir, "Local State");
                var names = ChromiumProfileNames(localState);
                // Single-profile browsers keep their data directly in the base folder, so that
                // folder itself becomes the one profile.
                if (singleProfile)
                {
                    if (File.Exists(Path.Combine(baseDir, "Preferences")) || File.Exists(Path.Combine(baseDir, "Bookmarks")))
                        result.Add(new BrowserProfile(baseDir, label, "chromium", user, "Standard", baseDir,
                            File.Exists(localState) ? localState : null));
                    continue;
                }
                foreach (var prof in SafeDirs(baseDir))
                {
                    var p = Path.GetFileName(prof);
                    // Only "Default" and "Profile N" folders are profiles. Sibling folders such as
                    // caches are skipped, and so are folders with neither Preferences nor
                    // Bookmarks.
                    if (p != "Default" && !p.StartsWith("Profile ", StringComparison.Ordinal)) continue;
                    if (!File.Exists(Path.Combine(prof, "Preferences")) && !File.Exists(Path.Combine(prof, "Bookmarks"))) continue;
                    // Profile names come from Local State. An entry that is missing or blank falls
                    // back to "Standard" for Default, else to the folder name, e.g. "Profile 2".
                    var pn = names.TryGetValue(p, out var n) && !string.IsNullOrWhiteSpace(n) ? n : (p == "Default" ? "Standard" : p);
                    result.Add(new BrowserProfile(prof, label, "chromium", user, pn, prof,
                        File.Exists(localState) ? localState : null));
                }
            }
            // Firefox und Ableger (Appdaten)
            var mozRoot = Path.Combine(roamApp, "Mozilla", "Firefox");
            var mozNames = FirefoxProfileNames(Path.Combine(mozRoot, "profiles.ini"));
            var mozProfiles = Path.Combine(mozRoot, "Profiles");
            if (Directory.Exists(mozProfiles))
                foreach (var prof in SafeDirs(mozProfiles))
                {
                    if (!File.Exists(Path.Combine(prof, "prefs.js")) && !File.Exists(Path.Combine(prof, "places.sqlite")))
                        continue;
                    var pn = Path.GetFileName(prof);
                    // Without a profiles.ini entry, the name is the text after the first dot, e.g.
                    // "x1y2.default-release" gives "default-release". A folder name without a dot
                    // is used unchanged.
                    var profName = mozNames.TryGetValue(pn, out var n) ? n : (pn.Contains('.') ? pn[(pn.IndexOf('.') + 1)..] : pn);
                    result.Add(new BrowserProfile(prof, "Firefox", "firefox", user, profName, prof, null));
                }
            // Internet Explorer / Edge alt: „Favoriten“ im Benutzerordner
            var favDir = Path.Combine(userDir, "Favorites");
            // The favorites entry is added only if at least one .url file exists anywhere below
            // the folder.
            if (Directory.Exists(favDir) && SafeFiles(favDir, "*.url", true).Any())
                result.Add(new BrowserProfile(favDir, "Internet Explorer", "favorites", user, "Favoriten", favDir, null));
        }
        return result;
    }

    private static IEnumerable<string> SafeDirs(string d)
    {
        // An unreadable or vanished folder yields no entries, so one bad folder does not stop the
        // scan.
        try { return Directory.GetDirectories(d); } catch { return []; }
    }

    private static IEnumerable<string> SafeFiles(string d, string pattern, bool recursive)
    {
        // ToList forces the lazy enumeration inside the try, so access errors during the walk are
        // caught here too, not at the caller.
        try { return Directory.EnumerateFiles(d, pattern, recursive ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly).ToList(); }
        catch { return []; }
    }

    /// Der Browser hält seine Dateien offen; daher mit gemeinsamem Zugriff lesen.
    private static string ReadShared(string path)
    {
        // Sharing read, write and delete lets the open succeed while the browser keeps the file
        // open for writing.
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var sr = new StreamReader(fs, Encoding.UTF8);
        return sr.ReadToEnd();
    }

    /// Mit gemeinsamem Zugriff gelesene Datei als Byte-Folge.
    private static byte[] ReadSharedBytes(string path)
    {
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        using var ms = new MemoryStream();
        fs.CopyTo(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Maps profile folder names to display names from Local State's profile.info_cache. An entry
    /// without a name maps to its own key. A missing or broken file gives an empty map.
    /// </summary>
    private static Dictionary<string, string> ChromiumProfileNames(string localState)
    {
        var map = new Dictionary<string, string>();
        try
        {
            if (JsonNode.Parse(ReadShared(localState))?["profile"]?["info_cache"] is JsonObject info)
                foreach (var kv in info)
                    map[kv.Key] = kv.Value?["name"]?.GetValue<string>() ?? kv.Key;
        }
        catch { }
        return map;
    }

    /// <summary>
    /// Parses profiles.ini into a map from the last segment of each section's Path to its Name.
    /// Sections lacking either key are ignored. Any read error gives an empty map.
    /// </summary>
    private static Dictionary<string, string> FirefoxProfileNames(string ini)
    {
        var map = new Dictionary<string, string>();
        try
        {
            string? name = null, path = null;
            // The appended section header flushes the last real section, which has no following
            // header to trigger the store.
            foreach (var raw in File.ReadAllLines(ini).Append("[ende]"))
            {
                var line = raw.Trim();
                if (line.StartsWith('['))
                {
                    // Slashes are turned into the platform separator, so "Profiles/ab.default" is
                    // keyed as "ab.default", matching the folder names Find enumerates.
                    if (name != null && path != null) map[Path.GetFileName(path.Replace('/', Path.DirectorySeparatorChar))] = name;
                    name = path = null;
                }
                else if (line.StartsWith("Name=")) name = line[5..];
                else if (line.StartsWith("Path=")) path = line[5..];
            }
        }
        catch { }
        return map;
    }

    /// <summary>
    /// A node with a null Url is a folder. CountUrls counts this node's URL plus every URL in its
    /// descendants.
    /// </summary>
    public sealed class Bookmark
    {
        public string Title { get; set; } = "";
        public string? Url { get; set; }
        public DateTime? Added { get; set; }
        public List<Bookmark> Children { get; } = [];
        public bool IsFolder => Url == null;
        public int CountUrls() => (Url != null ? 1 : 0) + Children.Sum(c => c.CountUrls());
    }

    /// <summary>Liest die Lesezeichen eines Profils (Chromium-JSON, Firefox-JSON-Sicherung
    /// oder *.url-Dateien).</summary>
    public static Bookmark? ReadBookmarks(BrowserProfile p)
    {
        try
        {
            return p.Kind switch
            {
                "chromium" => ReadChromium(Path.Combine(p.Path, "Bookmarks")),
                "firefox" => ReadFirefox(p.Path),
                "favorites" => ReadFavorites(p.Path, "Favoriten"),
                _ => null,
            };
        }
        catch { return null; }
    }

    private static Bookmark? ReadChromium(string file)
    {
        if (!File.Exists(file)) return null;
        // A file without a "roots" object yields null. A file whose roots are all empty still
        // yields a root with no children.
        var roots = JsonNode.Parse(ReadShared(file))?["roots"] as JsonObject;
        if (roots == null) return null;
        var root = new Bookmark { Title = "Lesezeichen" };
        foreach (var (key, title) in new[] { ("bookmark_bar", "Lesezeichenleiste"), ("other", "Weitere Lesezeichen"), ("synced", "Mobile Lesezeichen") })
            if (roots[key] is JsonObject node)
            {
                var b = ChromiumNode(node);
                // A root's own non-empty name wins over the built-in German title. Roots without
                // children are left out.
                b.Title = node["name"]?.GetValue<string>() is { Length: > 0 } n ? n : title;
                if (b.Children.Count > 0) root.Children.Add(b);
            }
        return root;
    }

    private static Bookmark ChromiumNode(JsonObject n)
    {
        var b = new Bookmark { Title = n["name"]?.GetValue<string>() ?? "" };
        // The timestamp is a string of microseconds since the epoch built here. Times 10 converts
        // to 100 ns ticks, e.g. "1000000" becomes 10,000,000 ticks, one second later. Values that
        // cannot be parsed, or are zero or out of range, leave Added null.
        if (n["date_added"]?.GetValue<string>() is { } da && long.TryParse(da, out var micros) && micros > 0)
            try { b.Added = new DateTime(1601, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddTicks(micros * 10); } catch { }
        if (n["type"]?.GetValue<string>() == "url")
            b.Url = n["url"]?.GetValue<string>() ?? "";
        else if (n["children"] is JsonArray arr)
            foreach (var c in arr.OfType<JsonObject>()) b.Children.Add(ChromiumNode(c));
        return b;
    }

    private static Bookmark? ReadFirefox(string profile)
    {
        // automatische Lesezeichen-Sicherung: neueste mozlz4/JSON
        var backups = SafeFiles(Path.Combine(profile, "bookmarkbackups"), "*.json*", false)
            .OrderByDescending(File.GetLastWriteTimeUtc).ToList();
        var file = backups.FirstOrDefault();
        if (file == null) return null;
        var raw = ReadSharedBytes(file);
        var json = file.EndsWith("lz4", StringComparison.OrdinalIgnoreCase) ? MozLz4(raw) : raw;
        if (JsonNode.Parse(json) is not JsonObject root) return null;
        var top = FirefoxNode(root);
        // FirefoxNode sets short keys for the known roots. These are turned into display titles
        // here, and top-level folders left empty are removed.
        top.Title = "Lesezeichen";
        foreach (var c in top.Children)
            c.Title = c.Title switch
            {
                "menu" => "Lesezeichen-Menü",
                "toolbar" => "Lesezeichen-Symbolleiste",
                "unfiled" => "Weitere Lesezeichen",
                "mobile" => "Mobile Lesezeichen",
                _ => c.Title,
            };
        top.Children.RemoveAll(c => c.IsFolder && c.Children.Count == 0);
        return top;
    }

    private static Bookmark FirefoxNode(JsonObject n)
    {
        // An empty title falls back to the root name with its padding and "Folder" removed. The
        // known root names are then replaced by short keys that ReadFirefox translates.
        var b = new Bookmark { Title = n["title"]?.GetValue<string>() is { Length: > 0 } t ? t : (n["root"]?.GetValue<string>()?.Replace("________", "").Replace("Folder", "") ?? "") };
        // dateAdded is in microseconds since the Unix epoch, so times 10 gives ticks. Zero,
        // non-numeric or out-of-range values leave Added null.
        if (n["dateAdded"] is JsonValue dav && dav.TryGetValue<long>(out var us) && us > 0)
            try { b.Added = DateTime.UnixEpoch.AddTicks(us * 10); } catch { }
        if (n["root"]?.GetValue<string>() is { } root)
            b.Title = root switch
            {
                "bookmarksMenuFolder" => "menu",
                "toolbarFolder" => "toolbar",
                "unfiledBookmarksFolder" => "unfiled",
                "mobileFolder" => "mobile",
                _ => b.Title,
            };
        // place: URIs are saved queries, not links, so they stay folders and are kept only if they
        // have children.
        if (n["uri"]?.GetValue<string>() is { } u && !u.StartsWith("place:"))
            b.Url = u;
        if (n["children"] is JsonArray ch)
            foreach (var c in ch.OfType<JsonObject>())
            {
                var cb = FirefoxNode(c);
                // Children that have neither a URL nor any kept child are dropped, so empty
                // folders vanish at every level below the root.
                if (cb.Url != null || cb.Children.Count > 0) b.Children.Add(cb);
            }
        return b;
    }

    /// <summary>Firefox-LZ4-Blockformat: eigener kleiner Dekompressor (kein externes
    /// Tool nötig).</summary>
    public static byte[] MozLz4(byte[] data)
    {
        if (data.Length < 12 || Encoding.ASCII.GetString(data, 0, 8) != "mozLz40\0")
            throw new InvalidDataException("Keine mozLz4-Datei.");
        var outLen = BitConverter.ToInt32(data, 8);
        var o = new byte[outLen];
        int i = 12, p = 0;
        while (i < data.Length)
        {
            int token = data[i++], lit = token >> 4;
            if (lit == 15) { int b; do { b = data[i++]; lit += b; } while (b == 255); }
            Buffer.BlockCopy(data, i, o, p, lit);
            i += lit; p += lit;
            // The last sequence in a block ends after its literals with no match part, so input
            // ending here finishes decoding.
            if (i >= data.Length) break;
            var off = data[i] | data[i + 1] << 8; i += 2;
            int ml = token & 15;
            if (ml == 15) { int b; do { b = data[i++]; ml += b; } while (b == 255); }
            ml += 4;
            // The copy goes byte by byte because source and target may overlap. With offset 1 and
            // length 6, the last byte is repeated six times.
            for (var k = 0; k < ml; k++, p++) o[p] = o[p - off];
        }
        return o;
    }

    /// <summary>
    /// Subfolders come first, sorted, and each is kept only if it ends up non-empty. Then this
    /// folder's .url files are added, sorted by path.
    /// </summary>
    private static Bookmark ReadFavorites(string dir, string title)
    {
        var b = new Bookmark { Title = title };
        foreach (var sub in SafeDirs(dir).OrderBy(x => x))
        {
            var c = ReadFavorites(sub, Path.GetFileName(sub));
            if (c.Children.Count > 0) b.Children.Add(c);
        }
        foreach (var file in SafeFiles(dir, "*.url", false).OrderBy(x => x))
            try
            {
                // A link's URL is the text after the first line starting with "URL=" in any case.
                // The file name is the title and the creation time the add date. Files without a
                // URL, or that cannot be read, are skipped.
                var url = File.ReadAllLines(file).FirstOrDefault(l => l.StartsWith("URL=", StringComparison.OrdinalIgnoreCase))?[4..];
                if (!string.IsNullOrWhiteSpace(url))
                    b.Children.Add(new Bookmark { Title = Path.GetFileNameWithoutExtension(file), Url = url, Added = File.GetCreationTimeUtc(file) });
            }
            catch { }
        return b;
    }

    /// <summary>
    /// "&amp;" is replaced first so the entities added afterwards are not escaped again, e.g.
    /// "a&lt;b" becomes "a&amp;lt;b", not "a&amp;amp;lt;b".
    /// </summary>
    private static string HtmlEscape(string? v) => (v ?? "").Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// Netscape-Lesezeichenformat (in jedem Browser importierbar).
    public static string ToHtml(Bookmark root, string title)
    {
        var sb = new StringBuilder();
        void Walk(Bookmark b, int depth)
        {
            var ind = new string(' ', depth * 4);
            foreach (var c in b.Children)
            {
                var addDate = c.Added is { } a ? $" ADD_DATE=\"{new DateTimeOffset(a).ToUnixTimeSeconds()}\"" : "";
                if (c.IsFolder)
                {
                    sb.Append(ind).Append("<DT><H3").Append(addDate).Append('>').Append(HtmlEscape(c.Title)).Append("</H3>\n")
                      .Append(ind).Append("<DL><p>\n");
                    Walk(c, depth + 1);
                    sb.Append(ind).Append("</DL><p>\n");
                }
                else
                    sb.Append(ind).Append("<DT><A HREF=\"").Append(HtmlEscape(c.Url)).Append('"').Append(addDate).Append('>').Append(HtmlEscape(c.Title)).Append("</A>\n");
            }
        }
        sb.Append("<!DOCTYPE NETSCAPE-Bookmark-file-1>\n<!-- Erstellt von DALNOZO-Backup. Import: im Browser unter Lesezeichen > Importieren > HTML-Datei. -->\n");
        sb.Append("<META HTTP-EQUIV=\"Content-Type\" CONTENT=\"text/html; charset=UTF-8\">\n<TITLE>Bookmarks</TITLE>\n");
        sb.Append("<H1>").Append(HtmlEscape(title)).Append("</H1>\n<DL><p>\n");
        Walk(root, 1);
        sb.Append("</DL><p>\n");
        return sb.ToString();
    }

    /// <summary>
    /// Each job has its own export folder, so jobs never delete or overwrite each other's HTML
    /// files.
    /// </summary>
    public static string ExportDir(string jobId) => Path.Combine(AppPaths.DataRoot, "browser", jobId);

    /// Übersetzt die Browserprofil-Wahl in tatsächliche backup-Quellen.
    public static void ApplyToJob(BackupJob job, IEnumerable<BrowserProfile> all)
    {
        var lookup = all.ToDictionary(p => p.Id, StringComparer.OrdinalIgnoreCase);
        job.Sources = [];
        job.SourceLabels = [];
        foreach (var id in job.Browser.Profiles)
        {
            if (!lookup.TryGetValue(id, out var p)) { job.Sources.Add(id); continue; }
            job.Sources.Add(p.Path);
            job.SourceLabels[p.Path] = p.Label;
            if (p.LocalState != null && !job.Sources.Contains(p.LocalState, StringComparer.OrdinalIgnoreCase))
            {
                job.Sources.Add(p.LocalState);
                job.SourceLabels[p.LocalState] = $"{p.Browser} – {p.User} – Schlüssel (Local State)";
            }
        }
        var export = ExportDir(job.Id);
        // The export folder is always added last, so the HTML files written by PrepareRun are
        // backed up with the job.
        job.Sources.Add(export);
        job.SourceLabels[export] = ExportLabel;
    }

    /// Vor jedem Lauf: Ausschlüsse setzen, Lesezeichen je ausgewähltem Profil als HTML
    /// sichern, nicht vorhandene Quellen aussteuern.
    public static void PrepareRun(BackupJob job, AppSettings settings, Action<string> log,
        List<BrowserProfile>? profiles = null)
    {
        // History files are excluded only when the job does not back up history.
        job.Excludes = [.. job.Excludes, .. CacheExcludes, .. (job.Browser.History ? Array.Empty<string>() : HistoryExcludes)];
        settings.Ransomware.DetectionEnabled = false;
        try
        {
            // Bookmark export runs before the check for missing sources. On a first run the export
            // folder exists only after this call, so reversing the order would drop it from the
            // job. Export errors are logged and do not stop the run.
            ExportBookmarks(job, profiles ?? Find(), log);
        }
        catch (Exception ex) { log("Lesezeichen konnten nicht als HTML gespeichert werden: " + ex.Message); }
        var missing = job.Sources.Where(s => !Directory.Exists(s) && !File.Exists(s)).ToList();
        foreach (var m in missing)
            log("Nicht gefunden (übersprungen): " + (job.SourceLabels.TryGetValue(m, out var l) ? l : m));
        job.Sources = job.Sources.Except(missing).ToList();
    }

    /// Lesezeichen je ausgewähltem Profil als HTML neu schreiben (nur vorhandene).
    public static List<string> ExportBookmarks(BackupJob job, IEnumerable<BrowserProfile> all, Action<string> log)
    {
        var dir = ExportDir(job.Id);
        Directory.CreateDirectory(dir);
        // Old HTML files are deleted first, so profiles that are no longer selected, or now empty,
        // leave no outdated export behind. Files that cannot be deleted are ignored.
        foreach (var f in Directory.GetFiles(dir, "*.html"))
            try { File.Delete(f); } catch { }
        var files = new List<string>();
        foreach (var p in all.Where(p => job.Browser.Profiles.Contains(p.Id, StringComparer.OrdinalIgnoreCase)))
        {
            var bm = ReadBookmarks(p);
            if (bm == null || bm.CountUrls() == 0) continue;
            // The file name combines browser, user and profile name, passed through
            // TargetResolver.Safe. It is written as UTF-8 without a byte order mark.
            var file = Path.Combine(dir, TargetResolver.Safe($"Lesezeichen {p.Browser} {p.User} {p.ProfileName}") + ".html");
            File.WriteAllText(file, ToHtml(bm, "Lesezeichen " + p.Label), new UTF8Encoding(false));
            files.Add(file);
            log($"Lesezeichen {p.Label}: {bm.CountUrls()} gespeichert.");
        }
        return files;
    }
}
