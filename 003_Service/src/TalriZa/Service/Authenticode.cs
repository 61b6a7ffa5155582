using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TalriZa.Service;

/// <summary>
/// Authenticode-Signatur einer Datei (WinVerifyTrust) und ihr Herausgeber.
/// </summary>
public static class Authenticode
{
    /// <summary>valid = Windows hält die Signatur für gültig; subject = Subject des Signatur-Zertifikats ("" ohne Signatur).</summary>
    public static (bool valid, string subject) Check(string path)
    {
        string subject;
        // Einziger Weg von .NET zum Zertifikat der Authenticode-Signatur (X509CertificateLoader liest keine signierten Programme)
#pragma warning disable SYSLIB0057
        try { subject = X509Certificate.CreateFromSignedFile(path).Subject; }
#pragma warning restore SYSLIB0057
        catch { return (false, ""); }

        var file = new FileInfoData { Size = Marshal.SizeOf<FileInfoData>(), Path = Marshal.StringToHGlobalUni(path) };
        var filePtr = Marshal.AllocHGlobal(file.Size);
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            // keine Oberfläche, keine Sperrlisten-Abfrage im Netz; Zustand danach wieder freigeben
            var data = new TrustData { Size = Marshal.SizeOf<TrustData>(), Ui = 2, Choice = 1, File = filePtr, Action = 1, ProvFlags = 0x1000 };   // WTD_CACHE_ONLY_URL_RETRIEVAL
            var action = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");   // WINTRUST_ACTION_GENERIC_VERIFY_V2
            bool valid = WinVerifyTrust(-1, ref action, ref data) == 0;
            data.Action = 2;
            WinVerifyTrust(-1, ref action, ref data);
            return (valid, subject);
        }
        finally
        {
            Marshal.FreeHGlobal(filePtr);
            Marshal.FreeHGlobal(file.Path);
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct FileInfoData { public int Size; public nint Path, File, KnownSubject; }

    [StructLayout(LayoutKind.Sequential)]
    private struct TrustData
    {
        public int Size; public nint Policy, Sip;
        public int Ui, Revocation, Choice; public nint File;
        public int Action; public nint State, Url;
        public int ProvFlags, UiContext; public nint Settings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref TrustData data);
}
