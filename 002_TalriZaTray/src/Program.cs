/*
 * Runs a Windows notification-area icon that mirrors the state of a local HTTP service on the
 * loopback port and passes user actions back to it. Main first handles the one-shot command-line
 * modes (open the UI, run setup, start a job). Otherwise it takes a per-session mutex, creates a
 * hidden message window, loads the icons, adds the tray icon and runs the message loop. A timer
 * drives Poll, which sends the idle time, parses the JSON reply and updates the icon, tooltip,
 * balloons, popups, poll rate and queued actions. Every request carries a token read from a shared
 * file, and most calls swallow their errors.
 */
using System.Diagnostics;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace TalriZa.Tray;

/// <summary>
/// DALNOZO-Backup-Symbol im Infobereich.
/// Grün = alles in Ordnung, gelb = Hinweis, rot = Problem. Klick öffnet die
/// Übersicht, Rechtsklick bietet die wichtigsten Aktionen. Der Zustand wird
/// alle paar Sekunden vom Dienst abgefragt.
/// </summary>
internal static class Program
{
    /// <summary>
    /// The switches are checked in order: --oeffnen, then --einrichten, then --start with a
    /// following job id. The tray instance runs only when none of them applies. Exit code 1 means
    /// either not Windows or a failed desktop start; 0 covers everything else, including a second
    /// tray instance.
    /// </summary>
    [STAThread]
    private static int Main(string[] args)
    {
        if (!OperatingSystem.IsWindows())
        {
            Console.WriteLine("Nur unter Windows.");
            return 1;
        }

        // Nur öffnen: die Übersicht ist ein eigenes Programmfenster.
        if (args.Contains("--oeffnen"))
        {
            OpenUi();
            return 0;
        }

        if (args.Contains("--einrichten"))  // Einrichtung: Benutzer melden und Assistenten öffnen
        {
            ReportUser();
            OpenWizard();
            return 0;
        }

        // Aus dem Desktop-Symbol: Backup anstoßen, ohne dass der andere Benutzer
        // DALNOZO-Backup selbst öffnen muss.
        int s = Array.IndexOf(args, "--start");
        // --start needs a following argument; if it is the last argument, Main falls through and
        // starts the tray normally. Example: args {"--start", "job7"} gives s = 0 and passes
        // "job7".
        if (s >= 0 && s + 1 < args.Length)
        {
            return StartFromDesktop(args[s + 1]);
        }

        // The Local\ prefix scopes the mutex to the current session, so each logged-on user can
        // have one tray. A second instance sees created == false and exits with 0. The using keeps
        // the mutex owned until Main returns.
        using var mutex = new Mutex(true, @"Local\DALNOZOBackupTray", out bool created);
        if (!created) return 0;

        // The delegate is stored in a static field before its function pointer goes into the
        // window class. If it were only a local, the GC could collect it while Windows still calls
        // through the pointer.
        _proc = WindowProc;
        var wc = new WNDCLASSEXW
        {
            cbSize = Marshal.SizeOf<WNDCLASSEXW>(),
            lpfnWndProc = Marshal.GetFunctionPointerForDelegate(_proc),
            hInstance = GetModuleHandleW(null),
            lpszClassName = "DALNOZOBackupTrayWindow",
        };
        RegisterClassExW(ref wc);
        // The zero-size window with style 0 is never shown. It exists only to receive tray
        // callbacks, timer ticks, power broadcasts and the TaskbarCreated message.
        _hwnd = CreateWindowExW(0, "DALNOZOBackupTrayWindow", "DALNOZO-Backup", 0,
            0, 0, 0, 0, IntPtr.Zero, IntPtr.Zero, wc.hInstance, IntPtr.Zero);
        // TaskbarCreated-Botschaft: Explorer wurde neu gestartet, Symbol neu anbieten
        _taskbarCreated = RegisterWindowMessageW("TaskbarCreated");
        // Each level key gets a handle, and a missing .ico file falls back to the stock
        // application icon. Icons therefore always holds all five keys, including "ok", which
        // AddIcon and Update use as their fallback.
        foreach (var l in new[] { "ok", "running", "warn", "error", "alarm" })
        {
            string f = Path.Combine(Dir, "icons", "tray-" + l + ".ico");
            Icons[l] = File.Exists(f)
                ? LoadImageW(IntPtr.Zero, f, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE)
                : LoadIconW(IntPtr.Zero, IDI_APPLICATION);
        }
        // Frames are loaded as tray-run-0.ico, tray-run-1.ico and so on, up to the first missing
        // number, so a gap ends the sequence. Without tray-run-0.ico the list stays empty and
        // Update never starts the spin timer.
        for (int n = 0; ; n++)
        {
            string f = Path.Combine(Dir, "icons", $"tray-run-{n}.ico");
            if (!File.Exists(f)) break;
            RunFrames.Add(LoadImageW(IntPtr.Zero, f, IMAGE_ICON, 0, 0, LR_LOADFROMFILE | LR_DEFAULTSIZE));
        }

        // The icon shows the "ok" level before any service answer. The Poll call just below may
        // replace the level and tooltip at once.
        AddIcon("ok", "DALNOZO-Backup");
        // Timer 1 fires every 3 s. WindowProc treats every timer other than the spin timer as a
        // poll tick, and Poll may later change this interval to 1 s.
        SetTimer(_hwnd, TIMER_POLL, 3_000, IntPtr.Zero);
        ReportUser();
        Poll();
        // GetMessageW returns 0 for WM_QUIT (posted by the hide menu entry or by WM_DESTROY) and
        // -1 on error. Both end the loop, after which the icon is removed.
        while (GetMessageW(out var msg, IntPtr.Zero, 0, 0) > 0)
        {
            TranslateMessage(ref msg);
            DispatchMessageW(ref msg);
        }
        RemoveIcon();
        return 0;
    }

    /// <summary>
    /// All service calls go to this loopback address, and the browser URLs built in OpenUi and
    /// OpenWizard also start with it.
    /// </summary>
    private const string Url = "http://127.0.0.1:47811";
    private static readonly string Dir = AppContext.BaseDirectory;
    /// <summary>
    /// The token file sits in the machine-wide application data folder, so every user's tray reads
    /// the same file. Token rereads it for each request.
    /// </summary>
    private static readonly string TokenFile =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DALNOZO-Backup", "ui-token.txt");
    /// <summary>
    /// This client is shared by the message thread and the transfer thread, with a 3 s timeout.
    /// StartFromDesktop uses its own client with 15 s instead.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(3) };

