/*
 * Keeps the pipe name, the quit-on-connection-lost setting, the live-app factory and the debug
 * name. From these it builds a new PipeServiceListener on each request. It passes no allowed user,
 * so access to the pipe rests only on the interactive-user rule.
 */
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

public class PipeServiceListenerFactory : IServiceListenerFactory
{
    private readonly string mPipeServerName;
    private readonly bool mQuitOnConnectionLost;
    private readonly EmpowerLiveAppFactory mStreamEmpowerLiveAppFactory;
    private readonly string mDebugName;

    public PipeServiceListenerFactory(string pipeServerName, bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory, string debugName = "pipeServiceListener")
    {
        mPipeServerName = pipeServerName;
        mQuitOnConnectionLost = quitOnConnectionLost;
        mStreamEmpowerLiveAppFactory = empowerLiveAppFactory;
        mDebugName = debugName;
    }

    /// <summary>
    /// The returned listener's pipe server is not yet started, so callers must call Start on it.
    /// </summary>
    public IServiceListener CreateServiceListener()
    {
        return new PipeServiceListener(
            mStreamEmpowerLiveAppFactory,
            mPipeServerName,
            mQuitOnConnectionLost,
            mDebugName);
    }
}
