/*
 * Starts the tray program with "--tray" in the user session attached to the physical console, from
 * a service process. It reads the console session id, gets that session's user token, turns it
 * into a primary token, builds that user's environment block and launches the program on the
 * interactive desktop. Handles and the environment block are released in the finally block whether
 * or not the launch works. No error is reported; failed steps before the launch just return.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace TalriZa.Service;

/// <summary>
/// Startet DALNOZO-Backup im Tray in der angemeldeten Sitzung.
///
/// Der Dienst läuft als SYSTEM in Sitzung 0; ein Tray dort würde niemand sehen.
/// Ist keine Sitzung an der Konsole angemeldet, wird nichts gestartet.
/// </summary>
internal static class UserSession
{
  [DllImport("kernel32.dll")]
  private static extern uint WTSGetActiveConsoleSessionId();

  [DllImport("wtsapi32.dll", SetLastError = true)]
  private static extern bool WTSQueryUserToken(uint session, out nint token);

  [DllImport("advapi32.dll", SetLastError = true)]
  private static extern bool DuplicateTokenEx(nint token, uint access, nint attrs, int level,
    int type, out nint newToken);

  [DllImport("userenv.dll", SetLastError = true)]
  private static extern bool CreateEnvironmentBlock(out nint env, nint token, bool inherit);

  [DllImport("userenv.dll")]
  private static extern bool DestroyEnvironmentBlock(nint env);

  [DllImport("kernel32.dll")]
  private static extern bool CloseHandle(nint h);

  [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
  private static extern bool CreateProcessAsUserW(nint token, string? app, StringBuilder cmd,
    nint pa, nint ta, bool inherit, uint flags, nint env, string? dir,
    ref STARTUPINFO si, out PROCESS_INFORMATION pi);

  public static void StartTray()
  {
    var exe = Path.Combine(AppContext.BaseDirectory, "DALNOZO-Backup.exe");
    if (!File.Exists(exe)) return;
    var session = WTSGetActiveConsoleSessionId();
    // 0xFFFFFFFF means no session is attached to the console.
    if (session == 0xFFFFFFFF) return;
    if (!WTSQueryUserToken(session, out var token)) return;

    const uint maxAllowed = 0x02000000;
    nint primary = 0, env = 0;
    try
    {
      // CreateProcessAsUserW needs a primary token, so the session token is duplicated as one.
      if (!DuplicateTokenEx(token, maxAllowed, 0, 2 /*Impersonation*/, 1 /*Primary*/, out primary))
        return;
      // The result is ignored; on failure env stays 0 and the launch still goes ahead.
      CreateEnvironmentBlock(out env, primary, false);
      // Without this desktop the window would not appear to the signed-in user.
      var si = new STARTUPINFO { cb = Marshal.SizeOf<STARTUPINFO>(), lpDesktop = @"winsta0\default" };
      var cmd = new StringBuilder("\"" + exe + "\" --tray");
      // The flag is needed because CreateEnvironmentBlock yields a Unicode block.
      if (CreateProcessAsUserW(primary, null, cmd, 0, 0, false,
            0x00000400 /*CREATE_UNICODE_ENVIRONMENT*/, env, AppContext.BaseDirectory,
            ref si, out var pi))
      {
        CloseHandle(pi.hThread);
        CloseHandle(pi.hProcess);
      }
    }
    finally
    {
      if (env != 0) DestroyEnvironmentBlock(env);
      if (primary != 0) CloseHandle(primary);
      // The token was obtained before the try, so it is closed on every path.
      CloseHandle(token);
    }
  }

  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  private struct STARTUPINFO
  {
    public int cb;
    public string? lpReserved, lpDesktop, lpTitle;
    public int dwX, dwY, dwXSize, dwYSize, dwXCountChars, dwYCountChars,
      dwFillAttribute, dwFlags;
    public short wShowWindow, cbReserved2;
    public nint lpReserved2, hStdInput, hStdOutput, hStdError;
  }

  [StructLayout(LayoutKind.Sequential)]
  private struct PROCESS_INFORMATION
  {
    public nint hProcess, hThread;
    public int dwProcessId, dwThreadId;
  }
}
