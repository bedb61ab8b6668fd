/*
 * Tests the refusals of the update path from two sides. UpdaterTests starts the updater service as
 * a process and connects to its pipe over JSON-RPC. It asks for updates from a missing path, a
 * network path and an unsigned file, stops the service with SIGTERM, and reads the refusal reasons
 * from its log. InstallerTests calls Installer directly, with seams that throw if any of them is
 * used. An installer that went past the path checks into its UI, runner, program close or sleep
 * would therefore fail the test.
 */
using System.Diagnostics;
using Shared.Debug;
using Shared.Communication.Rpc.Factory;
using Stratus.WindowsClient.Updater.Contracts;
using Stratus.WindowsClient.Updater.Service;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Evsatix.Tests;

public class UpdaterTests
{
    [Fact]
    public async Task UpdateServiceRefusesInstallersItCannotTrust()
    {
        using var runner = new ProgramRunner();
        var unsigned = Path.Combine(runner.ConfigFolder, "setup.exe");
        File.WriteAllText(unsigned, "not a signed installer");
        // The service starts without the test waiting for it; ConnectWithRetry covers the time
        // before its pipe exists.
        using var service = runner.Start(null, "updater", "-l", "debug");
        try
        {
            var results = new List<bool>();
            using (var rpc = JsonRpcFactory.CreateJsonRpc(ConnectWithRetry("evsatix.updater.service"), "test"))
            {
                rpc.StartListening();
                // One path per rule: a file that does not exist, a UNC path on a share, and a file
                // that exists but carries no signature.
                foreach (var path in new[] { Path.Combine(runner.ConfigFolder, "missing.exe"), @"\\server\share\setup.exe", unsigned })
                {
                    results.Add(await rpc.InvokeWithParameterObjectAsync<bool>("update", new UpdateContract { Path = path }));
                }
            }

            // Every refusal arrives as a false result, not as an RPC error.
            Assert.Equal(new[] { false, false, false }, results);
        }
        finally
        {
            // SIGTERM asks the service to stop by itself, which is why exit code 0 and the stop
            // message are expected. It sits in finally so the process is stopped even when an
            // assertion above fails.
            Process.Start("kill", ["-TERM", service.Id.ToString()]).WaitForExit();
            Assert.True(service.WaitForExit(10000));
        }

        Assert.Equal(0, service.ExitCode);
        var log = runner.ReadLog("updater");
        Assert.Contains("Could not locate installer in path", log);
        Assert.Contains(@"Installer in path \\server\share\setup.exe is on a network drive", log);
        Assert.Contains("Couldn't find any certificate on file.", log);
        Assert.Contains("Certificate could not be verified", log);
        Assert.Contains("Stopping service 'EvsatixUpdateService'.", log);
    }

    private static Shared.Base.Stream.Interfaces.ITextMessageCommunication ConnectWithRetry(string pipeName)
    {
        // The filter catches only while attempt is below 20, so attempts 0 through 19 sleep 250 ms
        // each. The 21st failure reaches the caller.
        for (var attempt = 0; ; attempt++)
        {
            try
            {
                return new PipeClientFactory(pipeName, 1).Create();
            }
            catch (Exception) when (attempt < 20)
            {
                Thread.Sleep(250);
            }
        }
    }
}

public class InstallerTests
{
    /// <summary>
    /// Locks the shared list on every write, so log calls from several threads cannot corrupt it.
    /// </summary>
    private sealed class CaptureLog(List<string> lines) : ILogger
    {
        public void Write(LogLevel level, string message)
        {
            lock (lines)
            {
                lines.Add(message);
            }
        }
    }

    /// <summary>
    /// One object fills all four seams the Installer takes, and every member throws. A path refused
    /// before installation must therefore leave them all unused.
    /// </summary>
    private sealed class NoUi : IInstallationUiFactory, IInstallerRunner, IEvsatixProcessController, ISleeper
    {
        public IInstallationUi Create() => throw new InvalidOperationException("no installation may start");
        public bool RunInstaller(string installerPath, string arguments, out int exitCode) => throw new InvalidOperationException();
        public bool VerifyExitCode(int exitCode) => throw new InvalidOperationException();
        public void CloseEvsatix() => throw new InvalidOperationException();
        public void Sleep(TimeSpan delay) => throw new InvalidOperationException();
    }

    [Fact]
    public void RefusesMissingNetworkAndUnsignedInstallers()
    {
        var seams = new NoUi();
        using var installer = new Installer("/S /X", seams, seams, seams, seams);
        // GetTempFileName creates an empty file, which exists but has no signature to verify.
        var unsigned = Path.GetTempFileName();
        try
        {
            Assert.False(installer.RunFromPath("/no/such/installer.exe"));
            Assert.False(installer.RunFromPath(@"\\server\share\installer.exe"));
            Assert.False(installer.RunFromPath(unsigned));
        }
        finally
        {
            File.Delete(unsigned);
        }
    }

    [Fact]
    public void ARelativePathThrowsWithoutBlockingLaterRequests()
    {
        var seams = new NoUi();
        using var installer = new Installer("/S /X", seams, seams, seams, seams);

        var lines = new List<string>();
        // Log.Logger is static and shared, so it is reset in finally to keep later tests from
        // writing into this list.
        Log.Logger = new CaptureLog(lines);
        try
        {
            // A relative path throws instead of returning false. The next call then shows that the
            // throw did not leave the installer marked as busy.
            Assert.Throws<UriFormatException>(() => installer.RunFromPath("installer.exe"));
            Assert.False(installer.RunFromPath("/no/such/installer.exe"));
        }
        finally
        {
            Log.Logger = null;
        }

        // The second request is judged on its path, not refused as busy.
        Assert.Contains(lines, line => line.Contains("Could not locate installer in path '/no/such/installer.exe'."));
        Assert.DoesNotContain(lines, line => line.Contains("An installation is already in progress"));
    }
}
