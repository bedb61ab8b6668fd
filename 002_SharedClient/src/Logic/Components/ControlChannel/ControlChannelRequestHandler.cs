/*
 * Collects the outcome of one asynchronous request at a time. CreateRequest hands out
 * CollectResult as a callback, the requester calls it with its result, and the owner polls
 * ResultCollected and then reads the value with GetResult. All three touch the single _result slot
 * under _requestLock, so a callback on another thread cannot interleave with a read.
 */
using Shared.Client.Logic.Components.ControlChannel.Interfaces;
using Shared.Client.Logic.Components.ControlChannel.Types;
using Shared.Extensions;
using System;
using Log = Shared.Debug.Log;

namespace Shared.Client.Logic.Components.ControlChannel
{
    public class ControlChannelRequestHandler : IControlChannelRequestHandler
    {
        private readonly string _debugName;
        private AsyncRequestResult<bool>? _result;
        private readonly object _requestLock;
        private readonly AutoResetEvent _waitForResult;

        public ControlChannelRequestHandler(string debugName)
        {
            _debugName = debugName;
            _requestLock = new object();
            _waitForResult = new AutoResetEvent(false);
        }

        public Action<AsyncRequestResult<bool>, string> CreateRequest()
        {
            return CollectResult;
        }

        private void CollectResult(AsyncRequestResult<bool> requestResult, string requesterName)
        {
            lock (_requestLock)
            {
                Log.Trace(_debugName.CreateCallerLog($"Collected result for '{requesterName}' with result '{requestResult.Result}' and exception '{requestResult.Exception}'."));

                if (!requestResult.Result)
                {
                    Log.Debug(_debugName.CreateCallerLog($"Request for '{requesterName}' failed with exception '{requestResult.Exception}'."));
                }

                // There is one slot, so a second result that arrives before GetResult runs
                // overwrites the first.
                _result = new AsyncRequestResult<bool>(requestResult.Result, requestResult.Exception);
                _waitForResult.Set();
            }
        }

        /// <summary>
        /// Call this only after ResultCollected has returned true, because the slot is read without
        /// a null check. Reading clears the slot, so each result is returned once and
        /// ResultCollected returns false until the next callback.
        /// </summary>
        public bool GetResult()
        {
            lock (_requestLock)
            {
                AsyncRequestResult<bool> result = _result!;
                _result = null;

                // A stored exception is rethrown to the reader instead of returning the bool.
                if (result.Exception is not null)
                {
                    throw result.Exception;
                }

                return result.Result;
            }
        }

        public bool ResultCollected()
        {
            lock (_requestLock)
            {
                return _result is not null;
            }
        }
    }
}
