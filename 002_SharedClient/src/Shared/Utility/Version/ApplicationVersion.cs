using System.Reflection;

namespace Shared.Utility.Version;

/// <summary>
/// The version of the running program.
/// </summary>
public class ApplicationVersion
{
    private ApplicationVersion(string version)
    {
        Version = version;
    }

    public string Version { get; }

    /// <summary>
    /// The program's file version (major.minor.build.revision).
    /// </summary>
    public static ApplicationVersion Current()
    {
        var assembly = Assembly.GetEntryAssembly() ?? typeof(ApplicationVersion).Assembly;
        return new ApplicationVersion(assembly.GetCustomAttribute<AssemblyFileVersionAttribute>()?.Version ??
                                      assembly.GetName().Version?.ToString() ?? "0.0.0.0");
    }
}
