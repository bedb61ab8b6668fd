using System.Net;

namespace Shared.Utility.Url;

/// <summary>
/// Name resolution with a time limit.
/// </summary>
public static class DNSLookup
{
    /// <summary>
    /// Resolves the host within timeoutSeconds. A failed lookup throws an AggregateException
    /// holding the SocketException, a lookup that takes too long an IOException.
    /// </summary>
    public static void Resolve(string host, int timeoutSeconds, out IPHostEntry entry)
    {
        var lookup = Dns.GetHostEntryAsync(host);
        if (!lookup.Wait(TimeSpan.FromSeconds(timeoutSeconds)))
        {
            throw new IOException($"Lookup of '{host}' timed out after {timeoutSeconds} seconds.");
        }

        entry = lookup.Result;
    }
}
