/*
 * Holds registry paths for the uninstall entry, the product keys and the per-user startup entries,
 * and picks which uninstall key applies to the running process.
 */
using System;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;

namespace Stratus.WindowsClient.Resources;

public static class RegistryConstants
{
    public const string Arp = @"HKLM\Software\Microsoft\Windows\CurrentVersion\Uninstall\Evsatix\";
    public const string Arp86 = @"HKLM\Software\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall\Evsatix\";

    public const string ArpSoftware = @"HKLM\Software\\EvsaTix\\Full\";
    public const string ArpSoftwareShared = @"HKLM\Software\\EvsaTix\\\";

    public const string RunPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Run\Evsatix SDP";
    public const string StartupApprovedPath = @"HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\Run\Evsatix SDP";

    public static string GetArpFromArchitecture()
    {
        // A 32-bit process (pointer size 4) always gets the WOW6432Node key. A 64-bit process gets
        // the 64-bit key only if that key exists in the 64-bit registry view; otherwise it also
        // falls back to WOW6432Node.
        if (IntPtr.Size == 4)
        {
            return Arp86;
        }

        if (!RegistryManager.RegKeyExists(new RegistryQuery(Arp), RegistryView.Registry64))
        {
            return Arp86;
        }

        return Arp;
    }
}
