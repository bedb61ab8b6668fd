using Shared.Debug;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Resources;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;

namespace Stratus.WindowsClient.Utility;

/// <summary>
///     Handles <c>ssh://</c> URIs.
///     Targets PuTTY when present; otherwise drives the bundled
///     OpenSSH client. Prompts for a username on the console when
///     the URI does not carry one.
/// </summary>
public static class SshUri
{
    private const string PuTTY = "putty.exe";

    /// <summary>
    ///     Attempts to open the SSH connection, preferring PuTTY.
    /// </summary>
    /// <param name="uri">URI of the SSH connection.</param>
    /// <param name="cmdHandle">Console window handle passed through to <see cref="UtilityApplication.ShowWindow(System.IntPtr,int)"/> after PuTTY has been launched.</param>
    public static void Run(string uri, IntPtr cmdHandle)
    {
        SshUriComponents components = SshUriParser.Parse(uri);
        // PuTTY is tried first; any launch failure falls back to OpenSSH, and SshUriParser.Parse
        // exceptions propagate before either runs.
        if (TryPuTTY(components))
        {
            // Hide the host console once PuTTY has been launched.
            UtilityApplication.ShowWindow(cmdHandle, UtilityApplication.SW_HIDE);
            return;
        }

        TrySSH(components);
        // The pause keeps the console open so ssh output and errors can be read.
        Console.WriteLine("Press any key to exit...");
        if (!Console.IsInputRedirected)
        {
            Console.ReadKey();
        }
    }

    private static bool TryPuTTY(SshUriComponents components)
    {
        try
        {
            // A bare file name without the shell is looked up by the process API, not by the
            // shell's file associations.
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = PuTTY,
                UseShellExecute = false,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                CreateNoWindow = false,
            };
            // Pass user as a separate argument so special characters
            // in the username are already separated from the host
            // token by the time PuTTY tokenises on '@'.
            if (!string.IsNullOrEmpty(components.User))
            {
                processStartInfo.ArgumentList.Add("-l");
                processStartInfo.ArgumentList.Add(components.User);
            }
            if (components.Port.HasValue)
            {
                processStartInfo.ArgumentList.Add("-P");
                processStartInfo.ArgumentList.Add(components.Port.Value.ToString(CultureInfo.InvariantCulture));
            }
            // The host goes last, after all options, so every option is parsed before the target.
            processStartInfo.ArgumentList.Add(components.Host);
            Process.Start(processStartInfo);
        }
        catch (Exception)
        {
            // putty.exe could not be started; fall through so the caller uses the OpenSSH path.
            return false;
        }

        return true;
    }

    private static void TrySSH(SshUriComponents components)
    {
        string sshPath = WindowsPaths.SshPath;
        if (!File.Exists(sshPath))
        {
            throw new FileNotFoundException("ssh.exe is not installed", sshPath);
        }

        string user = components.User;
        // With redirected input nobody can be asked, so an empty user ends in the FormatException
        // below.
        if (string.IsNullOrEmpty(user) && !Console.IsInputRedirected)
        {
            Console.Write("Log in as:");
            user = Console.ReadLine()!;
        }

        if (string.IsNullOrWhiteSpace(user))
        {
            throw new FormatException("SSH URI has no user and no user was supplied.");
        }

        // A typed user is checked with the same pattern as one taken from a URI.
        if (!SshUriParser.UserRegex.IsMatch(user))
        {
            throw new FormatException("Invalid user supplied for SSH URI.");
        }

        try
        {
            ProcessStartInfo processStartInfo = new ProcessStartInfo
            {
                FileName = sshPath,
                UseShellExecute = false,
                CreateNoWindow = false,
            };
            // ssh's "-p PORT" is option-and-value; pass option and value
            // as separate argument-vector entries so a stray space in
            // either cannot be parsed as a positional argument.
            processStartInfo.ArgumentList.Add("-l");
            processStartInfo.ArgumentList.Add(user);
            if (components.Port.HasValue)
            {
                processStartInfo.ArgumentList.Add("-p");
                processStartInfo.ArgumentList.Add(components.Port.Value.ToString(CultureInfo.InvariantCulture));
            }
            processStartInfo.ArgumentList.Add(components.Host);
            // The wait keeps the console open until the ssh session ends; launch errors are only
            // logged, and the caller still pauses for a key.
            Process.Start(processStartInfo)?.WaitForExit();
        }
        catch (Exception e)
        {
            Log.Error($"SSH failed to start: '{e.Message}'");
        }
    }
}
