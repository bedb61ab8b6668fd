// Stand-in for the Windows user profile's roaming application-data folder (%APPDATA%), which Windows
// makes with every user's profile, so that the program's settings (user.config) and logs always have
// a folder. Its Linux counterpart ($XDG_CONFIG_HOME, default ~/.config) may be missing, and .NET then
// gives no application-data path at all; it is made when the program loads, where the user may.
using System.Runtime.CompilerServices;

namespace Stratus.WindowsClient
{
    internal static class UserProfile
    {
        [ModuleInitializer]
        internal static void CreateApplicationDataFolder()
        {
            try
            {
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create);
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException)
            {
                // A user without a home of their own keeps no settings, as before.
            }
        }
    }
}
