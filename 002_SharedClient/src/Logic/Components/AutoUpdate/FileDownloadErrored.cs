/*
 * Callback that receives the exception from a failed file download.
 */
namespace Shared.Client.Logic.Components.AutoUpdate;

public delegate void FileDownloadErrored(System.Exception exception);
