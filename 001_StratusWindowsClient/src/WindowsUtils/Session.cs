using System.Collections.Generic;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils
{
    /// <summary>
    /// Keeps the signed-in user of each desktop session, keyed by session id. The dictionary has no
    /// lock, so callers must not use it from several threads at once.
    /// </summary>
    public static class Session
    {
        private static readonly Dictionary<int, WindowsUser> Users = new Dictionary<int, WindowsUser>();

        /// <summary>
        /// Returns null, and stores nothing, when the session has no user name. The domain may stay
        /// empty even when a user is found.
        /// </summary>
        public static WindowsUser Add(int sessionId)
        {
            var userName = string.Empty;
            var domainName = string.Empty;
            // A returned length of 1 or less is taken to mean an empty name, so the session is
            // skipped.
            if (NativeMethods.WTSQuerySessionInformation(System.IntPtr.Zero, (uint)sessionId, NativeMethods.WtsInfoClass.WtsUserName, out var buffer, out var strLen) && strLen > 1)
            {
                userName = Marshal.PtrToStringAnsi(buffer);
                NativeMethods.WTSFreeMemory(buffer);
                if (NativeMethods.WTSQuerySessionInformation(System.IntPtr.Zero, (uint)sessionId, NativeMethods.WtsInfoClass.WtsDomainName, out buffer, out strLen) && strLen > 1)
                {
                    domainName = Marshal.PtrToStringAnsi(buffer);
                    NativeMethods.WTSFreeMemory(buffer);
                }
            }

            if (string.IsNullOrEmpty(userName))
                return null;

            var windowsUser = new WindowsUser(userName, domainName);
            // Dictionary.Add throws if the session id is already stored, so the caller must call
            // Remove first.
            Users.Add(sessionId, windowsUser);
            return windowsUser;
        }

        public static bool Remove(int sessionId)
        {
            return Users.Remove(sessionId);
        }
        public static WindowsUser Get(int sessionId)
        {
            return Users.ContainsKey(sessionId) ? Users[sessionId] : null;
        }

        /// <summary>
        /// Gets the ID of the session attached to the physical console. (The physical console is the 
        /// monitor, keyboard, and mouse.) Note that this returns the last active physical console.
        /// Which means that, if the console is locked (via Windows+L) then this will return the 
        /// last active session.
        /// </summary>
        /// <returns>The session ID.</returns>
        public static uint GetActiveConsoleSessionId()
        {
            return NativeMethods.WTSGetActiveConsoleSessionId();
        }

        /// <summary>
        /// True only when the session's connect state is 0 (active).
        /// </summary>
        public static bool IsSessionActive(uint sessionId)
        {
            const int wtsActive = 0;

            int bytesReturned;
            // Starts at 8, which is not 0, so a failed or empty query counts as not active.
            var wtsConnectState = 8;

            if (NativeMethods.WTSQuerySessionInformation(System.IntPtr.Zero, sessionId, NativeMethods.WtsInfoClass.WtsConnectState, out var buffer, out bytesReturned))
            {
                if (bytesReturned > 1)
                {
                    wtsConnectState = Marshal.ReadInt32(buffer);
                    NativeMethods.WTSFreeMemory(buffer);
                }
            }

            return wtsConnectState == wtsActive;
        }
    }
}
