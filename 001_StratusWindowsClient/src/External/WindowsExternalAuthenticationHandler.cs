/*
 * Windows handler for external authentication: it hosts a form-post HTTP server and opens a URL in
 * a browser through a fallback chain. The order is Edge started minimized (only without remedy and
 * when a registry flag is nonzero), then the default URL handler, then the command registered for
 * the default browser, then Edge without arguments. If all of these fail, it throws an
 * error-message exception. The multi-user flag given at construction only affects the server port.
 */
using Microsoft.Win32;
using Shared.Client.Logic.Exceptions;
using Shared.Client.Service;
using Shared.Client.Logic.IdentityProviders.Handler;
using Shared.Communication.Rest.Server.Factory;
using Shared.Debug;
using Shared.Http.Server;
using Shared.Utility;

using Stratus.WindowsClient.Resources;

using DisplayMessages = Shared.Client.Resources.DisplayMessages;

namespace Stratus.WindowsClient.External;

public class WindowsExternalAuthenticationHandler : ExternalAuthenticationHandler
{
    private readonly bool isMultiUserMode;
 
    public WindowsExternalAuthenticationHandler(bool isMultiUser)
    {
        this.isMultiUserMode = isMultiUser;
    }

    protected override HttpServer CreateHttpServer (ExternalProviderService service)
    {
        // Multi-user mode passes 0, which conventionally asks the OS for a free port, so servers
        // for several users need not share the fixed 29001.
        var httpPort = isMultiUserMode ? 0 : 29001;
        return RestServerFactory.CreateWwwFormRestServer(httpPort, service);
    }

    public override void OpenBrowserAndNavigate(string url, bool saml, bool remedy, Guid? liveAppInstance = null)
    {
        // Remedy requests skip the Edge-first attempt entirely; otherwise any nonzero registry
        // value enables it.
        if (!remedy && WindowsUtils.Registry.RegistryManager.ReadRegValueInt(RegistryQueries.RegistryApplicationSamlEdge) != 0)
        {
            if (OpenUrlInEdge(url, "--start-minimized"))
            {
                return;
            }

            Log.Warn("Failed to open URL with Edge browser. Trying to fallback to Default Browser.");
        }

        if (ProcessExecution.OpenUrl(url))
        {
            return;
        }

        Log.Warn("Failed to open URL with default browser. Trying to read default browser from registry.");

        var path = GetSystemDefaultBrowser();
        // An empty or null registry result skips this step and goes on to the Edge fallback.
        if(!string.IsNullOrEmpty(path) && ProcessExecution.OpenUrl(path, url))
        {
            Log.Info("Fallback to default browser from registry successful.");
            return;
        }

        Log.Warn("Failed to open URL with default browser. Trying to fallback to Edge browser.");
        // This last Edge attempt passes no extra arguments, unlike the minimized first attempt.
        if (OpenUrlInEdge(url))
        {
            Log.Info("Fallback to Edge browser successful.");
            return;
        }

        // Reached only after every browser attempt has failed.
        throw new ErrorMessageException(DisplayMessages.ProcessFailedToStart);
    }

    private static bool OpenUrlInEdge(string url, params string[] arguments)
    {
        // The registry location wins when present; only a null value falls back to the Program
        // Files (x86) path, and an empty string makes this return false.
        var path = WindowsUtils.Registry.RegistryManager.ReadRegValue(RegistryQueries.RegistryEdgeLocation) ??
                   Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "Microsoft", "Edge", "Application", "msedge.exe");
        return !string.IsNullOrEmpty(path) && ProcessExecution.OpenUrl(path, url, arguments);
    }

    /// <summary>
    /// Get the operating system's default browser exe path. 
    /// <br />The if the browser registry value ends with exe, it returns it as it is because it is a valid path.
    /// Other wise it retrieve the path for exe.
    /// For example: browser_registry_value = "C:\Users\User\AppData\Local\Microsoft\WindowsApps\msedge.exe --single-argument %1 "
    /// Return "C:\Users\User\AppData\Local\Microsoft\WindowsApps\msedge.exe"
    /// </summary>
    /// <returns></returns>
    private static string GetSystemDefaultBrowser()
    {
        RegistryKey key = null;
        try
        {
            var browser = WindowsUtils.Registry.RegistryManager.ReadRegValue(RegistryQueries.RegistryDefaultBrowser);
            const string commandSubKey = @"\shell\open\command";
            // Looks up the browser ID's shell\open\command key under HKEY_CLASSES_ROOT, read-only.
            key = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(browser + commandSubKey, false);

            // The key's default value is lowercased and its quotes removed before trimming.
            var path = key?.GetValue(null)?.ToString()?.ToLower().Replace("\"", "");

            if (path?.EndsWith("exe") == false)
            {
                // Cuts right after the last ".exe": for example, c:\app\b.exe" -url "%1 becomes
                // c:\app\b.exe -url %1 after quote removal, then c:\app\b.exe; a null path skips
                // this because the comparison with false fails.
                path = path[..(path.LastIndexOf(".exe", StringComparison.Ordinal) + 4)];
            }
            return path;
        }
        catch (Exception e)
        {
            // Any failure, such as a missing key or a registry access error, is logged and ends in
            // the null return below.
            Log.Warn("Failed to get system default browser: " + e.Message);
        }
        finally
        {
            // Runs on both the success and failure paths so the opened key is always closed.
            key?.Close();
        }

        return null;
    }
}
