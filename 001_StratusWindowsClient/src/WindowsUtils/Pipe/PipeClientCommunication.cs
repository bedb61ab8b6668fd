/*
 * Adapts a NamedPipeClientStream to the IPipeStream interface so the client end of a pipe can be
 * driven by PipeCommunication. Reads and writes pass straight through to the stream with the same
 * buffer, offset and length, and the async forms await the stream's own async calls. Windows pipes
 * let only the server impersonate the other end, so both impersonate methods throw
 * NotSupportedException.
 */
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;
using System;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    public class PipeClientCommunication : IPipeStream
    {
        private NamedPipeClientStream _clientStream;

        public PipeClientCommunication(NamedPipeClientStream clientStream)
        {
            _clientStream = clientStream;
        }

        /// <summary>
        /// Releases the pipe handle; PipeCommunication calls this from its own Dispose.
        /// </summary>
        public void Dispose()
        {
            _clientStream.Dispose();
            _clientStream.Close();
        }

        public void Write(byte[] data, int offset, int length)
        {
            _clientStream.Write(data, offset, length);
        }

        public async Task WriteAsync(byte[] data, int offset, int length)
        {
            await _clientStream.WriteAsync(data, offset, length);
        }

        public int Read(byte[] buffer, int offset, int length)
        {
            return _clientStream.Read(buffer, offset, length);
        }

        public async Task<int> ReadAsync(byte[] buffer, int offset, int length)
        {
            return await _clientStream.ReadAsync(buffer, offset, length);
        }

        public void Impersonate(ImpersonateScope scope)
        {
            throw new NotSupportedException("Client stream does not support impersonate");
        }

        public Task ImpersonateAsync(ImpersonateScopeAsync scope)
        {
            throw new NotSupportedException("Client stream does not support async impersonate");
        }
    }
}
