namespace WindowsShared.CommandLine
{
    /// <summary>
    /// How a command line parse ended, from its first error.
    /// </summary>
    public enum WindowsParsedResult
    {
        Success,
        NoVerb,
        VersionRequested,
        Error
    }
}
