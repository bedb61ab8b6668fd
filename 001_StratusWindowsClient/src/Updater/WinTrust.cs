/*
 * Asks the Windows trust provider whether a file's embedded signature is valid. It makes two
 * WinVerifyTrust calls over the same data: one that verifies, and one that closes the state the
 * first call left behind. The file path goes through unmanaged memory that holds the file-info
 * struct, and that memory is freed in finally whatever the outcome.
 */
using System;
using System.Runtime.InteropServices;
using Shared.Debug;

namespace Stratus.WindowsClient.Updater
{
    /// <summary>
    /// Checks a file's embedded Authenticode signature with WinVerifyTrust.
    /// </summary>
    public static class WinTrust
    {
        private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        private const uint UiNone = 2;
        private const uint RevokeNone = 0;
        private const uint RevokeWholeChain = 1;
        private const uint ChoiceFile = 1;
        private const uint StateActionVerify = 1;
        private const uint StateActionClose = 2;

        /// <summary>
        /// Field order and layout must match the native structure, because wintrust.dll reads it
        /// through a pointer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WinTrustFileInfo
        {
            public uint cbStruct;
            public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        /// <summary>
        /// Laid out as the native trust data; cbStruct tells the API how much of the structure is
        /// present.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct WinTrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid actionId, ref WinTrustData data);

        /// <summary>
        /// True when the file carries a valid signature that chains to a trusted root; with
        /// checkRevocation the whole chain is also checked for revoked certificates.
        /// </summary>
        public static bool VerifyEmbeddedSignature(string path, bool checkRevocation)
        {
            var fileInfo = new WinTrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf<WinTrustFileInfo>(),
                pcwszFilePath = path
            };
            var fileInfoPointer = Marshal.AllocHGlobal(Marshal.SizeOf<WinTrustFileInfo>());
            try
            {
                // StructureToPtr allocates a native copy of the path string inside the block;
                // fDeleteOld is false because the fresh block holds nothing to free.
                Marshal.StructureToPtr(fileInfo, fileInfoPointer, false);
                var data = new WinTrustData
                {
                    cbStruct = (uint)Marshal.SizeOf<WinTrustData>(),
                    dwUIChoice = UiNone,
                    fdwRevocationChecks = checkRevocation ? RevokeWholeChain : RevokeNone,
                    dwUnionChoice = ChoiceFile,
                    pFile = fileInfoPointer,
                    dwStateAction = StateActionVerify
                };
                // A local copy is needed, because a static readonly field cannot be passed by ref.
                var action = GenericVerifyV2;
                // Zero means trusted and any other value is a failure code; no window handle is
                // passed, and UiNone keeps any dialog from showing.
                var result = WinVerifyTrust(IntPtr.Zero, ref action, ref data);

                // The verify call keeps state that a close call releases.
                data.dwStateAction = StateActionClose;
                // The same data is reused because the verify call wrote its state handle into
                // hWVTStateData; the close call's own result is ignored.
                WinVerifyTrust(IntPtr.Zero, ref action, ref data);

                if (result != 0)
                {
                    Log.Warn($"Signature of '{path}' is not trusted: 0x{result:X8}.");
                }

                return result == 0;
            }
            finally
            {
                // DestroyStructure frees the path string that StructureToPtr made, so it must run
                // before the block itself is freed.
                Marshal.DestroyStructure<WinTrustFileInfo>(fileInfoPointer);
                Marshal.FreeHGlobal(fileInfoPointer);
            }
        }
    }
}
