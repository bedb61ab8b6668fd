/*
 * Declares the kernel32 calls used in sequence: the client process id from the pipe, a process
 * handle from that id, the image path from the handle, and then closing the handle.
 */
using System;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32.SafeHandles;

namespace Stratus.WindowsClient.WindowsUtils.Wmi
{
    /// <summary>
    /// The kernel32 functions that identify the process at the other end of a pipe.
    /// </summary>
    internal static class PipeSystemWrapper
    {
        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool GetNamedPipeClientProcessId(SafePipeHandle? pipe, out uint clientProcessId);

        /// <summary>
        /// Returns IntPtr.Zero on failure; any non-zero handle must be closed with CloseHandle.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern IntPtr OpenProcess(uint desiredAccess, [MarshalAs(UnmanagedType.Bool)] bool inheritHandle, uint processId);

        /// <summary>
        /// size goes in as the builder's capacity in characters and comes back as the number of
        /// characters written.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "QueryFullProcessImageNameW")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder exeName, ref int size);

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool CloseHandle(IntPtr handle);
    }
}
