using System.Diagnostics;

namespace Shared.Client.DeviceClaims.Implementations;

/// <summary>
/// Runs the device scripts of one file extension.
/// </summary>
public abstract class ScriptExtensionHandler
{
    protected ScriptExtensionHandler(string extension)
    {
        Extension = extension;
    }

    /// <summary>
    /// The file extension with its dot, as ".ps1".
    /// </summary>
    public string Extension { get; }

    public abstract ProcessStartInfo CreateProcessInfo(string filePath, string args);
}
