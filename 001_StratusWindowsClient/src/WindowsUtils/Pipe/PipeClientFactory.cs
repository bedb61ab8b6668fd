/*
 * Builds client connections to a named pipe on the local machine. Each Create call opens a new
 * duplex, asynchronous pipe stream, wraps it in PipeClientCommunication and PipeCommunication,
 * connects it with the stored timeout and hands it to TextLineStreamToMessageCommunication; if any
 * step throws, the stream is disposed and the exception is rethrown.
 */
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;
using System;
using System.IO.Pipes;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    public class PipeClientFactory : ITextCommunicationFactory
    {
        
        private string _pipeName;
        private readonly int _connectTimeout; // ms

        public PipeClientFactory(string pipeName, int connectTimeout)
        {
            _pipeName = pipeName;
            // The constructor takes seconds; for example 5 becomes 5000 ms for
            // NamedPipeClientStream.Connect.
            _connectTimeout = connectTimeout * 1000; // s to ms
        }

        public ITextMessageCommunication Create()
        {
            var pipeStream = new NamedPipeClientStream(".", _pipeName, PipeDirection.InOut,
                PipeOptions.Asynchronous);
            try
            {
                ICommunication communication = new PipeCommunication(new PipeClientCommunication(pipeStream));
                pipeStream.Connect(_connectTimeout);
                return new TextLineStreamToMessageCommunication(communication);
            }
            catch (Exception e)
            {
                Log.Debug($"Failed to create PipeClient with reason: '{e.Message}'.");
                pipeStream.Dispose();
                throw;
            }
        }
    }
}
