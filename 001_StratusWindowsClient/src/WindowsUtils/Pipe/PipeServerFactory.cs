/*
 * Creates PipeServer instances on a new named pipe whose ACL is built from the supplied access
 * rules. It can pass an allowed user and a connection authorizer through to the server. The server
 * starts accepting connections at once unless the caller asks otherwise. AdminAccessRule grants
 * Administrators full control, and UserAccessRule grants interactive logons read/write.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Interfaces;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Versioning;
using System.Security.AccessControl;
using System.Security.Principal;

namespace Stratus.WindowsClient.WindowsUtils.Pipe;

[SupportedOSPlatform("windows")]
internal class PipeServerFactory : IServiceServerCommunicationFactory
{
    /// <summary>
    /// Each property read builds a new rule object, so callers never share one instance.
    /// </summary>
    public static PipeAccessRule AdminAccessRule => new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.FullControl, AccessControlType.Allow);
    public static PipeAccessRule UserAccessRule => new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.InteractiveSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow);

    private readonly string mPipeName;
    private readonly List<PipeAccessRule> mAccessRules; //eg AdminAccessRule, UserAccessRule
    private readonly string mDebugName;
    private readonly string? mAllowedUser;
    private readonly PipeConnectionAuthorizer? mConnectionAuthorizer;

    /// <param name="allowedUser">If specified, only this Windows user can open the pipe.</param>
    public PipeServerFactory(string pipeName, List<PipeAccessRule> accessRules, string debugName = "pipeServer", string? allowedUser = null, PipeConnectionAuthorizer? connectionAuthorizer = null)
    {
        mPipeName = pipeName;
        mAccessRules = accessRules;
        mDebugName = debugName;
        mAllowedUser = allowedUser;
        mConnectionAuthorizer = connectionAuthorizer;
    }

    public ICommunicationServer Create(string? workingDirectory = null, bool start = true)
    {
        PipeSecurity pipeSecurity = new PipeSecurity();
        foreach (PipeAccessRule rule in mAccessRules)
        {
            pipeSecurity.AddAccessRule(rule);
        }

        // One server instance, default buffer sizes, asynchronous I/O for the async read and write
        // paths, and a handle that child processes do not inherit.
        NamedPipeServerStream serverStream = NamedPipeServerStreamAcl.Create(mPipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 0, 0, pipeSecurity, HandleInheritability.None, 0);

        var server = new PipeServer(serverStream, mDebugName, mAllowedUser, mConnectionAuthorizer);
        Log.Debug("Creating PipeServer with name '" + mPipeName + "'");
        // Passing start as false lets the caller subscribe to OnConnectionOpen before any client
        // can connect, as PipeServiceListener does.
        if (start)
        {
            server.Start();
        }

        return server;
    }
}
