/*
 * Runs one-off helper tasks from command-line options: waiting for the Windows tray, opening a
 * process or file through the shell, or launching RDP, SSH or SMB connections from a URI. Start
 * checks the options in a fixed order and runs only the first one that is set. The connection
 * launchers run through RunUtility, which turns their result into the exit code. On failure,
 * RunUtility shows the console window again and waits for a key so the error text can be read.
 * GetConsoleWindow and ShowWindow hide and restore that window.
 */
using Shared.Debug;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.Utility;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.Application
{
    public class UtilityApplication : BaseEmptyApplication
    {
        private readonly UtilityOptions _options;
        /// <summary>
        /// Win32 ShowWindow command values: 0 hides the window and 5 shows it.
        /// </summary>
        public const int SW_HIDE = 0;
        private const int SW_SHOW = 5;

        [DllImport("kernel32.dll")]
        private static extern IntPtr GetConsoleWindow();

        [DllImport("user32.dll")]
        public static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        public UtilityApplication(UtilityOptions options)
        {
            _options = options;
        }

        public override void SetupLog(LogLevel parsedLogLevel)
        {
            // Always logs to the "utility" file; the console sink is added only with LogToConsole.
            var fileLog = new FileLog(ProgramPaths.GetLogsPath(), "utility");
            ConsoleLog? consoleLog = _options.LogToConsole ? new ConsoleLog(true) : null;
            Log.Logger = new CompositeLogger(fileLog, consoleLog);
        }

        public override Task<int> Start(WindowsLogicConfiguration windowsConfig)
        {
            // The console handle is read up front so RunUtility can show the window again after a
            // launcher has hidden it.
            IntPtr cmdHandle = GetConsoleWindow();
            if (_options.WaitForWindows)
            {
                Log.Info("Waiting for Windows tray to load.");
                // Returns 0 when WaitForTrayLoaded reports the tray within the 60000 limit passed
                // to it, and -1 otherwise.
                int result = WaitForShell.WaitForTrayLoaded(60000)
                    ? 0 : -1;
                Log.Info($"Windows tray found res '{result}'.");
                return Task.FromResult(result);
            }
            else if (!String.IsNullOrEmpty(_options.OpenProcess))
            {
                // Shell execute lets FileName be a document or link opened by its associated
                // program. The working directory is the user profile.
                Process.Start(new ProcessStartInfo
                {
                    FileName = _options.OpenProcess,
                    UseShellExecute = true,
                    WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
                });
                return Task.FromResult(0);
            }
            else if (!String.IsNullOrEmpty(_options.Rdp))
            {
                // The console is hidden before mstsc starts; RunUtility shows it again only if
                // StartRdp returns non-zero.
                ShowWindow(cmdHandle, SW_HIDE);
                return Task.FromResult(RunUtility(() => StartRdp(_options.Rdp), cmdHandle));
            }
            else if (!String.IsNullOrEmpty(_options.Ssh))
            {
                // SSH is the only launcher that is given the console handle.
                return Task.FromResult(RunUtility(() => StartSsh(_options.Ssh, cmdHandle), cmdHandle));
            }
            else if (!String.IsNullOrEmpty(_options.Smb))
            {
                return Task.FromResult(RunUtility(() => StartSmb(_options.Smb), cmdHandle));
            }

            Log.Info("No valid utility option found.");
            // When no option is set, Start returns -1.
            return Task.FromResult(-1);
        }

        private static int RunUtility(Func<int> runUtility, IntPtr cmdHandle)
        {
            int exitCode = runUtility();
            if (exitCode != 0)
            {
                ShowWindow(cmdHandle, SW_SHOW);
                Console.WriteLine("Press any key to exit...");
                // Console.ReadKey cannot read from redirected input, so the wait is skipped in
                // that case and the exit code is returned at once.
                if (!Console.IsInputRedirected)
                {
                    Console.ReadKey();
                }
            }

            return exitCode;
        }

        private static int StartSsh(string uri, IntPtr cmdHandle)
        {
            try
            {
                SshUri.Run(uri, cmdHandle);
            }
            catch (Exception ex)
            {
                // The exception becomes -1 with its message printed, and RunUtility then shows the
                // console so the message is visible.
                Console.WriteLine("Failed to run SSH: " + ex.Message);
                return -1;
            }

            return 0;
        }

        private static int StartSmb(string uri)
        {
            try
            {
                SmbUri.Run(uri);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to create the process: " + ex.Message);
                return -1;
            }

            return 0;
        }

        private static int StartRdp(string uri)
        {
            // mstsc.exe is looked up in the System folder. A missing file gives -1 before the URI
            // is parsed.
            string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "mstsc.exe");
            if (!File.Exists(path))
            {
                Console.WriteLine("mstsc.exe is not installed");
                return -1;
            }
            List<string>? parsedArgs = RdpUriParser.Parse(uri);
            // A URI that yields no arguments gives -1 instead of starting mstsc without
            // parameters.
            if (parsedArgs.Count == 0)
            {
                Console.WriteLine("No valid parameters");
                return -1;
            }
            
            var startInfo = new ProcessStartInfo
            {
                FileName = path,
                UseShellExecute = false,
                WorkingDirectory = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile)
            };
            
            // ArgumentList passes each parsed value as its own argument and .NET handles the
            // quoting, so values containing spaces stay intact.
            foreach (var arg in parsedArgs)
            {
                startInfo.ArgumentList.Add(arg);
            }
            
            Process.Start(startInfo);
            // 0 means the process was started; the method does not wait for mstsc to exit.
            return 0;
        }
    }
}
