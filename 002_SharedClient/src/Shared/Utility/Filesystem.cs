namespace Shared.Utility;

/// <summary>
/// File and folder helpers shared by the applications.
/// </summary>
public static class Filesystem
{
    public static void CreateDirectory(string path)
    {
        Directory.CreateDirectory(path);
    }
}
