using System;
using System.Threading.Tasks;

namespace Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces
{
    /// <summary>
    /// Code run under the pipe client's identity.
    /// </summary>
    public delegate void ImpersonateScope();

    public delegate Task ImpersonateScopeAsync();

    /// <summary>
    /// One end of a connected pipe.
    /// </summary>
    public interface IPipeStream : IDisposable
    {
        void Write(byte[] data, int offset, int length);

        Task WriteAsync(byte[] data, int offset, int length);

        int Read(byte[] buffer, int offset, int length);

        Task<int> ReadAsync(byte[] buffer, int offset, int length);

        void Impersonate(ImpersonateScope scope);

        Task ImpersonateAsync(ImpersonateScopeAsync scope);
    }
}
