/*
 * Adds the log level and profile flags that both set verbs share; SetOptions and SetPlapOptions
 * derive from it.
 */
using System.Collections.Generic;
using System.Linq;

using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Configurator.Options
{
    public class SharedSetOptions : SharedOptions
    {
        [Option('l', "loglevel", Required = false, Default = null, HelpText = "Specify loglevel (\"info\", \"debug\", \"trace\")")]
        public string LogLevel { get; set; }

        [Option('o', "profile", Required = false, Default = null, HelpText = "Set the profile link to use during sign-in.")]
        public string Profile { get; set; }

        /// <summary>
        /// Starts from the empty base list and adds two examples; SetOptions.Examples builds on
        /// this list rather than on SharedOptions'.
        /// </summary>
        [Usage]
        protected new static IEnumerable<Example> Examples
        {
            get
            {
                return new List<Example>(SharedOptions.Examples)
                {
                    new Example("Set client debug log level", new SharedSetOptions
                    {
                        LogLevel = "debug"
                    }),
                    new Example("Set profile link", new SharedSetOptions
                    {
                        Profile = "https://controllerurl.com"
                    })
                }.AsEnumerable<Example>();
            }
        }
    }
}
