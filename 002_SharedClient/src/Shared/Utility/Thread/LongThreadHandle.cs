/*
 * Wraps a started thread so that a caller can block until the thread finishes, with a trace entry
 * before and after.
 */
namespace Shared.Utility.Thread;

public class LongThreadHandle(System.Threading.Thread thread)
{
    public void Wait()
    {
        Debug.Log.Trace($"Waiting for thread #{thread.ManagedThreadId} ...");
        thread.Join();
        Debug.Log.Trace($"Waiting for thread #{thread.ManagedThreadId} DONE...");
    }
}
