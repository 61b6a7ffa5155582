using System.Runtime.InteropServices;

namespace TalriZa.Tray;

/// <summary>
/// Gibt dem Browserfenster der Übersicht die Taskleisten-Kennung von DALNOZO-Backup: eigene Gruppe
/// statt Edge, und Anheften startet "DALNOZO-Backup.exe --oeffnen".
/// </summary>
internal static class TaskbarId
{
    private static readonly object Gate = new();
    private static DateTime _until;
    private static IntPtr _taggedWindow;
    private static volatile bool _watching;

    // Nach dem Browserstart 20 s lang auf das Fenster achten. Der eigene (Vordergrund-)Thread hält
    // auch "--oeffnen" und "--einrichten" so lange offen, bis das Fenster gekennzeichnet ist.
    public static void WatchSoon()
    {
        _until = DateTime.UtcNow.AddSeconds(20);
        if (_watching) return;
        _watching = true;
        new Thread(() =>
        {
            while (DateTime.UtcNow < _until && !TryTagWindow()) Thread.Sleep(250);
            _watching = false;
        }).Start();
    }

    public static void Kick()
    {
        if (DateTime.UtcNow < _until) TryTagWindow();
    }

    private static bool TryTagWindow()
    {
        lock (Gate)
        {
            try
            {
                IntPtr h = FindWindowW("Chrome_WidgetWin_1", "DALNOZO-Backup");
                if (h == IntPtr.Zero || !IsWindowVisible(h)) return false;
                if (h == _taggedWindow) return true;
                var iid = typeof(IPropertyStore).GUID;
                if (SHGetPropertyStoreForWindow(h, ref iid, out var store) != 0) return false;
                Set(store, 2, $"\"{Environment.ProcessPath}\" --oeffnen");          // RelaunchCommand
                Set(store, 3, Path.Combine(AppContext.BaseDirectory, "icons", "tray-ok.ico") + ",0"); // RelaunchIconResource
                Set(store, 4, "DALNOZO-Backup");                                     // RelaunchDisplayNameResource
                Set(store, 5, "TalriZa.DALNOZO-Backup");                             // ID
                store.Commit();
                _taggedWindow = h;
                return true;
            }
            catch { return false; }
        }
    }

    private static void Set(IPropertyStore s, uint pid, string value)
    {
        var key = new PROPERTYKEY { fmtid = new Guid("9F4C2855-9F79-4B39-A8D0-E1D42DE1D5F3"), pid = pid };
        var v = new PROPVARIANT { vt = 31 /*VT_LPWSTR*/, p = Marshal.StringToCoTaskMemUni(value) };
        try { s.SetValue(ref key, ref v); }
        finally { Marshal.FreeCoTaskMem(v.p); }
    }

    [ComImport, Guid("886d8eeb-8cf2-4446-8d02-cdba1dbdcf99"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    internal interface IPropertyStore
    {
        [PreserveSig] int GetCount(out uint n);
        [PreserveSig] int GetAt(uint i, out PROPERTYKEY key);
        [PreserveSig] int GetValue(ref PROPERTYKEY key, out PROPVARIANT v);
        [PreserveSig] int SetValue(ref PROPERTYKEY key, ref PROPVARIANT v);
        [PreserveSig] int Commit();
    }
    [StructLayout(LayoutKind.Sequential)] internal struct PROPERTYKEY { public Guid fmtid; public uint pid; }
    [StructLayout(LayoutKind.Sequential)] internal struct PROPVARIANT { public ushort vt, r1, r2, r3; public IntPtr p, p2; }
    [DllImport("shell32.dll")] private static extern int SHGetPropertyStoreForWindow(IntPtr h, ref Guid iid, [MarshalAs(UnmanagedType.Interface)] out IPropertyStore store);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr FindWindowW(string cls, string title);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr h);
}
