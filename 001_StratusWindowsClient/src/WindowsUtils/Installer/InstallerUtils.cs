using System;
using System.Diagnostics;
using Shared.Debug;

namespace Stratus.WindowsClient.WindowsUtils.Installer
{
    public static class InstallerUtils
    {
        /// <summary>
        /// Runs the installer with its arguments and waits for it; false when it could not be
        /// started, with exit code -1.
        /// </summary>
        public static bool RunInstaller(string installerPath, string arguments, out int exitCode)
        {
            try
            {
                using var process = Process.Start(new ProcessStartInfo(installerPath, arguments)
                {
                    UseShellExecute = false,
                    CreateNoWindow = true
                });
                if (process is null)
                {
                    exitCode = -1;
                    return false;
                }

                process.WaitForExit();
                exitCode = process.ExitCode;
                Log.Info($"Installer '{installerPath}' ended with exit code {exitCode}.");
                return true;
            }
            catch (Exception e)
            {
                Log.Warn($"Could not run installer '{installerPath}': '{e.Message}'.");
                exitCode = -1;
                return false;
            }
        }

        /// <summary>
        /// The silent installer ends with 0 when it installed.
        /// </summary>
        public static bool VerifyExitCode(int exitCode)
        {
            return exitCode == 0;
        }
    }
}
