using System.Diagnostics;

namespace Evsatix.Tests;

/// <summary>
/// Runs the built program as a child process, with its config folder (logs, registry stand-in)
/// in a folder of the test's own.
/// </summary>
public sealed class ProgramRunner : IDisposable
{
    private const string SettingsSection = "Torlavio.Stratus.WindowsClient.Properties.Application";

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
    public Process Start(IDictionary<string, string>? environment, params string[] args) =>
        StartProcess(Path.Combine(AppContext.BaseDirectory, "Evsatix"), args, environment);

    /// <summary>
    /// As Start, but in a session of its own: the client's single-instance lock is kept per
    /// session, apart from the clients of other tests.
    /// </summary>
    public Process StartInOwnSession(IDictionary<string, string> environment, params string[] args) =>
        StartProcess("setsid", [Path.Combine(AppContext.BaseDirectory, "Evsatix"), .. args], environment);

    /// <summary>
    /// The proxy-client build of the program, beside this build's.
    /// </summary>
    public static string ProxyProgram => Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "..",
        "001_StratusWindowsClient", "bin", Path.GetFileName(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))) + "-proxy",
        "net10.0", "Evsatix"));

    private Process StartProcess(string fileName, string[] args, IDictionary<string, string>? environment)
    {
        var startInfo = new ProcessStartInfo(fileName)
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

    /// <summary>
    /// Runs the client verb (HOME the test's own: the user's certificate stores live under it),
    /// its UI connected (after uiDelay) and ready while the session runs, then quits it.
    /// </summary>
    public void RunClient(string namePrefix, Action<UiConnection> session, TimeSpan uiDelay = default)
    {
        var name = namePrefix + Guid.NewGuid().ToString("N");
        using var client = Start(new Dictionary<string, string> { ["HOME"] = ConfigFolder }, "client", "-u", name);
        try
        {
            Thread.Sleep(uiDelay);
            using var ui = new UiConnection("evsatix.ui." + name);
            ui.Call("ready");
            session(ui);
            ui.Send("quit");
            Assert.True(client.WaitForExit(20000));
        }
        finally
        {
            if (!client.HasExited)
            {
                client.Kill(true);
            }
        }
    }

    /// <summary>
    /// Runs a service while the body runs, then ends it with SIGTERM; returns its exit code.
    /// </summary>
    public int WithService(IDictionary<string, string> environment, string[] args, Action body)
    {
        using var service = Start(environment, args);
        try
        {
            body();
        }
        finally
        {
            Terminate(service);
        }

        return service.ExitCode;
    }

    /// <summary>
    /// Ends a service with SIGTERM, killing it if it is still running 10 s later.
    /// </summary>
    public static void Terminate(Process service)
    {
        Process.Start("kill", ["-TERM", service.Id.ToString()]).WaitForExit();
        if (!service.WaitForExit(10000))
        {
            service.Kill(true);
        }
    }

    /// <summary>
    /// A user.config of the program's settings with these values.
    /// </summary>
    public static string UserConfig(params (string Name, string Value)[] settings) =>
        $"""
         <?xml version="1.0" encoding="utf-8"?>
         <configuration>
           <configSections>
             <sectionGroup name="userSettings" type="System.Configuration.UserSettingsGroup, System.Configuration.ConfigurationManager">
               <section name="{SettingsSection}" type="System.Configuration.ClientSettingsSection, System.Configuration.ConfigurationManager" allowExeDefinition="MachineToLocalUser" requirePermission="false" />
             </sectionGroup>
           </configSections>
           <userSettings>
             <{SettingsSection}>
               {string.Join(Environment.NewLine, settings.Select(s => $"<setting name=\"{s.Name}\" serializeAs=\"String\">{Environment.NewLine}<value>{s.Value}</value>{Environment.NewLine}</setting>"))}
             </{SettingsSection}>
           </userSettings>
         </configuration>
         """;

    public string ReadLog(string name)
    {
        return File.ReadAllText(Path.Combine(ConfigFolder, "Evsatix", "Logs", name + ".log"));
    }

    public void Dispose()
    {
        Directory.Delete(ConfigFolder, true);
    }
}
