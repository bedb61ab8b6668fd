/*
 * Wraps one connected NamedPipeServerStream so callers see a single failure type: an
 * InvalidOperationException from the stream, or a read that returns zero bytes, becomes an
 * IOException with "Connection failed.". Dispose only disconnects the client and leaves the stream
 * itself to its owner. The impersonation methods run caller-supplied work under the Windows
 * identity of the connected pipe client.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;
using System.IO;
using System.IO.Pipes;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

internal class PipeServerCommunication : IPipeStream
{
    // Represents pipe stream of client windows app
    private readonly NamedPipeServerStream mCommunication;

    public PipeServerCommunication(NamedPipeServerStream serverStream)
    {
        mCommunication = serverStream;
    }

    public void Dispose()
    {
        try
        {
            // A pipe whose client hung up is broken and reports not connected, yet it still has to
            // be disconnected; the disposing caller keeps ownership of the stream itself.
            mCommunication.Disconnect();
        }
        catch (System.InvalidOperationException e)
        {
            Log.Warn("Disconnecting failed '" + e.Message + "'");
        }
    }

    public async Task WriteAsync(byte[] data, int offset, int length)
    {
        try
        {
            await mCommunication.WriteAsync(data, offset, length);
        }
        catch (System.InvalidOperationException)
        {
            throw new IOException("Connection failed.");
        }
    }

    public void Write(byte[] data, int offset, int length)
    {
        try
        {
            mCommunication.Write(data, offset, length);
        }
        catch (System.InvalidOperationException)
        {
            throw new IOException("Connection failed.");
        }
    }

    public async Task<int> ReadAsync(byte[] buffer, int offset, int length)
    {
        try
        {
            int readLength = await mCommunication.ReadAsync(buffer, offset, length);
            // Zero means the client closed its end, so it is reported as a failure instead of
            // being returned; a request for zero bytes therefore throws as well.
            if (readLength == 0)
            {
                throw new IOException("Connection failed.");
            }

            return readLength;
        }
        catch (System.InvalidOperationException)
        {
            throw new IOException("Connection failed.");
        }
    }

    public int Read(byte[] buffer, int offset, int length)
    {
        try
        {
            int readLength = mCommunication.Read(buffer, offset, length);
            if (readLength == 0)
            {
                throw new IOException("Connection failed.");
            }

            return readLength;
        }
        catch (System.InvalidOperationException)
        {
            throw new IOException("Connection failed.");
        }
    }

    public void Impersonate(ImpersonateScope scope)
    {
        Log.Debug("Running impersonation on client stream");
        // RunAsClient impersonates the client only while the delegate runs, so the scope must
        // finish its work synchronously.
        mCommunication.RunAsClient(new PipeStreamImpersonationWorker(scope.Invoke));
    }

    public async Task ImpersonateAsync(ImpersonateScopeAsync scope)
    {
        Log.Debug("Running impersonation on client stream");
        System.Security.Principal.WindowsIdentity? clientIdentity = null;
        try
        {
            // The client identity is captured inside the synchronous impersonation so the
            // asynchronous scope can run under it later via RunImpersonatedAsync, even when it
            // resumes on other threads.
            mCommunication.RunAsClient(new PipeStreamImpersonationWorker(() => clientIdentity = System.Security.Principal.WindowsIdentity.GetCurrent()));

            await System.Security.Principal.WindowsIdentity.RunImpersonatedAsync(
                                clientIdentity.AccessToken, scope.Invoke).ConfigureAwait(false);
        }
        finally
        {
            // Runs even if the scope throws; the identity is null when RunAsClient failed before
            // capturing it.
            clientIdentity?.Dispose();
        }
    }
}
