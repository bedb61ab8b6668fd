/*
 * Callback for a finished file download; if cachedFile is omitted it is false.
 */
namespace Shared.Client.Logic.Components.AutoUpdate;

public delegate void FileDownloadCompleted(string filePath, bool forceUpdate, bool cachedFile = false);
