using System.Diagnostics;

namespace Evsatix.Tests;

/// <summary>
/// Runs the built program as a child process, with its config folder (logs, registry stand-in)
/// in a folder of the test's own.
/// </summary>
public sealed class ProgramRunner : IDisposable
{
    public string ConfigFolder { get; } = Directory.CreateTempSubdirectory("evsatix-test-").FullName;

    public (int ExitCode, string Output) Run(IDictionary<string, string>? environment, params string[] args)
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Evsatix"))
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
        };
        foreach (var arg in args)
        {
            startInfo.ArgumentList.Add(arg);
        }

        startInfo.Environment["XDG_CONFIG_HOME"] = ConfigFolder;
        startInfo.Environment.Remove("DISPLAY");
        startInfo.Environment.Remove("WAYLAND_DISPLAY");
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }

        using var process = Process.Start(startInfo)!;
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    public void Dispose()
    {
        Directory.Delete(ConfigFolder, true);
    }
}