    private static IntPtr _hwnd;
    /// <summary>
    /// This single notify-icon record is reused for add, modify, delete and balloons. hWnd together
    /// with uID 1 identifies the icon, so every NIM_MODIFY has to go through this same struct.
    /// </summary>
    private static NOTIFYICONDATAW _nid;
    /// <summary>
    /// True only after a successful NIM_ADD. Update re-adds the icon while it is false, and
    /// RemoveIcon deletes the icon only while it is true.
    /// </summary>
    private static bool _visible;
    /// <summary>
    /// Holds the last level set by AddIcon or Update. It stays empty until the first AddIcon, and
    /// the TaskbarCreated handler then falls back to "ok".
    /// </summary>
    private static string _level = "";
    private static uint _taskbarCreated;
    private static WndProc _proc = null!;   // hält das Delegat vor der GC-Bereinigung fest
    private static readonly Dictionary<string, IntPtr> Icons = new();

    // Spinning disk shown while jobs are running (frames from icons/tray-run-*.ico).
    private static readonly List<IntPtr> RunFrames = new();
    /// <summary>
    /// Index into RunFrames. It is not reset between animation runs, so a new run continues from
    /// the last frame shown.
    /// </summary>
    private static int _frame;
    /// <summary>
    /// Records whether the spin timer is running, so that SetTimer and KillTimer are called only
    /// when the state changes.
    /// </summary>
    private static bool _animating;
    private static bool _fastPoll;          // 1 s statt 3 s Abfrage bei laufenden Aufträgen
    /// <summary>
    /// MinValue makes the first ten-minute check in Poll true. In tray mode, however, Main calls
    /// ReportUser first, which sets this field.
    /// </summary>
    private static DateTime _userReported = DateTime.MinValue;
    private static string _updateShown = "";   // Fassung, für die das Update-Fenster schon da war
    private static string _powerShown = "";    // Fassung der gezeigten Abschalt-Frage
    /// <summary>
    /// The shell posts this callback message id to the hidden window for mouse and balloon events
    /// on the icon. It lies in the WM_APP range.
    /// </summary>
    private const uint WM_TRAY = 0x8001;
    private const uint NIM_ADD = 0, NIM_MODIFY = 1, NIM_DELETE = 2, NIM_SETVERSION = 4;
    private const uint NIF_MESSAGE = 1, NIF_ICON = 2, NIF_TIP = 4, NIF_INFO = 0x10;
    private const uint NIIF_INFO = 1, NIIF_WARNING = 2, NIIF_ERROR = 3;
    private const int TIMER_POLL = 1, TIMER_SPIN = 2;
    private const uint IMAGE_ICON = 1, LR_LOADFROMFILE = 0x10, LR_DEFAULTSIZE = 0x40;
    private const int IDI_APPLICATION = 32512;
    private const uint MF_STRING = 0, MF_SEPARATOR = 0x800;
    private const uint TPM_RIGHTBUTTON = 0x2, TPM_RETURNCMD = 0x100;
    private const uint WM_DESTROY = 0x2, WM_TIMER = 0x113, WM_POWERBROADCAST = 0x218, WM_CONTEXTMENU = 0x7B;
    private const uint WM_LBUTTONUP = 0x202, WM_LBUTTONDBLCLK = 0x203, WM_RBUTTONUP = 0x205, NIN_BALLOONUSERCLICK = 0x405;
    private const int PBT_APMSUSPEND = 4;

