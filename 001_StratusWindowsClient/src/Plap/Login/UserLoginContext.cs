/*
 * Manages one Windows user's PLAP sign-in session. RunAsync first launches the service executable
 * with the utility arguments as the current user and waits for it. It then opens a pipe listener
 * for the user and starts the UI process, passing it a per-context GUID that also names the pipe.
 * Dispose cancels pending work, disposes the listener and terminates the UI process, logging each
 * step's exception separately so the other step still runs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Shared.Client.Service;
using Stratus.WindowsClient.Plap.Factory;
using Stratus.WindowsClient.WindowsUtils;
using Log = Shared.Debug.Log;

namespace Stratus.WindowsClient.Plap.Login;

public class UserLoginContext : IDisposable
{
    private readonly PlapPipeServiceListenerFactory _serviceListenerFactory;
    private readonly string _uiPath;
    private readonly string _servicePath;
    private readonly WindowsUser _user;

    private const string UiParams = " --plap --pipeArgs=\"{0}\"";
    private const string ServiceParams = " utility -w";
    /// <summary>
    /// Generated once per context; it appears both in the pipe name and in the UI's --pipeArgs,
    /// which ties the UI process to its listener.
    /// </summary>
    private readonly string _uiUuid;

    private IServiceListener _serviceListener;

    /// <summary>
    /// Stays null until StartClient has launched the UI; TerminateProcess checks this field to skip
    /// termination.
    /// </summary>
    private ProcessExtensions.ProcessInformation? _process;
    private readonly CancellationTokenSource _clientCancellationToken;

    public UserLoginContext(PlapPipeServiceListenerFactory serviceListenerFactory, string uiPath, string servicePath, WindowsUser user)
    {
        _serviceListenerFactory = serviceListenerFactory;
        _uiPath = uiPath;
        _servicePath = servicePath;
        _user = user;
        _uiUuid = Guid.NewGuid().ToString();

        _clientCancellationToken = new CancellationTokenSource();
    }

    public void Dispose()
    {
        // Cancelling first means a RunAsync step whose Task.Run has not yet begun is cancelled
        // instead of starting after the cleanup below.
        _clientCancellationToken.Cancel();
        try
        {
            _serviceListener?.Dispose();
        }
        catch (Exception e)
        {
            Log.Trace("Service listener threw error '" + e.Message + "'");
        }

        try
        {
            TerminateProcess(_process);
        }
        catch (Exception e)
        {
            Log.Trace("Failed to terminate process '" + e.Message + "'");
        }
    }

    private void TerminateProcess(ProcessExtensions.ProcessInformation? processHandle)
    {
        if (!_process.HasValue)
        {
            return;
        }

        Log.Info("Terminating Evsatix process");
        ProcessExtensions.TerminateProcess(processHandle.GetValueOrDefault());
    }

    /// <summary>
    /// Returns false only when an awaited step throws, for instance on cancellation raised through
    /// Dispose. The client is started only after the wait step has finished.
    /// </summary>
    public async Task<bool> RunAsync()
    {
        try
        {
            await Task.Run(() => WaitForWindows(), _clientCancellationToken.Token);
        }
        catch (Exception e)
        {
            Log.Error("Error occurred when waiting for tray '" + e.Message + "'");

            return false;
        }

        try
        {
            await Task.Run(() => StartClient(), _clientCancellationToken.Token);
        }
        catch (Exception e)
        {
            Log.Error("Error occurred when starting client process '" + e.Message + "'");
            return false;
        }

        return true;
    }


    private bool WaitForWindows()
    {
        try
        {
            Log.Info("Waiting for Windows to boot '" + _servicePath + "'");
            var handle = ProcessExtensions.StartProcessAsCurrentUser(_servicePath, ServiceParams, createNoWindow: false);
            // Blocks for up to 60000 ms, one minute; an exception from the launch or the wait is
            // logged and turned into false.
            ProcessExtensions.WaitForProcess(handle, 60000);
        }
        catch (Exception e)
        {
            Log.Error("Waiting for Windows failed with '" + e.Message + "'");
            return false;
        }

        return true;
    }

    private bool StartClient()
    {
        var pipe = $"evsatix.plap.ui.{_uiUuid}";
        Log.Debug("Start listener using pipe '" + pipe + "'");
        // A listener left from an earlier call is disposed before it is replaced, so repeated
        // calls hold at most one listener.
        _serviceListener?.Dispose();

        _serviceListener = _serviceListenerFactory.CreateServiceListener(CreateUserId(_user), pipe);
        // The listener is started before the UI process, so the pipe named from _uiUuid is already
        // served when the UI starts with that same id.
        _serviceListener.Start();

        Log.Info($"Start new Ui process using path '{_uiPath}' for '{_user.Name}'");
        try
        {
            var @params = string.Format(UiParams, _uiUuid);
            Log.Debug("Process UI params '" + @params + "'");
            _process = ProcessExtensions.StartProcessAsCurrentUser(_uiPath, @params, createNoWindow: true);
            if (!_process.HasValue)
            {
                Log.Error("Invalid process handle returned when starting UI for PLAP");
                return false;
            }
        }
        catch (Exception e)
        {
            Log.Error("Could not start process '" + e.Message + "'");
            return false;
        }

        return true;
    }

    private static string CreateUserId(WindowsUser user)
    {
        return user.Domain + @"\" + user.Name;
    }
}
