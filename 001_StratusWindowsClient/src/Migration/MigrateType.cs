namespace Stratus.WindowsClient.Migration
{
    /// <summary>
    /// Which settings a migration runs for: the user's application settings or the service's
    /// system settings.
    /// </summary>
    public enum MigrateType
    {
        Application,
        System
    }
}
