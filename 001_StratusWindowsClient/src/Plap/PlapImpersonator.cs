/*
 * Tracks the most recent named-pipe connection and runs callbacks while impersonating its client.
 * AddStreamListener attaches to one pipe transceiver at a time. Each pipe that transceiver opens
 * becomes the current PipeCommunication and raises OnNewImpersonatorAvailable. The Impersonate
 * methods read the current pipe once per call; with no pipe they either throw or run the callback
 * unimpersonated.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Shared.Debug;
using Stratus.WindowsClient.WindowsUtils.Pipe;
using Stratus.WindowsClient.WindowsUtils.Pipe.Interfaces;

namespace Stratus.WindowsClient.Plap;

public class PlapImpersonator
{
    public event Action OnNewImpersonatorAvailable;
    
    private readonly object _transceiverLock = new();

    private IPipeStreamTransceiver _streamTransceiver;
    private PipeCommunication _pipeCommunication;
    public void AddStreamListener(IPipeStreamTransceiver pipeStreamTransceiver)
    {
        Log.Debug("Got new stream listener");
        
        // The swap happens under a lock so concurrent calls cannot both stay subscribed: only the
        // last transceiver given keeps delivering opens here.
        lock (_transceiverLock)
        {
            if (_streamTransceiver != null)
            {
                _streamTransceiver.OnPipeStreamOpen -= OnPipeStreamOpen;
            }
            
            _streamTransceiver = pipeStreamTransceiver;
            
            pipeStreamTransceiver.OnPipeStreamOpen += OnPipeStreamOpen;
        }
    }

    private void OnPipeStreamOpen(PipeCommunication pipeCommunication)
    {
        Log.Debug("ImpersonateStreamOpen");

        // A newer open replaces the field outright. The older pipe still has its disconnect
        // handler, but the compare-exchange below makes that handler do nothing.
        _pipeCommunication = pipeCommunication;
        pipeCommunication.OnDisconnected += () => PipeCommunicationOnDisconnected(pipeCommunication);

        OnNewImpersonatorAvailable?.Invoke();
    }

    private void PipeCommunicationOnDisconnected(PipeCommunication pipeCommunication)
    {
        Log.Debug("Pipe stream disconnected");
        
        // Only the current pipe is cleared; an older pipe that disconnects later leaves it.
        Interlocked.CompareExchange(ref _pipeCommunication, null, pipeCommunication);
    }

    public async Task<T> ImpersonateAsync<T>(Func<Task<T>> func)
    {
        // Copied to a local so a disconnect that nulls the field during the call cannot cause a
        // null dereference here.
        var pipeCommunication = _pipeCommunication;
        if (pipeCommunication == null)
        {
            throw new InvalidOperationException("No pipe to impersonate over.");
        }
        
        T returnValue = default;
        
        await pipeCommunication.ImpersonateAsync(async () =>
        {
            // The result leaves through the captured variable because the callback passed to the
            // pipe returns no value.
            returnValue = await func().ConfigureAwait(false);
        }).ConfigureAwait(false);
        
        return returnValue;
    }

    public T ImpersonateOrRun<T>(Func<T> func)
    {
        var pipeCommunication = _pipeCommunication;
        if (pipeCommunication != null)
        {
            T returnValue = default;
            
            pipeCommunication.Impersonate(() =>
            {
                returnValue = func();
            });

            return returnValue;
        }
        
        Log.Debug("No pipe communication exists for impersonation.");

        // With no pipe, the callback runs under the service's own identity instead of throwing,
        // unlike ImpersonateAsync.
        return func();
    }

    public async Task<T> ImpersonateOrRunAsync<T>(Func<Task<T>> func)
    {
        var pipeCommunication = _pipeCommunication;
        if (pipeCommunication != null)
        {
            T returnValue = default;
            
            await pipeCommunication.ImpersonateAsync(async () =>
            {
                returnValue = await func().ConfigureAwait(false);
            }).ConfigureAwait(false);
            
            return returnValue;
        }
        
        Log.Debug("No pipe communication exists for impersonation.");

        return await func().ConfigureAwait(false);
    }
}
