// Stands in for src/SettingsManagement/SecureStorage.cs while that file is out of the build (see
// the Compile Remove list); the client issue brings it in and deletes this file with the item
// that includes it.
namespace Stratus.WindowsClient.SettingsManagement;

public class SecureStorage
{
}
