/*
 * Hosts the updater's named-pipe JSON-RPC endpoint and forwards calls to an IInstaller through
 * ClientJsonRpcService. The public constructor builds a pipe server with the user access rule and
 * a connection authorizer backed by one shared UpdaterPipeAuthorizer. The internal constructors
 * accept either of these from outside. Each opened connection gets a new JsonRpc that replaces the
 * previous one, so only the latest client is served. _lock keeps connection setup and Dispose from
 * interleaving, and listening begins only after Start.
 */
using System;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Communication.Rpc.Factory;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using StreamJsonRpc;

namespace Stratus.WindowsClient.Updater.Service
{
	public class UpdaterPipeServer : IDisposable
	{
		/// <summary>
		/// The field is static, so the own-signature check in the UpdaterPipeAuthorizer constructor
		/// runs once and its result is shared by every server instance.
		/// </summary>
		private static readonly UpdaterPipeAuthorizer CallerAuthorizer = new UpdaterPipeAuthorizer();

		private readonly object _lock = new object();
		private readonly IInstaller _installer;
		private readonly ICommunicationServer _pipeServer;
		/// <summary>
		/// Each new connection replaces this with a fresh JsonRpc and disposes the previous one.
		/// </summary>
		private JsonRpc _jsonRpc;

		public UpdaterPipeServer(IInstaller installer, string pipeName, string debugName)
			: this(installer, pipeName, debugName, new PipeConnectionAuthorizer(CallerAuthorizer.IsAuthorized))
		{
		}

		internal UpdaterPipeServer(IInstaller installer, string pipeName, string debugName, PipeConnectionAuthorizer connectionAuthorizer)
			: this(installer, CreatePipeServer(pipeName, debugName, connectionAuthorizer))
		{
		}

		internal UpdaterPipeServer(IInstaller installer, ICommunicationServer pipeServer)
		{
			ArgumentNullException.ThrowIfNull(installer);
			ArgumentNullException.ThrowIfNull(pipeServer);

			_installer = installer;
			_pipeServer = pipeServer;
			// Subscribing in the constructor puts the handler in place before Start can be called.
			_pipeServer.OnConnectionOpen += PipeServerOnConnectionOpen;
		}

		public void Start()
		{
			_pipeServer.Start();
		}

		private void PipeServerOnConnectionOpen(ICommunication communication)
		{
			lock (_lock)
			{
				// A connection that arrives while Dispose runs is closed, not served.
				if (_pipeServer.IsDisposed)
				{
					communication.Dispose();
					return;
				}
				// Disposing the old JsonRpc ends service to the previous client before the new one
				// is wired up.
				_jsonRpc?.Dispose();
				var textStreamCommunication = new TextLineStreamToMessageCommunication(communication);
				_jsonRpc = JsonRpcFactory.CreateJsonRpc(textStreamCommunication, serviceName: "UpdaterServerRpc", target: new ClientJsonRpcService(_installer));
				_jsonRpc.StartListening();
			}
		}

		public void Dispose()
		{
			lock (_lock)
			{
				// The pipe server is disposed first under the lock, so any later connection
				// callback sees IsDisposed and closes its connection.
				_pipeServer.Dispose();
				_jsonRpc?.Dispose();
				_jsonRpc = null;
			}
		}

		private static ICommunicationServer CreatePipeServer(string pipeName, string debugName, PipeConnectionAuthorizer connectionAuthorizer)
		{
			ArgumentNullException.ThrowIfNull(connectionAuthorizer);

			return new PipeServerFactory(
				pipeName,
				[PipeServerFactory.UserAccessRule],
				debugName,
				null,
				connectionAuthorizer).Create(null, false);
		}
	}
}
