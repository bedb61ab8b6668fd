/*
 * Runs the updater as a system service. The constructor wires an installer into a named pipe
 * server and reads the upgrade folder location from the registry. StartService queues three
 * cleanup tasks without awaiting them and then starts the pipe server, so requests can arrive
 * while cleanup is still running. DisposeAsync disposes the pipe server and installer, then
 * cancels the token the cleanup tasks check.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Interfaces;
using Shared.Utility;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;

namespace Stratus.WindowsClient.Updater.Service;

public class UpdateService : ISystemService, IAsyncDisposable
{
    private const int MaxTriesRemoveUpgradeFolder = 3;
    private const int RemoveUpgradeFolderWaitTime = 1000;

    private readonly UpdaterPipeServer _updaterPipeServer;
    private readonly CancellationTokenSource _cancellationTokenSource = new CancellationTokenSource();
    private readonly Installer _installer;
    private readonly string _upgradeDir;

    public UpdateService()
    {
        _installer = new Installer("/S /X");
        _updaterPipeServer = new UpdaterPipeServer(_installer, "evsatix.updater.service", "UpdaterPipeServer");
        // Read once here and deleted later by the retry loop in RemoveTasks.
        _upgradeDir = RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradeLocationQuery);
    }

    public ValueTask DisposeAsync()
    {
        _updaterPipeServer.Dispose();
        _installer.Dispose();
        _cancellationTokenSource.Cancel();
        return ValueTask.CompletedTask;
    }

    private void RemoveTasks(CancellationToken cancellationToken)
    {
        Task.Run(
            () =>
            {
                try
                {
                    Filesystem.RemoveFilesInFolder(ProgramPaths.TempEvsaTixPath);
                }
                catch (Exception)
                {
                    Log.Warn("Failed to clean installer temp folder.");
                }
            }, cancellationToken);

        Log.Debug("Check for upgrade leftovers to remove");
        Task.Run(() =>
        {
            var serviceUpgraded = RegistryManager.ReadRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery);

            if (serviceUpgraded != "1")
            {
                return;
            }

            Log.Debug("Service has been upgraded, remove leftover files");
            // i runs from 0 through 3, so there are up to four attempts. Cancellation from
            // DisposeAsync stops any further tries.
            for (var i = 0; i <= MaxTriesRemoveUpgradeFolder && !cancellationToken.IsCancellationRequested; ++i)
            {
                // Only the last attempt asks RemoveFolder to throw, so earlier failures fall
                // through to the one-second wait and retry.
                var throwOnError = i == MaxTriesRemoveUpgradeFolder;
                var result = Filesystem.RemoveFolder(_upgradeDir, throwOnError);
                if (result)
                {
                    Log.Info("Upgrade files successfully removed");
                    // Clearing the flag makes later starts skip this cleanup.
                    RegistryManager.WriteRegValue(RegistryQueries.RegistryUpdaterUpgradedQuery, "0");
                    return;
                }

                // Waits 1000 ms, but returns early once the token is cancelled.
                cancellationToken.WaitHandle.WaitOne(RemoveUpgradeFolderWaitTime);
            }

            Log.Warn("Upgrade folder could not be fully removed");
        }, cancellationToken);

        Task.Run(() =>
        {
            var installDir = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationInstallationDirectory);
            // Removed on every start, with RemoveFolder's default error handling and no retry.
            var currentUpdateDirectory = Path.Combine(installDir, "Updater", "Current");
            Filesystem.RemoveFolder(currentUpdateDirectory);
        }, cancellationToken);
    }

    public Task StartService(bool blocking = false)
    {
        // Each call adds another handler, which logs the fatal exception.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
        {
            var exception = (Exception)args.ExceptionObject;
            Log.Fatal(LogExtensions.CreateCallerLog("Update service", $"Unhandled exception '{exception}'"));
        };

        RemoveTasks(_cancellationTokenSource.Token);

        // Started as soon as the cleanup tasks are queued, not after they finish.
        _updaterPipeServer.Start();

        return Task.CompletedTask;
    }
}