    // ---------- Win32 ----------
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] private static extern bool Shell_NotifyIconW(uint msg, ref NOTIFYICONDATAW data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern ushort RegisterClassExW(ref WNDCLASSEXW wc);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateWindowExW(uint ex, string cls, string name, uint style, int x, int y, int w, int h, IntPtr parent, IntPtr menu, IntPtr inst, IntPtr param);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DefWindowProcW(IntPtr hwnd, uint msg, IntPtr w, IntPtr l);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetMessageW(out MSG msg, IntPtr hwnd, uint min, uint max);
    [DllImport("user32.dll")] private static extern bool TranslateMessage(ref MSG msg);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr DispatchMessageW(ref MSG msg);
    [DllImport("user32.dll")] private static extern void PostQuitMessage(int code);
    [DllImport("user32.dll")] private static extern IntPtr SetTimer(IntPtr hwnd, IntPtr id, uint ms, IntPtr proc);
    [DllImport("user32.dll")] private static extern bool KillTimer(IntPtr hwnd, IntPtr id);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern uint RegisterWindowMessageW(string name);
    [DllImport("user32.dll")] private static extern IntPtr CreatePopupMenu();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern bool AppendMenuW(IntPtr menu, uint flags, uint id, string? text);
    [DllImport("user32.dll")] private static extern bool DestroyMenu(IntPtr menu);
    [DllImport("user32.dll")] private static extern int TrackPopupMenu(IntPtr menu, uint flags, int x, int y, int r, IntPtr hwnd, IntPtr rect);
    [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT pt);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr LoadImageW(IntPtr inst, string name, uint type, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern IntPtr LoadIconW(IntPtr inst, IntPtr name);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr GetModuleHandleW(string? name);

    // ---------- Hauptfenster finden und anspringen ----------
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int MessageBoxW(IntPtr h, string text, string caption, uint type);
    /// <summary>
    /// dwTime is the tick count of the last user input. Poll subtracts it from the current tick
    /// count to get the idle time.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct LASTINPUTINFO { public uint cbSize; public uint dwTime; }
    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);
    private delegate bool EnumWindowsProc(IntPtr h, IntPtr p);
    [DllImport("user32.dll")] private static extern bool EnumWindows(EnumWindowsProc cb, IntPtr p);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowTextW(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(IntPtr h, StringBuilder s, int n);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsIconic(IntPtr h);
    [DllImport("user32.dll")] private static extern bool IsHungAppWindow(IntPtr h);
    [DllImport("user32.dll")] private static extern IntPtr MonitorFromWindow(IntPtr h, uint flags);
    [DllImport("user32.dll")] private static extern bool SetWindowPos(IntPtr h, IntPtr after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] private static extern bool ShowWindow(IntPtr h, int cmd);
    [DllImport("user32.dll")] private static extern bool FlashWindow(IntPtr h, bool invert);
    [DllImport("user32.dll")] private static extern void keybd_event(byte vk, byte scan, uint flags, UIntPtr extra);
    private const int SW_RESTORE = 9;
    private const uint MB_ICONERROR = 0x10, MB_ICONWARNING = 0x30;

    // Hängendes Programmfenster zählt als nicht gefunden
    private static IntPtr FindUiWindow()
    {
        // A hung window counts as absent, so OpenUi launches a new browser window instead of
        // trying to activate a window that cannot respond.
        IntPtr h = FindUiWindowRaw();
        return h != IntPtr.Zero && IsHungAppWindow(h) ? IntPtr.Zero : h;
    }

    /// <summary>
    /// Enumeration stops at the first visible top-level window with matching class and title. If
    /// none matches, found stays zero. Both buffers are cleared and reused for every window.
    /// </summary>
    private static IntPtr FindUiWindowRaw()
    {
        // Sichtbares App-Fenster des Browsers (Klasse "Chrome_WidgetWin_1")
        // mit dem Titel "DALNOZO-Backup" suchen.
        IntPtr found = IntPtr.Zero;
        var title = new StringBuilder(256);
        var cls = new StringBuilder(256);
        // The lambda is passed for the duration of this synchronous EnumWindows call only. It
        // returns false to stop the enumeration once it finds a match.
        EnumWindows((h, _) =>
        {
            if (!IsWindowVisible(h)) return true;
            title.Clear(); cls.Clear();
            GetWindowTextW(h, title, title.Capacity);
            GetClassNameW(h, cls, cls.Capacity);
            if (cls.ToString() == "Chrome_WidgetWin_1" && title.ToString() == "DALNOZO-Backup")
            {
                found = h;
                return false;
            }
            return true;
        }, IntPtr.Zero);
        return found;
    }

    /// <summary>
    /// Restores a minimized window first. It moves the window to a fixed 1320x920 rectangle only
    /// when no monitor contains it, then sends a key down/up pair before calling
    /// SetForegroundWindow.
    /// </summary>
    private static void BringToFront(IntPtr h)
    {
        if (IsIconic(h)) ShowWindow(h, SW_RESTORE);
        // Any exception from the monitor check or the repositioning is ignored, so the activation
        // steps below still run.
        try
        {
            // Gespeicherte Fensterlage nach Monitorwechsel ungültig -> in den sichtbaren Bereich holen
            if (MonitorFromWindow(h, 0 /*MONITOR_DEFAULTTONULL*/) == IntPtr.Zero)
                SetWindowPos(h, IntPtr.Zero, 60, 40, 1320, 920, 0x0044 /*NOZORDER|SHOWWINDOW*/);
        }
        catch { }
        keybd_event(0x12, 0, 0, UIntPtr.Zero);
        keybd_event(0x12, 0, 2, UIntPtr.Zero);
        SetForegroundWindow(h);
    }

    // Im offenen Programmfenster innerhalb der Oberfläche (ohne Neuladen) umblättern
    private static void PostNavigate(string route)
    {
        try
        {
            // The route is sent as JSON {route} in a POST. Any failure, such as a timeout or the
            // service being down, is swallowed, so OpenUi still brings the window forward, just
            // without navigating.
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + "/api/ui/navigate");
            req.Content = JsonContent.Create(new { route });
            req.Headers.Add("X-DALNOZO-Token", Token());
            Http.Send(req);
        }
        catch { }
    }

    // Antwort auf die Abschalt-Frage an den Dienst (jetzt / abbrechen)
    private static void PowerCmd(string what)
    {
        try
        {
            // what is "now" or "cancel", depending on which button of the shutdown popup called
            // this.
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + "/api/tray/power");
            req.Content = JsonContent.Create(new { action = what });
            req.Headers.Add("X-DALNOZO-Token", Token());
            Http.Send(req);
        }
        catch { }
    }

    // Update-Knopf im Hinweisfenster: Update herunterladen, installieren, Programm neu starten.
    private static void StartUpdate()
    {
        try
        {
            // The response decides the popup text. A 403 closes the popup and opens the updates
            // page. Any other failure shows the service's "error" string if the body has one.
            // Success shows the restart notice, and an exception shows the unreachable message.
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + "/api/update/install");
            req.Content = JsonContent.Create(new { });
            req.Headers.Add("X-DALNOZO-Token", Token());
            using var resp = Http.Send(req);
            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                // Nicht erlaubt ohne Anmeldung – Updates-Seite öffnen
                UpdatePopup.Close();
                OpenUi("einstellungen/updates");
                return;
            }
            if (!resp.IsSuccessStatusCode)
            {
                string msg = "Das Update konnte nicht gestartet werden.";
                try
                {
                    // The error body may not be JSON, or may lack "error"; in either case the
                    // generic message is kept.
                    using var doc = JsonDocument.Parse(resp.Content.ReadAsStream());
                    if (doc.RootElement.TryGetProperty("error", out var e)) msg = e.GetString() ?? msg;
                }
                catch { }
                UpdatePopup.ShowStatus(msg);
                return;
            }
            UpdatePopup.ShowStatus("Das Update wird heruntergeladen und installiert. DALNOZO-Backup startet in etwa einer Minute neu – du musst nichts weiter tun.");
        }
        catch { UpdatePopup.ShowStatus("Der DALNOZO-Backup-Dienst ist nicht erreichbar."); }
    }

    /// <summary>
    /// Called from WM_POWERBROADCAST on the message thread, so the window blocks until the reply
    /// arrives or 3 s pass. The shared client's own timeout is also 3 s.
    /// </summary>
    private static void NotifySuspend()
    {
        // Vor dem Energiesparmodus dem Dienst Bescheid geben (höchstens 3 s warten)
        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(3));
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + "/api/tray/suspend");
            req.Content = JsonContent.Create(new { });
            req.Headers.Add("X-DALNOZO-Token", Token());
            using var _ = Http.Send(req, cts.Token);
        }
        catch { }
    }



    /// <summary>
    /// Fire-and-forget POST with an empty JSON body. The response is disposed unread, and every
    /// error, including a rejected status, is ignored.
    /// </summary>
    private static void PostQuiet(string path)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + path);
            req.Content = JsonContent.Create(new { });
            req.Headers.Add("X-DALNOZO-Token", Token());
            using var _ = Http.Send(req);
        }
        catch { }
    }

    /// <summary>
    /// Works like PostQuiet but reports the outcome as a balloon. A 403 asks for sign-in and opens
    /// the UI, success confirms the start, and any other status shows its number (500 gives
    /// "(500)"). An exception reports that the service is not running.
    /// </summary>
    private static void PostRunAll(string path)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + path);
            req.Content = JsonContent.Create(new { });
            req.Headers.Add("X-DALNOZO-Token", Token());
            using var resp = Http.Send(req);
            if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            {
                Balloon("Passwort nötig", "Bitte im Programmfenster anmelden und dort starten.", "warn");
                OpenUi();
            }
            else if (resp.IsSuccessStatusCode) Balloon("Backups gestartet", "Alle Datei-Backups wurden gestartet.", "info");
            else Balloon("Backups nicht gestartet", "Der Dienst hat den Start abgelehnt (" + (int)resp.StatusCode + ").", "error");
        }
        catch { Balloon("Dienst nicht erreichbar", "Der DALNOZO-Backup-Dienst läuft nicht.", "error"); }
    }

    // ---------- Menü und Fensterbotschaften ----------

    private static void ShowMenu()
    {
        // Menu ids map to the cases in the switch below. Id 5 appears only while the last level is
        // "error". A dismissed menu returns 0, which matches no case.
        IntPtr menu = CreatePopupMenu();
        AppendMenuW(menu, MF_STRING, 1, "DALNOZO-Backup öffnen");
        AppendMenuW(menu, MF_SEPARATOR, 0, null);
        AppendMenuW(menu, MF_STRING, 2, "Jetzt alle Datei-Backups starten");
        if (_level == "error")
            AppendMenuW(menu, MF_STRING, 5, "Fehlermeldung bestätigen (Symbol wieder grün)");
        AppendMenuW(menu, MF_STRING, 3, "Protokoll anzeigen");
        AppendMenuW(menu, MF_STRING, 4, "Dateien wiederherstellen");
        AppendMenuW(menu, MF_SEPARATOR, 0, null);
        AppendMenuW(menu, MF_STRING, 9, "Symbol ausblenden");
        GetCursorPos(out var pt);
        // The hidden window is made foreground before TrackPopupMenu. TPM_RETURNCMD makes the call
        // return the chosen id directly instead of posting WM_COMMAND, so the switch can act on
        // it.
        SetForegroundWindow(_hwnd);
        int cmd = TrackPopupMenu(menu, TPM_RETURNCMD | TPM_RIGHTBUTTON, pt.X, pt.Y, 0, _hwnd, IntPtr.Zero);
        DestroyMenu(menu);
        switch (cmd)
        {
            case 1: OpenUi(); break;
            case 2: PostRunAll("/api/tray/run-all"); break;
            case 3: OpenAt("protokoll"); break;
            case 4: OpenAt("wiederherstellen"); break;
            // Poll runs right after the acknowledgement so the icon changes without waiting for
            // the next timer tick.
            case 5: PostQuiet("/api/tray/ack"); Poll(); break;
            // Posting WM_QUIT ends the message loop in Main, which removes the icon and exits.
            // "Hide icon" therefore ends this process.
            case 9: PostQuitMessage(0); break;
        }
    }

    private static void OpenAt(string route) => OpenUi(route);

    /// <summary>
    /// Handles tray callbacks, both timers, suspend, taskbar re-creation and destroy. Every other
    /// message goes to DefWindowProcW.
    /// </summary>
    private static IntPtr WindowProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam)
    {
        if (msg == WM_TRAY)
        {
            // The mask keeps the low 16 bits of lParam, which carry the mouse or notification
            // event. Example: 0x00010205 gives 0x205, a right-button release, which opens the
            // menu.
            uint ev = (uint)(lParam.ToInt64() & 0xFFFF);
            if (ev is WM_LBUTTONUP or WM_LBUTTONDBLCLK or NIN_BALLOONUSERCLICK) OpenUi();
            else if (ev is WM_CONTEXTMENU or WM_RBUTTONUP) ShowMenu();
            return IntPtr.Zero;
        }
        if (msg == WM_TIMER)
        {
            // wParam carries the timer id. Only TIMER_SPIN advances the animation, and every other
            // id falls through to the poll path.
            if (wParam == TIMER_SPIN)
            {
                NextFrame();
                return IntPtr.Zero;
            }
            // This is the poll path; TaskbarId.Kick is called after every poll tick as well.
            Poll();
            TaskbarId.Kick();
            return IntPtr.Zero;
        }
        if (msg == WM_POWERBROADCAST && wParam == PBT_APMSUSPEND)
        {
            NotifySuspend();
            // Returns TRUE for PBT_APMSUSPEND once the service has been told or the 3 s wait has
            // run out.
            return 1;
        }
        // _taskbarCreated is 0 if registration failed, and the second check keeps message 0 from
        // matching. _visible is reset and the icon is re-added with the last level, or "ok" if
        // none has been set.
        if (msg == _taskbarCreated && _taskbarCreated != 0)
        {
            _visible = false;
            AddIcon(_level.Length > 0 ? _level : "ok", "DALNOZO-Backup");
            return IntPtr.Zero;
        }
        if (msg == WM_DESTROY)
        {
            PostQuitMessage(0);
            return IntPtr.Zero;
        }
        return DefWindowProcW(hwnd, msg, wParam, lParam);
    }

    // ---------- Symbol verwalten ----------

    private static void AddIcon(string level, string tip)
    {
        // Builds a fresh record on every call, which drops any earlier balloon fields. An unknown
        // level falls back to the "ok" icon. The tooltip is cut to 127 characters so that it and
        // its terminator fit the 128-character field.
        _nid = new NOTIFYICONDATAW
        {
            cbSize = Marshal.SizeOf<NOTIFYICONDATAW>(),
            hWnd = _hwnd,
            uID = 1,
            uFlags = NIF_MESSAGE | NIF_ICON | NIF_TIP,
            uCallbackMessage = WM_TRAY,
            hIcon = Icons.TryGetValue(level, out var icon) ? icon : Icons["ok"],
            szTip = Trim(tip, 127),
        };
        // If NIM_ADD fails, _visible stays false and the next Update tries to add the icon again.
        _visible = Shell_NotifyIconW(NIM_ADD, ref _nid);
        // Version 4 für Rückmeldungen (Doppelklick, Kontextmenü)
        _nid.uTimeoutOrVersion = 4;
        Shell_NotifyIconW(NIM_SETVERSION, ref _nid);
        // _level is stored after the NIM_ADD attempt. ShowMenu and the TaskbarCreated handler
        // read it.
        _level = level;
    }

    /// <summary>
    /// Leaves _nid as it is. A later Update then sees _visible false and builds a new record
    /// through AddIcon.
    /// </summary>
    private static void RemoveIcon()
    {
        if (_visible) Shell_NotifyIconW(NIM_DELETE, ref _nid);
        _visible = false;
    }

    /// <summary>
    /// Starts the 140 ms spin timer when the level switches to "running" and frames exist, and
    /// stops it on the way out. It then either re-adds a missing icon or changes icon and tooltip
    /// in place, storing the level in both cases.
    /// </summary>
    private static void Update(string level, string tip)
    {
        bool spinning = level == "running" && RunFrames.Count > 0;
        if (spinning && !_animating)
        {
            SetTimer(_hwnd, TIMER_SPIN, 140, IntPtr.Zero);
            _animating = true;
        }
        else if (!spinning && _animating)
        {
            KillTimer(_hwnd, TIMER_SPIN);
            _animating = false;
        }
        // While the icon is hidden or was never added, the call goes through AddIcon, which also
        // stores the level.
        if (!_visible) { AddIcon(level, tip); return; }
        // Leaving out NIF_INFO stops this modify from showing the old balloon text that is still
        // stored in _nid again.
        _nid.uFlags = NIF_ICON | NIF_TIP;
        // While spinning, the current frame is kept, so a poll does not make the animation jump
        // back to frame 0.
        _nid.hIcon = spinning ? RunFrames[_frame] : (Icons.TryGetValue(level, out var i) ? i : Icons["ok"]);
        _nid.szTip = Trim("DALNOZO-Backup – " + tip, 127);
        Shell_NotifyIconW(NIM_MODIFY, ref _nid);
        _level = level;
    }

    // One animation step, driven by the spin timer (every 140 ms).
    private static void NextFrame()
    {
        // After RemoveIcon, the timer keeps firing until the next Update stops it. Without a
        // visible icon, NIM_MODIFY would have nothing to update.
        if (!_visible || RunFrames.Count == 0) return;
        // Wraps around at the end of the list; with 8 frames, _frame 7 becomes 0.
        _frame = (_frame + 1) % RunFrames.Count;
        // Only the icon changes; the tooltip set by Update stays as it is.
        _nid.uFlags = NIF_ICON;
        _nid.hIcon = RunFrames[_frame];
        Shell_NotifyIconW(NIM_MODIFY, ref _nid);
    }

    /// <summary>
    /// Sets only NIF_INFO so that icon and tooltip stay unchanged. Title and text are cut to 63 and
    /// 255 characters to fit the 64- and 256-character fields. "alarm" and "error" map to the error
    /// icon, "warn" to the warning icon, and anything else, including "ok", to info.
    /// </summary>
    private static void Balloon(string title, string text, string level)
    {
        _nid.uFlags = NIF_INFO;
        _nid.szInfoTitle = Trim(title, 63);
        _nid.szInfo = Trim(text, 255);
        _nid.dwInfoFlags = level == "alarm" || level == "error" ? NIIF_ERROR : level == "warn" ? NIIF_WARNING : NIIF_INFO;
        Shell_NotifyIconW(NIM_MODIFY, ref _nid);
    }

    /// <summary>
    /// Keeps max-1 characters and appends an ellipsis, so a cut result is exactly max characters
    /// long. Example: max 5 and "abcdefg" give "abcd…".
    /// </summary>
    private static string Trim(string s, int max) => s.Length <= max ? s : s[..(max - 1)] + "…";

    // ---------- Dienstabfrage ----------

    private static string Token()
    {
        // Read fresh on every call, so a rewritten token file takes effect at once. A missing or
        // unreadable file sends an empty token.
        try { return File.ReadAllText(TokenFile).Trim(); }
        catch { return ""; }
    }

    /// <summary>
    /// One round trip to the service. It reports the user at most every ten minutes and sends the
    /// idle seconds. It then applies the reply in this order: icon, balloons, power popup, update
    /// popup, progress window, disk prompt, poll rate, actions. A missing required property throws,
    /// and the catch shows the warning icon.
    /// </summary>
    private static void Poll()
    {
        if ((DateTime.UtcNow - _userReported).TotalMinutes >= 10) ReportUser();
        try
        {
            // Eingabepause des Arbeitsplatzes mitschicken
            var lii = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
            // Unsigned subtraction survives tick-count wraparound. If the counter has wrapped to
            // 100 and dwTime is 4294967196, the result is 200 ms. If GetLastInputInfo fails, 0 is
            // sent.
            uint idleMs = GetLastInputInfo(ref lii) ? (uint)Environment.TickCount - lii.dwTime : 0;
            // The idle time is sent in whole seconds, so 65432 ms becomes 65.
            using var req = new HttpRequestMessage(HttpMethod.Get, Url + "/api/tray/poll?idle=" + (idleMs / 1000).ToString());
            req.Headers.Add("X-DALNOZO-Token", Token());
            using var resp = Http.Send(req);
            // A non-success status shows only the warning icon and skips the rest of the reply
            // handling.
            if (!resp.IsSuccessStatusCode) { Update("warn", "Dienst antwortet nicht"); return; }
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStream());
            var root = doc.RootElement;
            string level = root.GetProperty("level").GetString() ?? "ok";
            string text = root.GetProperty("text").GetString() ?? "";
            // When showTray is false, the icon is removed and nothing else in the reply is
            // processed. A later reply without showTray, or with it set to true, re-adds the icon
            // through Update.
            if (root.TryGetProperty("showTray", out var showTray) && !showTray.GetBoolean())
            {
                RemoveIcon();   // Haken in den Einstellungen aus
                return;
            }
            Update(level, text);
            // Each note needs title, text and level properties. A null title or text becomes
            // empty, and a null level becomes "info".
            var notes = root.GetProperty("notes").EnumerateArray()
                .Select(n => (title: n.GetProperty("title").GetString() ?? "",
                              text: n.GetProperty("text").GetString() ?? "",
                              level: n.GetProperty("level").GetString() ?? "info")).ToList();
            if (notes.Count == 1)
            {
                Balloon(notes[0].title, notes[0].text, notes[0].level);
            }
            else if (notes.Count > 1)
            {
                // Zusammengefasst: eine Meldung statt einem Fenster je Auftrag
                int fehler = notes.Count(n => n.level == "error" || n.level == "alarm");
                // Overall level for the combined balloon: any alarm wins, then any error, then any
                // warn, else ok. Example: notes warn, error and ok give fehler 1, the level
                // "error" and the title "3 Meldungen – 1 mit Fehler".
                string stufe = notes.Any(n => n.level == "alarm") ? "alarm" : fehler > 0 ? "error" : notes.Any(n => n.level == "warn") ? "warn" : "ok";
                Balloon(fehler > 0 ? $"{notes.Count} Meldungen – {fehler} mit Fehler" : $"{notes.Count} Backups erfolgreich",
                        string.Join("\n", notes.Select(n => (n.level == "error" || n.level == "alarm" ? "✗ " : n.level == "warn" ? "! " : "✓ ") + n.title)), stufe);
            }
            // Abschalt-Frage: Meldung nach dem letzten Backup,
            // Countdown im Fenster; Klick auf "Abbrechen" bricht das Herunterfahren ab.
            if (root.TryGetProperty("power", out var pw) && pw.ValueKind == JsonValueKind.Object)
            {
                // The id prevents repeats: the popup opens once per id, not on every poll that
                // still carries the same power object.
                string powerId = pw.GetProperty("id").GetString() ?? "";
                if (powerId.Length > 0 && powerId != _powerShown)
                {
                    _powerShown = powerId;
                    string pLabel = pw.GetProperty("label").GetString() ?? "heruntergefahren";
                    // The deadline is fixed once from the reply's seconds. The countdown text
                    // below is recomputed from it each time and clamped at zero.
                    var deadline = DateTime.UtcNow.AddSeconds(pw.GetProperty("seconds").GetInt32());
                    // The uint argument is the remaining time plus 3 s, with a minimum of 5000 ms.
                    // For example, 60 s gives 63000 and 1 s gives 5000.
                    UpdatePopup.ShowGeneric("power",
                        "DALNOZO-Backup: Backup fertig",
                        "", // Text kommt aus der Live-Zeile (Countdown)
                        "Jetzt", "Abbrechen",
                        () => { PowerCmd("now"); UpdatePopup.Close(); },
                        () => PowerCmd("cancel"), null,
                        (uint)Math.Max(5000, (deadline - DateTime.UtcNow).TotalMilliseconds + 3000),
                        () => { var left = deadline - DateTime.UtcNow; if (left < TimeSpan.Zero) left = TimeSpan.Zero;
                                // Shows minutes and two-digit seconds, so 125 s left gives "2:05".
                                return $"Der PC wird in {(int)left.TotalMinutes}:{left.Seconds:00} {pLabel}. Wird er noch gebraucht, bitte „Abbrechen“ klicken."; }, null);
                }
            }
            else if (UpdatePopup.Kind == "power") UpdatePopup.Close();
            // Update-Meldung: einmal je Fassung als Hinweisfenster zeigen (Knopf im Fenster)
            if (root.TryGetProperty("update", out var up) && up.ValueKind == JsonValueKind.Object)
            {
                string uv = up.GetProperty("version").GetString() ?? "";
                // A version is shown at most once per run and only while no popup is open. If a
                // popup is already open, _updateShown stays unchanged and the next poll tries
                // again.
                if (uv.Length > 0 && uv != _updateShown && !UpdatePopup.IsOpen)
                {
                    _updateShown = uv;
                    string unotes = up.TryGetProperty("notes", out var un) ? un.GetString() ?? "" : "";
                    UpdatePopup.Show(uv, unotes, StartUpdate, () => OpenUi("einstellungen/updates"));
                }
            }
            // Live-Fortschrittsfenster
            var watch = new List<ProgressPopup.Entry>();
            // Each entry needs key, name, state, percent and line, and percent must be a JSON
            // number. A missing or empty array still reaches ProgressPopup.Set as an empty list.
            if (root.TryGetProperty("watch", out var wt) && wt.ValueKind == JsonValueKind.Array)
                foreach (var ent in wt.EnumerateArray())
                    watch.Add(new ProgressPopup.Entry(ent.GetProperty("key").GetString() ?? "", ent.GetProperty("name").GetString() ?? "",
                        ent.GetProperty("state").GetString() ?? "run", ent.GetProperty("percent").GetDouble(), ent.GetProperty("line").GetString() ?? ""));
            var theme = root.TryGetProperty("theme", out var th) ? th.GetString() ?? "system" : "system";
            ProgressPopup.Theme = theme;
            ProgressPopup.Set(watch, () => PostQuiet("/api/tray/watch-close"), () => OpenUi("uebersicht"));
            // Datenträger-Rückfrage
            System.Text.Json.JsonElement? disk = root.TryGetProperty("disk", out var dk) && dk.ValueKind == JsonValueKind.Array && dk.GetArrayLength() > 0 ? dk[0] : default(System.Text.Json.JsonElement?);
            DiskPrompt.Update(Url, Token(), disk, ProgressPopup.Theme);
            // Schnell-Abfrage nur, solange etwas läuft / Antwort aussteht / ein Fenster offen ist
            bool fast = watch.Any(w => w.State == "run" || w.State == "wait") || disk.HasValue || DiskPrompt.IsOpen;
            // SetTimer with an existing id replaces that timer's interval, so the call happens
            // only on a change. For example, the first running job switches the interval from 3 s
            // to 1 s.
            if (fast != _fastPoll) { _fastPoll = fast; SetTimer(_hwnd, TIMER_POLL, (uint)(fast ? 1_000 : 3_000), IntPtr.Zero); }
            // The actions array must be present, though it may be empty. Each action runs in reply
            // order, after all the UI updates above.
            foreach (var action in root.GetProperty("actions").EnumerateArray())
                RunAction(action.GetProperty("kind").GetString() ?? "", action.GetProperty("argument").GetString() ?? "");
        }
        catch { Update("warn", "Der DALNOZO-Backup-Dienst läuft nicht"); }
    }

    /// <summary>
    /// Unknown kinds do nothing. Any exception, such as bad JSON or a declined elevation prompt, is
    /// swallowed.
    /// </summary>
    private static void RunAction(string kind, string arg)
    {
        try
        {
            switch (kind)
            {
                case "recoverydrive":
                    // Shell execute with the runas verb asks for elevation. Declining the prompt
                    // throws, and the catch below ignores it.
                    Process.Start(new ProcessStartInfo("RecoveryDrive.exe") { UseShellExecute = true, Verb = "runas" });
                    break;
                case "open":
                    // Only an existing file or folder is opened; the path is quoted inside the
                    // /select argument.
                    if (Directory.Exists(arg) || File.Exists(arg))
                        Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + arg + "\"") { UseShellExecute = true });
                    break;
                case "dalnozo-transfer":
                {
                    // Auftrag vom Dienst: DALNOZO-Transfer.exe im Benutzerkontext starten,
                    // Ergebnis wird zurückgemeldet.
                    using var doc = JsonDocument.Parse(arg);
                    var jo = doc.RootElement;
                    string id = jo.GetProperty("id").GetString() ?? "";
                    string requestedUser = jo.TryGetProperty("user", out var userEl) ? userEl.GetString() ?? "" : "";
                    // The transfer may take up to 60 s, so it runs on a pool thread instead of the
                    // message thread. That thread touches only the shared HttpClient, not the icon
                    // state.
                    _ = Task.Run(() => RunTransferAndReport(id, requestedUser)); // eigener Thread: blockiert nicht die Nachrichtenschleife
                    break;
                }
            }
        }
        catch { }
    }

    // DALNOZO-Transfer.exe im eigenen Kontext starten und den Rückgabewert an den Dienst melden.
    private static void RunTransferAndReport(string id, string user)
    {
        // Codes sent back: -1 for a user mismatch, 10 when no exe is registered or it does not
        // exist, 11 for a timeout or any exception, otherwise the process exit code. The report is
        // attempted once, whatever the outcome.
        int code;
        try
        {
            // Nur für den eigenen Benutzer
            string me = Environment.UserName;
            if (user.Length > 0 && !user.Equals(me, StringComparison.OrdinalIgnoreCase) &&
                !user.Equals(Path.GetFileName(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile).TrimEnd('\\')), StringComparison.OrdinalIgnoreCase)) { code = -1; }
            else
            {
                string exe = "";
                if (OperatingSystem.IsWindows())
                    using (var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\TalriZa\DALNOZO-Transfer"))
                        exe = k?.GetValue("Exe") as string ?? "";
                if (exe.Length == 0 || !File.Exists(exe)) code = 10;
                else
                {
                    // Ohne Shell und ohne Fenster im Kontext des angemeldeten Benutzers
                    var psi = new ProcessStartInfo(exe, "--sicherung") { UseShellExecute = false, CreateNoWindow = true };

                    // WaitForExit(60_000) returns false on timeout. The process is then killed and
                    // 11 is reported.
                    using var p = Process.Start(psi)!;
                    // Nach 60 s abbrechen
                    if (!p.WaitForExit(60_000)) { try { p.Kill(); } catch { } code = 11; }
                    else code = p.ExitCode;
                }
            }
        }
        catch { code = 11; }
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + "/api/tray/transfer-result");
            req.Content = JsonContent.Create(new { id, code });
            req.Headers.Add("X-DALNOZO-Token", Token());
            using var _ = Http.Send(req);
        }
        catch { }
    }

    /// <summary>
    /// Runs without the tray window or a message loop and uses its own 15 s client. The exit code
    /// is 0 when the job starts or the disk prompt has been shown, and 1 on refusal or any failure.
    /// </summary>
    private static int StartFromDesktop(string jobId)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + "/api/tray/start");
            req.Content = JsonContent.Create(new { jobId });
            req.Headers.Add("X-DALNOZO-Token", Token());
            using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
            using var resp = http.Send(req);
            // The body is parsed whatever the status code. A body that is not JSON throws and
            // leads to the "service not running" box.
            using var doc = JsonDocument.Parse(resp.Content.ReadAsStream());
            var root = doc.RootElement;
            if (root.TryGetProperty("started", out var startedEl) && startedEl.GetBoolean())
                return 0;

            // Backup-Datenträger fehlt: Rückfrage zeigen und auf die Antwort warten
            if (root.TryGetProperty("needDisk", out var needEl) && needEl.GetBoolean())
            {
                // ShowManual opens the prompt and RunModal blocks until it closes. Its result is
                // not checked, and 0 is returned.
                DiskPrompt.ShowManual(Url, Token(), jobId);
                DiskPrompt.RunModal();
                return 0;
            }
            // Without an "error" property a generic message is shown; a null "error" leaves the
            // box text empty.
            string errMsg = root.TryGetProperty("error", out var errEl) ? errEl.GetString() ?? "" : "Das Backup konnte nicht gestartet werden.";
            MessageBoxW(IntPtr.Zero, errMsg, "DALNOZO-Backup", MB_ICONWARNING);
            return 1;
        }
        catch
        {
            MessageBoxW(IntPtr.Zero,
                "Der DALNOZO-Backup-Dienst läuft nicht. Bitte den PC neu starten oder DALNOZO-Backup neu installieren.",
                "DALNOZO-Backup", MB_ICONERROR);
            return 1;
        }
    }

    // Programmfenster öffnen oder, wenn es schon offen ist, nach vorn holen
    public static void OpenUi(string route = "uebersicht")
    {
        // Prefers an existing, responsive UI window, navigating it for any non-default route
        // before activating it. Otherwise a new browser window is opened with the token in the
        // query and the route as the hash fragment.
        var h = FindUiWindow();
        if (h != IntPtr.Zero)
        {
            if (route != "uebersicht") PostNavigate(route);
            BringToFront(h);   // Klick heißt: aufs Programmfenster wechseln
            return;
        }
        // The route follows #/ in the URL, so "protokoll" ends the URL in #/protokoll.
        LaunchWindow($"{Url}/?t={Token()}#/{route}", 1320, 920);
    }

    /// <summary>
    /// Uses the same launch path as OpenUi but opens a 1000x800 window on the setup route without
    /// looking for an already open window.
    /// </summary>
    private static void OpenWizard() => LaunchWindow($"{Url}/?t={Token()}#/einrichten", 1000, 800);

    /// <summary>
    /// Tries each found app-mode browser in priority order and stops at the first Process.Start
    /// that does not throw. It then tries a new window of the browser found through App Paths, and
    /// finally shell-opens the URL with the default handler. Only a failure of that last step shows
    /// the error box.
    /// </summary>
    private static void LaunchWindow(string url, int w, int h)
    {
        // Edge, Chrome, dann Brave mit eigenem Fensterprofil ("--app": ohne Adressleiste)
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        foreach (var (exe, profile) in AppBrowsers())
        {
            try
            {
                // Each browser gets its own profile folder under local application data, so
                // preferences can be written there before the browser starts.
                string profileDir = Path.Combine(local, "DALNOZO-Backup", profile);
                PrepareBrowserProfile(profileDir);   // Passwort-Manager, Autofill und Übersetzen aus
                Process.Start(new ProcessStartInfo(exe,
                    $"--app=\"{url}\" --user-data-dir=\"{profileDir}\" --window-size={w},{h}" +
                    " --no-first-run --no-default-browser-check --disable-features=Translate,AutofillServerCommunication,msEdgeShopping --disable-sync")
                { UseShellExecute = false });
                // TaskbarId.WatchSoon is called only after an app-mode launch, not on the fallback
                // paths.
                TaskbarId.WatchSoon();
                return;
            }
            catch { }
        }

        // Firefox: ohne "--app", normales neues Fenster
        string? firefox = AppPath("firefox.exe");
        if (firefox != null)
        {
            try
            {
                Process.Start(new ProcessStartInfo(firefox, $"-new-window \"{url}\"") { UseShellExecute = false });
                return;
            }
            catch { }
        }
        // Standardbrowser
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch
        {
            MessageBoxW(IntPtr.Zero,
                "Das Programmfenster konnte nicht geöffnet werden, weil auf diesem PC kein Browser gefunden wurde (Microsoft Edge fehlt).\n\nBitte Microsoft Edge oder Google Chrome installieren – die Backups laufen trotzdem weiter.",
                "DALNOZO-Backup", MB_ICONWARNING);
        }
    }

    // Browserprofil vorbereiten: Passwort-Manager, Autofill und Übersetzen aus,
    // keine Willkommensseite.
    static void PrepareBrowserProfile(string profile)
    {
        // Reads Default\Preferences and falls back to an empty object when the file is missing,
        // unreadable or not a JSON object. It sets the fixed keys and writes the whole file back,
        // keeping all other keys. Any IO error skips this step, and the browser still starts.
        try
        {
            string defaultDir = Path.Combine(profile, "Default");
            Directory.CreateDirectory(defaultDir);
            string pref = Path.Combine(defaultDir, "Preferences");
            System.Text.Json.Nodes.JsonObject prefs;
            try
            {
                prefs = File.Exists(pref) ? (System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(pref))?.AsObject() ?? new System.Text.Json.Nodes.JsonObject()) : new System.Text.Json.Nodes.JsonObject();
            }
            catch { prefs = new System.Text.Json.Nodes.JsonObject(); }
            prefs["credentials_enable_service"] = false;
            prefs["credentials_enable_autosignin"] = false;
            // Obj returns the child object under k and replaces a missing or non-object value with
            // a new empty object. For example, "translate": 5 becomes {} before "enabled" is set.
            static System.Text.Json.Nodes.JsonObject Obj(System.Text.Json.Nodes.JsonObject o, string k) => o[k] as System.Text.Json.Nodes.JsonObject ?? (System.Text.Json.Nodes.JsonObject)(o[k] = new System.Text.Json.Nodes.JsonObject());
            Obj(prefs, "profile")["password_manager_enabled"] = false;
            var af = Obj(prefs, "autofill");
            af["enabled"] = false; af["profile_enabled"] = false; af["credit_card_enabled"] = false;
            Obj(prefs, "translate")["enabled"] = false;
            Obj(prefs, "browser")["has_seen_welcome_page"] = true;
            // The parsed tree was changed in place, so existing preferences not touched above are
            // written back unchanged.
            File.WriteAllText(pref, prefs.ToJsonString());
        }
        catch { }
    }

    // Vorrangige Fensterprofile: Edge, dann Chrome, dann Brave
    private static IEnumerable<(string exe, string profile)> AppBrowsers()
    {
        // The array order sets the priority. Each entry takes the first existing candidate path,
        // with the App Paths lookup as the last candidate, and entries with no candidate are
        // skipped. Each browser has a fixed profile name, so two browsers never share a profile
        // folder.
        string x86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
        string pf = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var c = new[]
        {
            (First(Path.Combine(x86, @"Microsoft\Edge\Application\msedge.exe"),
                   Path.Combine(pf, @"Microsoft\Edge\Application\msedge.exe"),
                   Path.Combine(local, @"Microsoft\Edge\Application\msedge.exe"),
                   AppPath("msedge.exe")), "fenster"),
            (First(Path.Combine(pf, @"Google\Chrome\Application\chrome.exe"),
                   Path.Combine(x86, @"Google\Chrome\Application\chrome.exe"),
                   Path.Combine(local, @"Google\Chrome\Application\chrome.exe"),
                   AppPath("chrome.exe")), "fenster-chrome"),
            (First(Path.Combine(pf, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
                   Path.Combine(local, @"BraveSoftware\Brave-Browser\Application\brave.exe"),
                   AppPath("brave.exe")), "fenster-brave"),
        };
        foreach (var (exe, profile) in c)
            if (exe != null) yield return (exe, profile);
    }

    /// <summary>
    /// Null or empty candidates, such as a null App Paths result, are skipped before the existence
    /// test.
    /// </summary>
    private static string? First(params string?[] paths) =>
        paths.FirstOrDefault(p => !string.IsNullOrEmpty(p) && File.Exists(p));

    // Pfad eines Programms aus der App-Paths-Registrierung (beliebig installierte Browser)
    private static string? AppPath(string exe)
    {
        // The per-user registration is checked before the machine-wide one. The default value may
        // be quoted, so quotes are trimmed before the existence test. A registry error in one hive
        // only moves on to the next.
        foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            try
            {
                using var k = root.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + exe);
                if (k?.GetValue("") is string path && File.Exists(path.Trim('"'))) return path.Trim('"');
            }
            catch { }
        }
        return null;
    }

    [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr h);

    // Benutzername, Profil und Standard-Ordner an den Dienst melden
    // (beim Start und danach alle 10 Minuten)
    private static void ReportUser()
    {
        // The timestamp is set before the request, so after a failed report Poll still waits ten
        // minutes before trying again.
        _userReported = DateTime.UtcNow;
        try
        {
            string prof = F(Environment.SpecialFolder.UserProfile);
            // F turns a folder lookup failure into an empty string, so one bad folder does not
            // drop the whole report.
            string F(Environment.SpecialFolder f) { try { return Environment.GetFolderPath(f); } catch { return ""; } }
            // Downloads has no SpecialFolder value here, so it is built as the profile path plus
            // "Downloads", or left empty when there is no profile.
            var folders = new Dictionary<string, string>
            {
                ["Desktop"] = F(Environment.SpecialFolder.DesktopDirectory),
                ["Documents"] = F(Environment.SpecialFolder.MyDocuments),
                ["Pictures"] = F(Environment.SpecialFolder.MyPictures),
                ["Music"] = F(Environment.SpecialFolder.MyMusic),
                ["Videos"] = F(Environment.SpecialFolder.MyVideos),
                ["Downloads"] = prof.Length > 0 ? Path.Combine(prof, "Downloads") : "",
            };
            using var req = new HttpRequestMessage(HttpMethod.Post, Url + "/api/tray/user");
            // transfer is null when no valid transfer install is registered, and it is then sent
            // as JSON null.
            req.Content = JsonContent.Create(new { user = Environment.UserName, home = prof, folders, transfer = TransferInfo() });
            req.Headers.Add("X-DALNOZO-Token", Token());
            using var _ = Http.Send(req);
        }
        catch { }
    }

    // Angaben zu DALNOZO-Transfer aus der Registrierung (HKCU), falls installiert
    private static object? TransferInfo()
    {
        // Returns an anonymous object only when the registry key exists and its Exe value names an
        // existing file. Missing string values become empty strings in the JSON.
        try
        {
            if (!OperatingSystem.IsWindows()) return null;
            using var k = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\TalriZa\DALNOZO-Transfer");
            // V is declared before the null check, but it is only called after that check.
            string V(string n) => k?.GetValue(n) as string ?? "";
            if (k is null) return null;
            string exe = V("Exe");
            if (exe.Length == 0 || !File.Exists(exe)) return null;
            return new { exe, version = V("Version"),
                filesDir = V("FilesDir"), settingsBackup = V("SettingsBackup"),
                dataDir = V("DataDir"), backupInfo = V("BackupInfo") };
        }
        catch { return null; }
    }

    // ---------- Strukturen ----------

    private delegate IntPtr WndProc(IntPtr hwnd, uint msg, IntPtr wParam, IntPtr lParam);

    [StructLayout(LayoutKind.Sequential)]
    private struct POINT
    {
        public int X;
        public int Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct MSG
    {
        public IntPtr hwnd;
        public uint message;
        public IntPtr wParam;
        public IntPtr lParam;
        public uint time;
        public POINT pt;
    }

    /// <summary>
    /// Field order and fixed string sizes must match the Unicode shell record. The cbSize taken
    /// from this layout tells the shell which record version is passed. szTip 128, szInfo 256 and
    /// szInfoTitle 64 match the Trim limits plus the terminator.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NOTIFYICONDATAW
    {
        public int cbSize;
        public IntPtr hWnd;
        public uint uID;
        public uint uFlags;
        public uint uCallbackMessage;
        public IntPtr hIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)]
        public string szTip;
        public uint dwState;
        public uint dwStateMask;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)]
        public string szInfo;
        /// <summary>
        /// Carries the version 4 for NIM_SETVERSION; AddIcon sets it only after NIM_ADD.
        /// </summary>
        public uint uTimeoutOrVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)]
        public string szInfoTitle;
        public uint dwInfoFlags;
        public Guid guidItem;
        public IntPtr hBalloonIcon;
    }

    /// <summary>
    /// Only size, window procedure, instance and class name are set; every other field stays zero
    /// or null.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WNDCLASSEXW
    {
        public int cbSize;
        public uint style;
        public IntPtr lpfnWndProc;
        public int cbClsExtra;
        public int cbWndExtra;
        public IntPtr hInstance;
        public IntPtr hIcon;
        public IntPtr hCursor;
        public IntPtr hbrBackground;
        public string? lpszMenuName;
        public string lpszClassName;
        public IntPtr hIconSm;
    }
}
