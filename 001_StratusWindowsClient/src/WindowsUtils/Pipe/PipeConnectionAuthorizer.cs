using System.IO.Pipes;

namespace Stratus.WindowsClient.WindowsUtils.Pipe
{
    /// <summary>
    /// Decides whether a freshly connected pipe client may be served; Error says why not.
    /// </summary>
    public delegate (bool Authorized, string Error) PipeConnectionAuthorizer(NamedPipeServerStream pipeServer);
}
