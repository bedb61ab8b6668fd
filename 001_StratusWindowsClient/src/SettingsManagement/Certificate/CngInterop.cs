using System;
using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.SettingsManagement.Certificate;

/// <summary>
/// CNG structures read from key properties.
/// </summary>
public static class CngInterop
{
    /// <summary>
    /// NCRYPT_UI_POLICY, the value of a key's "UI Policy" property.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct UiPolicy
    {
        public int DwVersion;
        public int DwFlags;
        public IntPtr PszCreationTitle;
        public IntPtr PszFriendlyName;
        public IntPtr PszDescription;
    }
}
