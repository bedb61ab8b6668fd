using System;
using System.IO;
using System.Threading.Channels;
using System.Threading.Tasks;
using Shared.Base.Stream.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Interfaces;
using Shared.Client.Logic.Components.VpnDriver.Contracts;
using Shared.Debug;
using Shared.Utility.Json;

using System.Threading;
using Shared.Base.Exceptions;
using System.Text.Json;

namespace Shared.Client.Logic.Components.VpnDriver
{
    /// <summary>
    /// The driver control channel for OpenVPN configs.
    /// Represents the internal/driver side
    /// </summary>
    public class VpnDriverControlChannel : ITextMessageCommunication, IDisposable
    {
        private readonly IVpnDriverControlChannelCommunication _vpnDriverCommunication;
        private readonly string _siteId;
        private readonly CancellationTokenSource _cancellationTokenSource = new();
        /// <summary>
        /// Unbounded, so TryWrite only fails once the writer has been completed in Dispose.
        /// </summary>
        private readonly Channel<string> _incomingMessages = Channel.CreateUnbounded<string>();
        private string _sendBuffer = "";
        private readonly object _writeLock = new();

        public VpnDriverControlChannel(IVpnDriverControlChannelCommunication vpnDriverCommunication, string siteId)
        {
            _siteId = siteId;
            _vpnDriverCommunication = vpnDriverCommunication;
            // One handler per site instance; every instance sees every message and keeps only its
            // own site id.
            vpnDriverCommunication.OnControlChannelMessageReceived += FilterIncomingMessage;
            vpnDriverCommunication.OnControlChannelErrorReceived += Disconnect;
            vpnDriverCommunication.OnConnectionChanged += ConnectionChanged;
        }

        /// <summary>
        /// Callback for receiving events from the driver.
        /// Filter on id then call the callbacks.
        /// </summary>
        /// <param name="siteId"></param>
        /// <param name="message"></param>
        private void FilterIncomingMessage(string siteId, object? message)
        {
            if (siteId != _siteId)
            {
                return;
            }

            // Messages are turned back into JSON text because readers consume text lines.
            string messageAsString = message.ToJson();
            try
            {
                _incomingMessages.Writer.TryWrite(messageAsString);
            }
            catch (InvalidOperationException) { }
        }

        private void ConnectionChanged(bool connected)
        {
            if (!connected)
            {
                // A lost driver connection cancels the token for good; this instance cannot read
                // again and must be replaced.
                _cancellationTokenSource.Cancel();
            }
        }

        private void Disconnect(string siteId)
        {
            if (siteId != _siteId)
            {
                return;
            }

            _cancellationTokenSource.Cancel();
        }

        /// <summary>
        /// Receive a message (blocking)
        /// Reads one line from the channel (one json object since we replace \n with \\n)
        /// Will block until the message is available.
        /// Note: only one message will be available for all instances of <see cref="VpnDriverControlChannel"/>,
        /// even when offering the same siteId.
        /// </summary>
        /// <returns></returns>
        public async Task<string> ReadMessageAsync()
        {
            try
            {
                return await _incomingMessages.Reader.ReadAsync(_cancellationTokenSource.Token);
            }
            catch (OperationCanceledException)
            {
                // Cancellation, whether from lost connection, a site error or Dispose, reaches the
                // reader as IOException.
                throw new IOException($"'{_siteId}': vpnd connection is lost.");
            }
            catch (ChannelClosedException)
            {
                throw new IOException($"'{_siteId}': connection already closed.");
            }
        }

        /// <summary>
        /// Send a message (blocking)
        ///
        /// Only send to middle side when a complete message is received (expecting partial messages to fill up a message).
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public void SendMessage(string message)
        {
            lock (_writeLock)
            {
                // Input is buffered until a newline arrives; a write without one sends nothing
                // yet.
                _sendBuffer += message;

                if (_sendBuffer.IndexOf('\n') == -1)
                {
                    return;
                }

                // The buffer up to the first newline is parsed as one JSON document; the text after
                // it stays buffered. Invalid JSON throws and that line is already discarded.
                string messageBuffer = _sendBuffer.Substring(0, _sendBuffer.IndexOf('\n') + 1);
                _sendBuffer = _sendBuffer.Substring(messageBuffer.Length);

                JsonDocument document = JsonDocument.Parse(messageBuffer);
                var contract = new VpnDriverControlChannelMessageContract
                {
                    SiteId = _siteId,
                    Message = document
                };
                // Sent under the lock so messages from concurrent writers stay in order and never
                // interleave.
                _vpnDriverCommunication.SendControlChannelMessage(contract);
                // A further complete line already buffered is sent as well.
                SendMessage("");
            }
        }

        /// <summary>
        /// <see cref="SendMessage"/>
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public Task SendMessageAsync(string message) => Task.Run(() =>
        {
            SendMessage(message);
        });

        public void Dispose()
        {
            try
            {
                // Cancel runs first so a pending read ends as a lost connection instead of a
                // closed channel.
                _cancellationTokenSource.Cancel();
                _incomingMessages.Writer.Complete();
                _vpnDriverCommunication.OnControlChannelMessageReceived -= FilterIncomingMessage;
                _vpnDriverCommunication.OnControlChannelErrorReceived -= Disconnect;
                _vpnDriverCommunication.OnConnectionChanged -= ConnectionChanged;
            }
            catch (ThreadAbortException) { }
        }
    }
}
