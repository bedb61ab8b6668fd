/*
 * Creates named-pipe service listeners for the SSO service. Each new listener is restricted to the
 * given user and pipe name. It is registered with the shared PlapImpersonator before being
 * returned.
 */
using System;
using Shared.Client.Logic.Factory;
using Shared.Client.Service;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Stratus.WindowsClient.Plap.Factory
{
    public class PlapPipeServiceListenerFactory : IServiceListenerFactory
    {
        private readonly bool _quitOnConnectionLost;
        private readonly EmpowerLiveAppFactory _empowerLiveAppFactory;
        private readonly PlapImpersonator _plapImpersonator;
        private readonly string _debugName;

        public PlapPipeServiceListenerFactory(bool quitOnConnectionLost, EmpowerLiveAppFactory empowerLiveAppFactory, 
            PlapImpersonator plapImpersonator, string debugName = "plapPipeServiceListener")
        {
            _quitOnConnectionLost = quitOnConnectionLost;
            _empowerLiveAppFactory = empowerLiveAppFactory;
            _plapImpersonator = plapImpersonator;
            _debugName = debugName;
        }

        /// <summary>
        /// The parameterless form always throws, so callers must supply a user and a pipe name.
        /// </summary>
        public IServiceListener CreateServiceListener()
        {
            throw new NotSupportedException("Restart of pipe not supported in SSO mode");
        }

        /// <summary>
        /// The quit-on-connection-lost flag and the debug name are fixed at construction and passed
        /// to every listener created.
        /// </summary>
        public IServiceListener CreateServiceListener(string allowedUser, string pipeName)
        {
            var serviceListener = new PipeServiceListener(_empowerLiveAppFactory, pipeName, _quitOnConnectionLost, _debugName, allowedUser);
            // Registration happens before the listener is returned, so the impersonator already
            // knows about it when the caller first uses it.
            _plapImpersonator.AddStreamListener(serviceListener);
            return serviceListener;
        }
    }
}
