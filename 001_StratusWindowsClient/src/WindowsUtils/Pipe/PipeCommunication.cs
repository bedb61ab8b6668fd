/*
 * Turns an IPipeStream into an ICommunication that exchanges raw byte arrays, on either end of a
 * pipe. A read fetches one chunk of at most 16384 bytes and returns a copy trimmed to the bytes
 * received, and a write sends a whole array. Disposal and I/O failures reach the caller as
 * IOException("Connection lost."). Reads that fail or hit end of stream also dispose this object,
 * which disposes the stream and raises OnDisconnected. A byte consumed before this object existed
 * can be handed in, and the first read returns it.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Extensions;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;
using System;
using System.IO;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    public class PipeCommunication : ICommunication
    {
        private IPipeStream _pipeStream;
        private string _debugName;
        /// <summary>
        /// Set when the server read one byte during its user check; the first Read or ReadAsync
        /// returns it alone and clears it, so later reads come from the stream.
        /// </summary>
        private byte? _firstReadByte;

        public delegate void DisconnectedDelegate();
        /// <summary>
        /// Raised after the underlying stream is disposed, so handlers see a closed connection.
        /// </summary>
        public event DisconnectedDelegate OnDisconnected;

        public PipeCommunication(IPipeStream pipeStream, string debugName = "pipeCommunication", byte? firstReadByte = null)
        {
            _pipeStream = pipeStream;
            _debugName = debugName;
            _firstReadByte = firstReadByte;
        }

        public bool IsDisposed { get; private set; }

        /// <summary>
        /// Raises OnDisconnected once; a read that disposed this object before it threw does not
        /// dispose it again.
        /// </summary>
        public void Dispose()
        {
            if (IsDisposed)
            {
                return;
            }
            IsDisposed = true;
            _pipeStream.Dispose();
            OnDisconnected?.Invoke();
        }

        public void Send(byte[] data)
        {
            try
            {
                _pipeStream.Write(data, 0, data.Length);
            }
            catch (Exception e) when (e is ObjectDisposedException or IOException)
            {
                // Send does not dispose on failure; the log is skipped when the failure comes from
                // this object having been disposed already.
                if (!IsDisposed)
                {
                    Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Connection failed with reason {e.Message}"));
                }
                throw new IOException("Connection lost.");
            }
        }

        public async Task SendAsync(byte[] data)
        {
            try
            {
                await _pipeStream.WriteAsync(data, 0, data.Length);
            }
            catch (Exception e) when (e is ObjectDisposedException or IOException)
            {
                if (!IsDisposed)
                {
                    Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Connection failed with reason {e.Message}"));
                }
                throw new IOException("Connection lost.");
            }
        }

        public async Task<byte[]> ReadAsync()
        {
            if (_firstReadByte != null) // This will only happen on first read.
            {
                var retVal = new byte[1];
                retVal[0] = _firstReadByte.GetValueOrDefault();
                _firstReadByte = null;
                return retVal;
            }
            // One call returns what a single stream read delivers, up to 16384 bytes, so a longer
            // message can arrive over several calls.
            var buffer = new byte[0x4000];
            try
            {
                var readBytes = await _pipeStream.ReadAsync(buffer, 0, buffer.Length);
                return HandleReadBytes(buffer, readBytes);
            }
            catch (Exception e) when (e is ObjectDisposedException or IOException)
            {
                Dispose();
                throw new IOException("Connection lost.");
            }
        }

        public byte[] Read(int extraTimeout = 0)
        {
            if (_firstReadByte != null)
            {
                var retVal = new byte[1];
                retVal[0] = _firstReadByte.GetValueOrDefault();
                _firstReadByte = null;
                return retVal;
            }
            var buffer = new byte[0x4000];
            try
            {
                var readBytes = _pipeStream.Read(buffer, 0, buffer.Length);
                return HandleReadBytes(buffer, readBytes);
            }
            catch (Exception e) when (e is ObjectDisposedException or IOException)
            {
                Dispose();
                throw new IOException("Connection lost.");
            }
        }

        private byte[] HandleReadBytes(byte[] buffer, int readBytes)
        {
            // A read of zero bytes means the other end closed the pipe and is handled like a read
            // error. Example: 0 bytes logs, disposes and throws; 5 bytes returns a new 5-byte
            // array copied from the start of the buffer.
            if (readBytes == 0)
            {
                Log.Debug(LogExtensions.CreateCallerLog(_debugName,$"octetsRead '{readBytes}' is 0."));
                Dispose();
                throw new IOException("Connection lost.");
            }
            var data = new byte[readBytes];
            Array.Copy(buffer, data, readBytes);
            return data;
        }
        /// <summary>
        /// Not used
        /// </summary>
        public void Connect(string ipAddress = null)
        {
        }

        public void Impersonate(ImpersonateScope scope)
        {
            // Stream errors are logged and rethrown as InvalidOperationException with the same
            // message; NotSupportedException from PipeClientCommunication is not in the filter and
            // reaches the caller unchanged.
            try
            {
                _pipeStream.Impersonate(scope);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Unable to impersonate on pipe with reason '{e.Message}'."));
                throw new InvalidOperationException(e.Message);
            }
        }

        public async Task ImpersonateAsync(ImpersonateScopeAsync scope)
        {
            try
            {
                // ConfigureAwait(false) lets the rest run on any thread; this form keeps the
                // original exception as the inner one.
                await _pipeStream.ImpersonateAsync(scope).ConfigureAwait(false);
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or InvalidOperationException)
            {
                Log.Error(LogExtensions.CreateCallerLog(_debugName, $"Unable to impersonate on pipe with reason '{e.Message}'."));
                throw new InvalidOperationException(e.Message, e);
            }
        }
    }
}
