using System.Collections.Concurrent;
using System.Diagnostics;

namespace Evsatix.Tests;

/// <summary>
/// The VPN driver stand-in (EvsatixVpnDriver) as a child process: the lines it prints are the
/// events it saw, and a line written to it is a command.
/// </summary>
public sealed class VpnDriverStandIn : IDisposable
{
    private readonly Process _process;

    /// <param name="tmpFolder">TMPDIR for the driver, where it keeps its pipe; none keeps the test's own.</param>
    /// <param name="pipeName">The pipe it listens on; none for the program's.</param>
    /// <param name="printed">Where its lines go; none to collect them in Printed.</param>
    public VpnDriverStandIn(string? tmpFolder = null, string? pipeName = null, Action<string>? printed = null)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "EvsatixVpnDriver"))
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
        };
        if (tmpFolder != null)
        {
            startInfo.Environment["TMPDIR"] = tmpFolder;
        }

        if (pipeName != null)
        {
            startInfo.ArgumentList.Add("--pipe");
            startInfo.ArgumentList.Add(pipeName);
        }

        printed ??= Printed.Enqueue;
        _process = Process.Start(startInfo)!;
        _process.OutputDataReceived += (_, e) =>
        {
            if (e.Data != null) printed(e.Data);
        };
        _process.BeginOutputReadLine();
    }

    public ConcurrentQueue<string> Printed { get; } = new();

    public void Send(string command) => _process.StandardInput.WriteLine(command);

    public void Dispose()
    {
        if (!_process.HasExited)
        {
            _process.Kill(true);
            _process.WaitForExit();
        }

        _process.Dispose();
    }
}
