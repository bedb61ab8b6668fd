namespace Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces
{
    public delegate void PipeStreamOpenDelegate(PipeCommunication pipeCommunication);

    /// <summary>
    /// Tells of each pipe connection it opens.
    /// </summary>
    public interface IPipeStreamTransceiver
    {
        event PipeStreamOpenDelegate? OnPipeStreamOpen;
    }
}
