using System.Runtime.Versioning;
using System.ServiceProcess;

namespace TalriZa.Service;

/// <summary>
/// Windows-Dienst (--dienst / --service): startet den Ablauf und bricht ihn bei Stopp und Herunterfahren ab.
/// </summary>
[SupportedOSPlatform("windows")]
public static class WindowsServiceHost
{
    /// <summary>Blockiert, bis der Dienst beendet ist; liefert den Exit-Code (1 = der Ablauf ist mit Fehler beendet).</summary>
    public static int Run(string name, Func<CancellationToken, Task> body)
    {
        using var host = new Host(name, body);
        ServiceBase.Run(host);
        return host.ExitCode;
    }

    private sealed class Host : ServiceBase
    {
        private readonly Func<CancellationToken, Task> _body;
        private readonly CancellationTokenSource _stop = new();
        private Task? _task;

        public Host(string name, Func<CancellationToken, Task> body)
        {
            ServiceName = name;
            CanStop = true;
            CanShutdown = true;
            _body = body;
        }

        protected override void OnStart(string[] args) => _task = Task.Run(async () =>
        {
            try { await _body(_stop.Token); }
            catch { ExitCode = 1; }
            // Endet der Ablauf von selbst, den Dienst abmelden (Stop wartet auf diesen Task, daher nicht hier drin)
            if (!_stop.IsCancellationRequested) _ = Task.Run(Stop);
        });

        protected override void OnStop()
        {
            _stop.Cancel();
            try { _task?.Wait(TimeSpan.FromSeconds(25)); } catch { }
        }

        protected override void OnShutdown() => OnStop();
    }
}
