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
        using var process = Start(environment, args);
        process.StandardInput.Close();
        var error = process.StandardError.ReadToEndAsync();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + error.Result);
    }

    /// <summary>
    /// Starts the program and leaves it running; the caller ends it.
    /// </summary>
    public Process Start(IDictionary<string, string>? environment, params string[] args)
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
        startInfo.Environment["XDG_DATA_HOME"] = Path.Combine(ConfigFolder, "data");
        startInfo.Environment.Remove("DISPLAY");
        startInfo.Environment.Remove("WAYLAND_DISPLAY");
        foreach (var (name, value) in environment ?? new Dictionary<string, string>())
        {
            startInfo.Environment[name] = value;
        }

        return Process.Start(startInfo)!;
    }

    public string ReadLog(string name)
    {
        return File.ReadAllText(Path.Combine(ConfigFolder, "Evsatix", "Logs", name + ".log"));
    }

    public void Dispose()
    {
        Directory.Delete(ConfigFolder, true);
    }
}
