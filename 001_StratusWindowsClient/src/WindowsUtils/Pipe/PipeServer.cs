/*
 * Accepts clients on one NamedPipeServerStream from a background loop and passes each accepted,
 * authorized connection to OnConnectionOpen as a PipeCommunication. Start launches the loop. While
 * a client is connected the loop only polls once a second, so the stream serves one client at a
 * time and waits again after that client disconnects. Each new connection goes through an optional
 * authorizer delegate and then an optional user-name check, and a failure at either step
 * disconnects the client. Dispose cancels the shared token and disposes the stream, which ends a
 * pending wait and lets the loop exit.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using System;
using System.IO.Pipes;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    internal class PipeServer : ICommunicationServer
    {
        public event ConnectionOpenDelegate OnConnectionOpen;
        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Shared by the loop condition, the delay and the wait; only Dispose cancels it.
        /// </summary>
        private readonly CancellationTokenSource _cancellationTokenSource = new();

        private readonly string _debugName;
        private readonly string _allowedUser; // Dont allow any other user to connect
        private readonly PipeConnectionAuthorizer _connectionAuthorizer;
        private readonly NamedPipeServerStream _pipeServer;

        /// <summary>
        /// Milliseconds the user check waits for the impersonated callback to report a name.
        /// </summary>
        private const int CheckUserTimeout = 5000;

        public PipeServer(NamedPipeServerStream serverStream, string debugName, string allowedUser = null,
            PipeConnectionAuthorizer connectionAuthorizer = null)
        {
            Log.Debug($"Creating pipe server '{debugName}'.");
            _debugName = debugName;
            _allowedUser = allowedUser;
            _connectionAuthorizer = connectionAuthorizer;
            _pipeServer = serverStream;
        }

        public void Dispose()
        {
            if (IsDisposed) return;

            IsDisposed = true;
            Log.Debug(LogExtensions.CreateCallerLog(_debugName,"Stopping."));
            _cancellationTokenSource.Cancel();
            _pipeServer.Dispose();

            Log.Trace(LogExtensions.CreateCallerLog(_debugName, "Waiting for worker thread to end."));
            Log.Debug(LogExtensions.CreateCallerLog(_debugName,"Stopped."));
        }

        public void Start()
        {
            Log.Info(LogExtensions.CreateCallerLog(_debugName, "Starting."));
            Task.Run(async () =>
            {
                while (!_cancellationTokenSource.Token.IsCancellationRequested)
                {
                    // The same stream is handed to PipeCommunication, so it stays connected while
                    // that client is served, and the loop must not wait for another connection
                    // until it disconnects.
                    if (_pipeServer.IsConnected) {
                        Log.Trace(LogExtensions.CreateCallerLog(_debugName, "Connected, will try again in 1sec."));
                        await Task.Delay(1000, _cancellationTokenSource.Token);
                        continue;
                    }
                    try
                    {
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Wait for new connection."));
                        await _pipeServer.WaitForConnectionAsync(_cancellationTokenSource.Token);
                        Log.Debug(LogExtensions.CreateCallerLog(_debugName, $"Got connection."));
                        (var isValidConnection, string message) = CheckIfValidConnection();
                        if (!isValidConnection)
                        {
                            if (_pipeServer.IsConnected)
                            {
                                _pipeServer.Disconnect();
                            }
                            // Caught below, logged and followed by another wait; the authorizer's
                            // message is used when it is not blank.
                            throw new System.Security.SecurityException(string.IsNullOrWhiteSpace(message) ? "Connection not authorized to access pipe." : message);
                        }
                        (var isValidUser, byte? firstByteRead) = CheckIfValidUser(_allowedUser);
                        if (!isValidUser)
                        {
                            if (_pipeServer.IsConnected)
                            {
                                _pipeServer.Disconnect();
                            }
                            throw new System.Security.SecurityException($"User not allowed to connect to pipe");
                        }
                        // firstByteRead is passed on so the byte consumed by the user check still
                        // reaches the reader.
                        var pipeCommunication = new PipeCommunication(new PipeServerCommunication(_pipeServer),
                            _debugName, firstByteRead);
                        OnConnectionOpen?.Invoke(pipeCommunication);
                    }
                    catch (Exception ex)
                    {
                        // After Dispose, the disposed stream or cancelled token makes the wait
                        // throw, and the loop ends here instead of logging.
                        if (!IsDisposed)
                        {
                            Log.Warn(LogExtensions.CreateCallerLog(_debugName,
                                $"Pipe error occurred. Error: {ex.GetType().Name} - '{ex.Message}'"));
                            // A pipe whose client hung up is broken, not connected, and still has
                            // to be disconnected before it can wait again; Disconnect throws
                            // InvalidOperationException only when there is nothing to disconnect.
                            try
                            {
                                _pipeServer.Disconnect();
                            }
                            catch (InvalidOperationException)
                            {
                            }
                        }
                        else
                        {
                            break;
                        }
                    }
                }
                Log.Debug(LogExtensions.CreateCallerLog(_debugName, "Connection thread ending."));
            }, _cancellationTokenSource.Token);
        }

        /// <summary>
        /// With no authorizer every connection is accepted; otherwise the delegate sees the
        /// connected stream and returns a verdict and an optional message.
        /// </summary>
        private (bool, string) CheckIfValidConnection()
        {
            if (_connectionAuthorizer == null)
            {
                return new(true, null);
            }
            return _connectionAuthorizer(_pipeServer);
        }

        private (bool, byte?) CheckIfValidUser(string allowedUser)
        {
            if (allowedUser == null)
            {
                return new(true, null);
            }
            // Windows lets a pipe server impersonate its client only after reading data from the
            // pipe, so one byte is read first and returned so the caller can still deliver it.
            var firstByte = (byte)_pipeServer.ReadByte();
            string userName = null;

            using (var resetEvent = new AutoResetEvent(false))
            {
                _pipeServer.RunAsClient(new PipeStreamImpersonationWorker(() =>
                {
                    using (var identity = WindowsIdentity.GetCurrent())
                    {
                        userName = identity.Name;

                        resetEvent.Set();
                    }
                }));
                // If no name is set within 5000 ms, userName stays null and the comparison below
                // fails.
                resetEvent.WaitOne(CheckUserTimeout);
            }

            return new(string.Equals(allowedUser, userName, StringComparison.CurrentCultureIgnoreCase), firstByte);
        }
    }
}
