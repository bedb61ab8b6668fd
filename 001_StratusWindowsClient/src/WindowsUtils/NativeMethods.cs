/*
 * Declares the Remote Desktop Services calls that read facts about a session and find the console
 * session; it holds no state.
 */
using System;
using System.Runtime.InteropServices;

namespace Stratus.WindowsClient.WindowsUtils
{
    /// <summary>
    /// Remote Desktop Services (WTS) functions for the desktop sessions of this machine.
    /// </summary>
    public static class NativeMethods
    {
        /// <summary>
        /// The numbers must match the native values passed to WTSQuerySessionInformation; only the
        /// first ones are listed.
        /// </summary>
        public enum WtsInfoClass
        {
            WtsInitialProgram = 0,
            WtsApplicationName = 1,
            WtsWorkingDirectory = 2,
            WtsOemId = 3,
            WtsSessionId = 4,
            WtsUserName = 5,
            WtsWinStationName = 6,
            WtsDomainName = 7,
            WtsConnectState = 8,
            WtsClientBuildNumber = 9,
            WtsClientName = 10,
            WtsClientDirectory = 11,
            WtsClientProductId = 12,
            WtsClientHardwareId = 13,
            WtsClientAddress = 14,
            WtsClientDisplay = 15,
            WtsClientProtocolType = 16,
        }

        /// <summary>
        /// The ANSI form: text comes back as single-byte characters.
        /// </summary>
        [DllImport("wtsapi32.dll", EntryPoint = "WTSQuerySessionInformationA", CharSet = CharSet.Ansi, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool WTSQuerySessionInformation(IntPtr hServer, uint sessionId, WtsInfoClass wtsInfoClass,
            out IntPtr ppBuffer, out int pBytesReturned);

        /// <summary>
        /// Frees the buffer that WTSQuerySessionInformation returns in ppBuffer; every successful
        /// query must be paired with one call.
        /// </summary>
        [DllImport("wtsapi32.dll")]
        public static extern void WTSFreeMemory(IntPtr pMemory);

        /// <summary>
        /// Returns 0xFFFFFFFF when no session is attached to the console.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern uint WTSGetActiveConsoleSessionId();
    }
}
