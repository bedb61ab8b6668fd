/*
 * Pairs a request's result with the exception it raised, if any; both fields are set once in the
 * constructor.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class AsyncRequestResult<T>
    {
        public readonly Exception? Exception;
        public readonly T Result;

        public AsyncRequestResult(T result, Exception? exception)
        {
            Exception = exception;
            Result = result;
        }
    }
}
