/*
 * Defines the verb classes handed to the CommandLine parser; the parsed result is an instance of
 * whichever verb class matched. BaseClientOptions supplies the loglevel option and a usage
 * example. Derived verbs republish that example through their own static Examples, because static
 * members cannot be overridden. SharedServiceOptions adds the logging and pipe options shared by
 * the client and proxy verbs.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Options
{
    public class BaseClientOptions
    {
        /// <summary>
        /// LogLevel stays null when the flag is omitted, so the caller must handle the unset case.
        /// </summary>
        [Option('l', "loglevel", Required = false,
            Default = null, HelpText = "Specify loglevel (\"info\", \"debug\", \"trace\")")]
        public string LogLevel { get; set; }

        /// <summary>
        /// The parser's help builder looks for the static property marked [Usage]. Here it is
        /// protected, so the verbs below re-expose it as public.
        /// </summary>
        [Usage]
        protected static IEnumerable<Example> Examples => new List<Example>
        {
            new Example("Use debug log level", new BaseClientOptions
            {
                LogLevel = "debug"
            })
        };
    }

    [Verb("client", HelpText = "Run as standard client")]
    public class ClientOptions : SharedServiceOptions
    {
    }

    /// <summary>
    /// ConfiguratorOptions does not derive from BaseClientOptions, so the configurator verb accepts
    /// no loglevel option, and its usage list is empty.
    /// </summary>
    [Verb("configurator", HelpText = "Run client as headless configurator")]
    public class ConfiguratorOptions
    {
        [Usage]
        public static IEnumerable<Example> Examples => new List<Example>()
        {
        };
    }

    [Verb("headless", HelpText = "Run client as headless service (only use for Windows services)")]
    public class HeadlessOptions : BaseClientOptions
    {
        /// <summary>
        /// The keyword new hides the base static property instead of overriding it, while returning
        /// the same example list.
        /// </summary>
        [Usage]
        public static new IEnumerable<Example> Examples =>
            BaseClientOptions.Examples;
    }

    [Verb("plap", HelpText = "Run client as Windows SSO service (only use for Windows services)")]
    public class PlapOptions : BaseClientOptions
    {
        [Usage]
        public static new IEnumerable<Example> Examples =>
            BaseClientOptions.Examples;
    }

    /// <summary>
    /// Being hidden keeps this verb out of the help text. As a subclass of PlapOptions, it also
    /// matches any type check against PlapOptions.
    /// </summary>
    [Verb("--plap", HelpText = "Run client as Windows SSO service (only use for Windows services)", Hidden = true)]
    public class PlapBackwardCompatibilityOptions : PlapOptions
    {
    }

    [Verb("client", HelpText = "Run as proxy client")]
    public class ProxyOptions : SharedServiceOptions
    {
    }

    public class SharedServiceOptions : BaseClientOptions
    {
        /// <summary>
        /// File logging stays on unless -f is given, because the default is false.
        /// </summary>
        [Option('f', "nofilelogging", Required = false,
            Default = false, HelpText = "Client doesn't log to file")]
        public bool NoLogToFile { get; set; }

        [Option('c', "stdout", Required = false,
            Default = false, HelpText = "Client logs to stdout")]
        public bool LogToConsole { get; set; }

        [Option('u', "pipeargs", Required = false,
            Default = null, HelpText = "Define pipe name for UI and service communication")]
        public string UiPipeArgs { get; set; }

        /// <summary>
        /// Websocket has no Option attribute, so the parser never sets it. It stays false unless
        /// code assigns it.
        /// </summary>
        public bool Websocket { get; set; }

        [Usage]
        public static new IEnumerable<Example> Examples =>
            BaseClientOptions.Examples;
    }

    [Verb("updater", HelpText = "Run client as updater service (only use for Windows services)")]
    public class UpdaterOptions : BaseClientOptions
    {
        [Usage]
        public static new IEnumerable<Example> Examples =>
            BaseClientOptions.Examples;
    }

    /// <summary>
    /// UtilityOptions does not derive from SharedServiceOptions, so it declares -c/--stdout itself.
    /// </summary>
    [Verb("utility", HelpText = "Use for extra utility options", Hidden = true)]
    public class UtilityOptions : BaseClientOptions
    {
        [Option('w', "waitforwindows", Required = false,
            Default = false, HelpText = "Wait for Windows Tray to load and then return")]
        public bool WaitForWindows { get; set; }

        /// <summary>
        /// These process options stay null when not given, so callers can tell an absent option
        /// from a supplied value.
        /// </summary>
        [Option('o', "openprocess", Required = false,
            Default = null, HelpText = "Open process")]
        public string OpenProcess { get; set; }

        [Option('r', "rdp", Required = false,
            Default = null, HelpText = "Rdp Process for Windows")]
        public string Rdp { get; set; }

        [Option('s', "ssh", Required = false,
            Default = null, HelpText = "Ssh Process for Windows")]
        public string Ssh { get; set; }

        [Option('m', "smb", Required = false,
            Default = null, HelpText = "Smb Process for Windows")]
        public string Smb { get; set; }

        [Option('c', "stdout", Required = false,
            Default = false, HelpText = "Client logs to stdout")]
        public bool LogToConsole { get; set; }
    }
}
