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

    public static void RemoveFileIfExists(string? path)
    {
        if (!string.IsNullOrEmpty(path) && File.Exists(path))
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// Deletes the files and folders inside the folder and keeps the folder; a missing folder is
    /// left alone.
    /// </summary>
    public static void RemoveFilesInFolder(string path)
    {
        var folder = new DirectoryInfo(path);
        if (!folder.Exists)
        {
            return;
        }

        foreach (var file in folder.GetFiles())
        {
            file.Delete();
        }

        foreach (var subFolder in folder.GetDirectories())
        {
            subFolder.Delete(true);
        }
    }

    /// <summary>
    /// Deletes the folder and its content; true when it is gone. Errors are thrown only when
    /// throwOnError is set.
    /// </summary>
    public static bool RemoveFolder(string path, bool throwOnError = false)
    {
        try
        {
            if (Directory.Exists(path))
            {
                Directory.Delete(path, true);
            }

            return true;
        }
        catch (Exception) when (!throwOnError)
        {
            return false;
        }
    }

    /// <summary>
    /// Copies the file and checks that the copy has the expected size; false on any failure.
    /// </summary>
    public static bool CopyAndVerifySize(string source, string destination, long expectedSize)
    {
        try
        {
            File.Copy(source, destination, true);
            return new FileInfo(destination).Length == expectedSize;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// The folder whose name is the highest version (as 6.8.1.0); null when no name is a version.
    /// </summary>
    public static DirectoryInfo? GetMaxVersionInDirs(DirectoryInfo[] directories)
    {
        DirectoryInfo? newest = null;
        System.Version? newestVersion = null;
        foreach (var directory in directories)
        {
            if (System.Version.TryParse(directory.Name, out var version) &&
                (newestVersion == null || version > newestVersion))
            {
                newest = directory;
                newestVersion = version;
            }
        }

        return newest;
    }

    /// <summary>
    /// Copies the folder's files and subfolders into the destination, which is created when
    /// missing; files already there are overwritten.
    /// </summary>
    public static void CopyFiles(string source, string destination)
    {
        var sourceFolder = new DirectoryInfo(source);
        Directory.CreateDirectory(destination);
        foreach (var file in sourceFolder.GetFiles())
        {
            file.CopyTo(Path.Combine(destination, file.Name), true);
        }

        foreach (var subFolder in sourceFolder.GetDirectories())
        {
            CopyFiles(subFolder.FullName, Path.Combine(destination, subFolder.Name));
        }
    }

    /// <summary>
    /// True when the path is a symbolic link or junction; with includeParents, also when one of
    /// the folders above it is.
    /// </summary>
    public static bool IsLink(this string path, bool includeParents)
    {
        for (var info = new DirectoryInfo(path); info != null; info = includeParents ? info.Parent : null)
        {
            if (info.Exists && (info.LinkTarget != null || info.Attributes.HasFlag(FileAttributes.ReparsePoint)))
            {
                return true;
            }
        }

        return false;
    }
}
