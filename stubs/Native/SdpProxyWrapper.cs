// Stand-in for the product's native SdpProxyWrapper library: the local HTTP proxy (and PAC
// server) that sends each request through the tunnel of the gateway serving its host. Managed,
// with only the members the client calls; the proxy itself is issue 9's job.
using System.Runtime.InteropServices;

namespace Shared.Proxy;

public static class SdpProxyWrapper
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCtrlCallback(long gatewayId, nint buffer, int length, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void VpnCloseCallback(long gatewayId, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyLogCallback(string message, int level);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyErrorCallback(string message, nint param);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProxyPacCallback(string pacUrl);

    /// <summary>
    /// Creates a local proxy.
    /// </summary>
    public static nint sdp_proxy_new()
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_free(nint proxy)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// Runs the proxy until it is stopped; 0 when it ended normally.
    /// </summary>
    public static int sdp_proxy_run(nint proxy)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_stop(nint proxy)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// Drops every gateway, route and DNS setting.
    /// </summary>
    public static void sdp_proxy_reset(nint proxy)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_set_listen_host(nint proxy, string host)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_set_pac_listen_host(nint proxy, string host)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// The proxy listens on the first free port of the range.
    /// </summary>
    public static void sdp_proxy_set_listen_port_range(nint proxy, ushort firstPort, sbyte count)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// The PAC script is served on the first free port of the range.
    /// </summary>
    public static void sdp_proxy_set_pac_listen_port_range(nint proxy, ushort firstPort, sbyte count)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_set_logcallback(nint proxy, ProxyLogCallback callback, int level)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_set_errorcallback(nint proxy, ProxyErrorCallback callback, nint param)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_set_paccallback(nint proxy, ProxyPacCallback callback)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// The PAC script of the system's own settings, for hosts no gateway serves.
    /// </summary>
    public static void sdp_proxy_set_current_pac_script(nint proxy, string script)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_update_current_pac_script(nint proxy, string script)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// The upstream proxy for hosts no gateway serves.
    /// </summary>
    public static void sdp_proxy_set_default_proxy(nint proxy, string hostAndPort)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_add_noproxy_regexp(nint proxy, string pattern)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// Serves traffic through the tunnel; returns the gateway's id.
    /// </summary>
    public static long sdp_proxy_add_gateway(nint proxy, string name, string ip4, string ip6, uint tunnel, VpnCtrlCallback ctrlCallback, nint siteParam, VpnCloseCallback closeCallback, nint deviceParam)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_del_gateway(nint proxy, long gatewayId)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_add_route(nint proxy, string ip, string prefixLength, long gatewayId)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_add_excluded_route(nint proxy, string ip, string prefixLength, long gatewayId)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_del_route(nint proxy, string ip, string prefixLength, long gatewayId)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_del_excluded_route(nint proxy, string ip, string prefixLength, long gatewayId)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_add_dns_server(nint proxy, string server)
    {
        throw new NotImplementedException("issue 9");
    }

    public static void sdp_proxy_add_dns_search_domain(nint proxy, string domain)
    {
        throw new NotImplementedException("issue 9");
    }

    /// <summary>
    /// Servers and entries are comma-separated.
    /// </summary>
    public static void sdp_proxy_setup_dns_rewriter(nint proxy, string servers, string entries)
    {
        throw new NotImplementedException("issue 9");
    }
}
