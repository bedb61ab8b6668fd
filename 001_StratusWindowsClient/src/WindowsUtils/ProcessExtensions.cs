/*
 * Launches a program from a service into the session of whoever is logged on at the console.
 * StartProcessAsCurrentUser finds the console session and takes its user token. It then makes a
 * primary copy of that token and the user's environment block, and calls CreateProcessAsUser on
 * the default desktop. The token and environment are always released, but the new process handles
 * are not. The returned ProcessInformation is then used with GetProcess, WaitForProcess or
 * TerminateProcess; TerminateProcess closes both handles.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils
{
    /// <summary>
    /// Starts processes on the desktop of the user at the console, from a service: with that
    /// user's token and environment.
    /// </summary>
    public static class ProcessExtensions
    {
        /// <summary>
        /// The value WTSGetActiveConsoleSessionId returns when no session is attached to the
        /// console.
        /// </summary>
        private const uint InvalidSessionId = 0xFFFFFFFF;
        private const uint TokenAllAccess = 0xF01FF;
        private const int SecurityImpersonation = 2;
        private const int TokenPrimary = 1;
        private const uint CreateUnicodeEnvironment = 0x00000400;
        private const uint CreateNoWindow = 0x08000000;
        private const uint CreateNewConsole = 0x00000010;
        private const uint Infinite = 0xFFFFFFFF;

        /// <summary>
        /// Filled by CreateProcessAsUser; hProcess and hThread are open handles the caller owns
        /// until TerminateProcess closes them.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct ProcessInformation
        {
            public IntPtr hProcess;
            public IntPtr hThread;
            public uint dwProcessId;
            public uint dwThreadId;
        }

        /// <summary>
        /// Only cb and lpDesktop are set; the other fields stay zero or null, which leaves window
        /// placement and standard handles at their defaults.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct StartupInfo
        {
            public int cb;
            public string? lpReserved;
            public string? lpDesktop;
            public string? lpTitle;
            public uint dwX;
            public uint dwY;
            public uint dwXSize;
            public uint dwYSize;
            public uint dwXCountChars;
            public uint dwYCountChars;
            public uint dwFillAttribute;
            public uint dwFlags;
            public short wShowWindow;
            public short cbReserved2;
            public IntPtr lpReserved2;
            public IntPtr hStdInput;
            public IntPtr hStdOutput;
            public IntPtr hStdError;
        }

        [DllImport("kernel32.dll")]
        private static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("wtsapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool WTSQueryUserToken(uint sessionId, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DuplicateTokenEx(IntPtr existingToken, uint desiredAccess, IntPtr tokenAttributes,
            int impersonationLevel, int tokenType, out IntPtr newToken);

        [DllImport("userenv.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, [MarshalAs(UnmanagedType.Bool)] bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool DestroyEnvironmentBlock(IntPtr environment);

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "CreateProcessAsUserW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CreateProcessAsUser(IntPtr token, string? applicationName, string? commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, [MarshalAs(UnmanagedType.Bool)] bool inheritHandles,
            uint creationFlags, IntPtr environment, string? currentDirectory, ref StartupInfo startupInfo,
            out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("kernel32.dll", SetLastError = true, EntryPoint = "TerminateProcess")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool TerminateProcessNative(IntPtr process, uint exitCode);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);

        /// <summary>
        /// Starts the program as the user of the active console session; null when no user is
        /// logged on at the console or the start failed.
        /// </summary>
        public static ProcessInformation? StartProcessAsCurrentUser(string appPath, string? cmdLine = null,
            string? workDir = null, bool createNoWindow = true)
        {
            var sessionId = WTSGetActiveConsoleSessionId();
            // The || short-circuits, so no token is requested for an invalid session;
            // WTSQueryUserToken works only for a caller holding the TCB privilege, as LocalSystem
            // services do.
            if (sessionId == InvalidSessionId || !WTSQueryUserToken(sessionId, out var sessionToken))
            {
                Log.Warn($"No user token for console session '{sessionId}': {Marshal.GetLastWin32Error()}.");
                // This return comes before try, so the finally below only runs once sessionToken
                // is valid.
                return null;
            }

            // Both start at zero so that finally can tell which of them were created before a
            // failure.
            var userToken = IntPtr.Zero;
            var environment = IntPtr.Zero;
            try
            {
                // CreateProcessAsUser is given this primary copy with full access, not the session
                // token itself.
                if (!DuplicateTokenEx(sessionToken, TokenAllAccess, IntPtr.Zero, SecurityImpersonation, TokenPrimary, out userToken))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "DuplicateTokenEx failed");
                }

                // With inherit false, the environment is built from the user's profile alone,
                // without the service's own variables; the block is Unicode, hence
                // CreateUnicodeEnvironment below.
                if (!CreateEnvironmentBlock(out environment, userToken, false))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateEnvironmentBlock failed");
                }

                // winsta0\default is the interactive window station and its default desktop, so
                // windows appear on the user's screen.
                var startupInfo = new StartupInfo
                {
                    cb = Marshal.SizeOf<StartupInfo>(),
                    lpDesktop = @"winsta0\default"
                };
                // With createNoWindow true, a console program starts with no window; with false,
                // it gets a new console of its own.
                var flags = CreateUnicodeEnvironment | (createNoWindow ? CreateNoWindow : CreateNewConsole);
                // The command line starts with the quoted program, as a C runtime expects argv[0].
                var commandLine = $"\"{appPath}\"{cmdLine}";
                if (!CreateProcessAsUser(userToken, appPath, commandLine, IntPtr.Zero, IntPtr.Zero, false, flags,
                        environment, workDir, ref startupInfo, out var processInformation))
                {
                    throw new Win32Exception(Marshal.GetLastWin32Error(), "CreateProcessAsUser failed");
                }

                // The handles in processInformation stay open; nothing in this method closes them.
                return processInformation;
            }
            catch (Win32Exception e)
            {
                // Only Win32Exception is caught, which turns the three API failures above into a
                // logged null.
                Log.Warn($"Could not start '{appPath}' as the console user: '{e.Message}' ({e.NativeErrorCode}).");
                return null;
            }
            finally
            {
                // Runs on success and failure alike, and releases only what was actually created.
                if (environment != IntPtr.Zero)
                {
                    DestroyEnvironmentBlock(environment);
                }

                if (userToken != IntPtr.Zero)
                {
                    CloseHandle(userToken);
                }

                // The session token came from WTSQueryUserToken and is closed here too.
                CloseHandle(sessionToken);
            }
        }

        /// <summary>
        /// The running process; throws when there is none.
        /// </summary>
        public static Process GetProcess(this ProcessInformation? processInformation)
        {
            if (!processInformation.HasValue)
            {
                throw new InvalidOperationException("No process was started.");
            }

            // Process.GetProcessById throws ArgumentException when no process with that id is
            // running, for example after it has ended.
            return Process.GetProcessById((int)processInformation.Value.dwProcessId);
        }

        public static void TerminateProcess(this ProcessInformation? processInformation)
        {
            // A null value does nothing.
            if (processInformation.HasValue)
            {
                TerminateProcess(processInformation.Value);
            }
        }

        public static void TerminateProcess(ProcessInformation processInformation)
        {
            // The process reports exit code 1; both handles are then closed, so the same
            // ProcessInformation must not be used again.
            TerminateProcessNative(processInformation.hProcess, 1);
            CloseHandle(processInformation.hThread);
            CloseHandle(processInformation.hProcess);
        }

        /// <summary>
        /// Waits up to the given milliseconds for the process to end; true when it ended.
        /// </summary>
        public static bool WaitForProcess(ProcessInformation? processInformation, int timeout)
        {
            if (!processInformation.HasValue)
            {
                return false;
            }

            // A negative timeout such as -1 waits without limit, and 5000 waits five seconds. Only
            // a signalled process (result 0) gives true; a timeout, a failure or a null value
            // gives false.
            return WaitForSingleObject(processInformation.Value.hProcess, timeout < 0 ? Infinite : (uint)timeout) == 0;
        }
    }
}
