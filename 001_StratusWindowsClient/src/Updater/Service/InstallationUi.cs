/*
 * Launches the updater UI program as the current user and drives it over a named-pipe JSON-RPC
 * client connection. Start reads the UI executable path from the registry, starts the process and
 * then connects the pipe client. The resulting JsonRpc and process information are the state every
 * later call relies on. Show, ShowProgress and the private Exit send JSON-RPC notifications, while
 * ShowRetryAndGetInputAsync waits for the UI's boolean reply. Dispose asks the UI to exit, gives
 * it a grace period, terminates it if it is still running and drops the connection, so Start must
 * come first and Dispose last.
 */
using System;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Base.Stream.Interfaces;
using Shared.Communication;
using Shared.Communication.Rpc.Factory;
using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils;
using Stratus.WindowsClient.WindowsUtils.Registry;
using StreamJsonRpc;
using Microsoft.Win32;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Stratus.WindowsClient.Updater.Service
{
    public class InstallationUi : IInstallationUi, IDisposable
    {
        private const string UiParams = " --updater progress";
        private const string PipeName = "evsatix.updater.ui";
        private const int UiConnectionTimeout = 10;
        private const int ExitTimeout = 5;
        /// <summary>
        /// Both fields stay null until Start assigns them, and Dispose resets them. While _jsonRpc
        /// is null, every send throws IOException.
        /// </summary>
        private StreamJsonRpc.JsonRpc? _jsonRpc;
        private ProcessExtensions.ProcessInformation? _process;
        private readonly PipeClientFactory _clientPipeFactory = new PipeClientFactory(PipeName, UiConnectionTimeout);

        public void Dispose()
        {
            Log.Debug("Dispose installer UI");
            // Exit throws IOException when Start never connected. That case is only logged, so the
            // process cleanup below still runs.
            try
            {
                Exit();
            }
            catch (IOException ex)
            {
                Log.Warn(ex.Message);
            }

            // Any exception is caught here, so a failure while waiting on or terminating the
            // process does not stop the JsonRpc below from being disposed.
            try
            {
                // The UI gets ExitTimeout seconds to close after "exit" before it is terminated.
                if (!_process.GetProcess().WaitForExit(TimeSpan.FromSeconds(ExitTimeout)))
                {
                    Log.Debug("Terminate installer UI");
                    _process.TerminateProcess();
                }
            }
            catch (Exception ex)
            {
                Log.Warn(ex.Message);
            }

            _process = null;
            _jsonRpc?.Dispose();
            _jsonRpc = null;
        }

        public bool Start()
        {
            // Start fails early when the base directory yields no directory name. The result is
            // only checked and is not used afterwards.
            if (Path.GetDirectoryName(AppContext.BaseDirectory) is null)
            {
                Log.Error("Could not get assembly path for updater ui");
                return false;
            }

            // We want to make sure the Updater using the same UI configured in the Evsatix SDP configurator tool
            var applicationExePath = RegistryManager.ReadRegValue(RegistryQueries.RegistryApplicationUiExecutable,
                                         RegistryView.Default);

            // workingDir is derived before the empty check only so it can be logged. A null or
            // empty executable path still returns false below.
            var workingDir = Path.GetDirectoryName(applicationExePath);
            Log.Debug($"$Start update UI - Path: '{applicationExePath}', WorkingDir: '{workingDir}'");
            if (string.IsNullOrEmpty(applicationExePath))
            {
                Log.Error($"Could not locate update UI path: '{applicationExePath}'");
                return false;
            }

            // The returned process information is kept so that Dispose can wait on the UI or
            // terminate it.
            _process = ProcessExtensions.StartProcessAsCurrentUser(applicationExePath, UiParams, workingDir, true);
            if (!_process.HasValue)
            {
                Log.Error("Ui process handle is invalid");
                return false;
            }

            Log.Debug("Starting client connection");
            // Connection failures are logged, and Start returns false, as no command can reach
            // the UI.
            StartClientConnection();
            return _jsonRpc is not null;
        }

        private void StartClientConnection()
        {
            try
            {
                // Any exception while creating or starting the connection is only logged. Start
                // then decides its result by whether _jsonRpc was assigned.
                ITextMessageCommunication communication = _clientPipeFactory.Create();
                _jsonRpc = JsonRpcFactory.CreateJsonRpc(communication, "InstallationUiRpc");
                _jsonRpc.StartListening();
            }
            catch (Exception ex)
            {
                Log.Warn($"Could not start installation UI pipe connection due to {ex.Message}");
            }
        }

        public void Show()
        {
            SendRpcNotification("show");
        }

        public void ShowProgress()
        {
            SendRpcNotification("progress");
        }

        public Task<bool> ShowRetryAndGetInputAsync()
        {
            return SendRpcCommandAsync("retry_with_input");
        }

        private void Exit()
        {
            SendRpcNotification("exit");
        }

        private void SendRpcNotification(string api)
        {
            Log.Debug($"Sending client ui command {api}");
            // Both send helpers throw IOException rather than silently dropping the message when
            // there is no connection. Dispose catches exactly that exception type.
            if (_jsonRpc is null)
            {
                throw new IOException("Could not send command, connection doesn't exist");
            }

            using var timeout = CommunicationHelper.GetTimeoutTokenSource();
            // A JSON-RPC notification carries no reply, so the UI gives no confirmation that show,
            // progress or exit took effect.
            _jsonRpc.NotifyAsync(api).WithCancellation(timeout.Token);
        }

        [UnconditionalSuppressMessage(
            "Trimming",
            "IL2026:Members attributed with RequiresUnreferencedCode may break when trimming",
            Justification = "Client csprojs have IsTrimmable=false and JsonSerializerIsReflectionEnabledByDefault=true, so the untyped argument is preserved by reflection at runtime.")]
        private async Task<bool> SendRpcCommandAsync(string api)
        {
            Log.Debug($"Sending client ui command {api}");
            if (_jsonRpc is null)
            {
                throw new IOException("Could not send command, connection doesn't exist");
            }

            using var tokenSource = CommunicationHelper.GetTimeoutTokenSource(-1);
            // This invokes a parameterless method and waits for the UI's bool answer. Installer
            // treats true as the user choosing to retry.
            return await _jsonRpc.InvokeWithParameterObjectAsync<bool>(api, cancellationToken: tokenSource.Token).ConfigureAwait(false);
        }
    }
}
