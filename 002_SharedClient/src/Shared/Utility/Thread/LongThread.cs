/*
 * Starts a named dedicated thread for the delegate and returns a handle whose Wait joins that
 * thread.
 */
using System.Threading;

namespace Shared.Utility.Thread;

public static class LongThread
{
    private static int _threadCount;

    private static readonly object ThreadCountLocker = new();

    public static LongThreadHandle Run(ThreadStart func, string name)
    {
        int threadNumber;
        lock (ThreadCountLocker)
        {
            // The lock makes the increment atomic, so concurrent callers get distinct numbers (1,
            // 2, …). The numbers appear only in trace output.
            threadNumber = ++_threadCount;
        }

        if (Debug.Log.IsTraceEnabled)
            Debug.Log.Trace($"Starting thread {name} (count #{threadNumber})");
        var t = new System.Threading.Thread(func) {Name = name};
        t.Start();
        if (Debug.Log.IsTraceEnabled)
            Debug.Log.Trace($"Started thread {name} (count #{threadNumber}, Id:{t.ManagedThreadId})");

        return new(t);
    }
}
