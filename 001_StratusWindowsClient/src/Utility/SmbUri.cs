using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.Utility;

/// <summary>
///     Handles <c>smb://</c> URIs. The URI may include a UNC share
///     path and embedded credentials; the handler establishes an SMB
///     session via <c>WNetAddConnection2W</c> and opens File Explorer
///     at the requested path.
/// </summary>
public static class SmbUri
{
    private const int NoError = 0;
    /// <summary>
    /// Win32 ERROR_ALREADY_ASSIGNED: a session to this share already exists.
    /// </summary>
    private const int ErrorAlreadyAssigned = 85;
    /// <summary>
    /// Win32 ERROR_SESSION_CREDENTIAL_CONFLICT: a session to this server already exists under
    /// other credentials, and Explorer opens the share with it.
    /// </summary>
    private const int ErrorSessionCredentialConflict = 1219;
    private const int ResourceTypeDisk = 0x00000001;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private sealed class NetResource
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [DllImport("mpr.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern int WNetAddConnection2W(NetResource netResource, string? password, string? username, int flags);

    /// <summary>
    ///     Parses an <c>smb://</c> URI, optionally registers
    ///     credentials against its share, and opens File Explorer at
    ///     the share or share-and-path target.
    /// </summary>
    /// <param name="uri">URI of the SMB path.</param>
    public static void Run(string uri)
    {
        SmbUriComponents components = SmbUriParser.Parse(uri);

        // Without a share there is nothing to connect, so Explorer opens the bare \\host.
        if (!string.IsNullOrEmpty(components.ShareRoot))
            ConnectToShare(components.ShareRoot, components.User, components.Password);

        OpenInExplorer(components.FullPath);
    }

    /// <summary>
    ///     Registers SMB credentials for a share using
    ///     <c>WNetAddConnection2W</c>. Treats
    ///     <c>ERROR_ALREADY_ASSIGNED</c> and <c>ERROR_SESSION_CREDENTIAL_CONFLICT</c> as success.
    /// </summary>
    private static void ConnectToShare(string shareRoot, string? user, string? password)
    {
        NetResource resource = new NetResource
        {
            dwType = ResourceTypeDisk,
            lpRemoteName = shareRoot,
        };

        // Empty credentials become null so Windows uses the current user's default credentials
        // rather than an empty password.
        int result = WNetAddConnection2W(resource, string.IsNullOrEmpty(password) ? null : password, string.IsNullOrEmpty(user) ? null : user, 0);
        switch (result)
        {
            case NoError:
            case ErrorAlreadyAssigned:
            case ErrorSessionCredentialConflict:
                return;
            default:
                // The system message for the code is added so the log holds more than the bare
                // number.
                string detail = new Win32Exception(result).Message;
                throw new Win32Exception(result, $"WNetAddConnection2W failed with code {result}: {detail}");
        }
    }

    /// <summary>
    ///     Opens File Explorer on the supplied target (UNC path). The
    ///     explorer.exe path is resolved from the local Windows
    ///     folder rather than relying on PATH lookup.
    /// </summary>
    private static void OpenInExplorer(string target)
    {
        if (string.IsNullOrEmpty(target))
            return;

        // Taking explorer.exe from the Windows folder keeps a copy in the working directory or on
        // PATH from being started.
        string explorerPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe");
        Process.Start(new ProcessStartInfo
        {
            FileName = explorerPath,
            UseShellExecute = false,
            ArgumentList = { target },
        });
    }
}
