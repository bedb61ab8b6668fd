/*
 * Base for every configurator verb: a configurator log level flag, a JSON output flag, and an
 * empty example list that derived verbs extend.
 */
using System.Collections.Generic;
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Configurator.Options
{
    public class SharedOptions
    {
        [Usage]
        protected static IEnumerable<Example> Examples => new List<Example>();

        [Option("configuratorloglevel", Required = false, Default = null, HelpText = "Specify configurator loglevel (\"info\", \"debug\", \"trace\")")]
        public string ConfiguratorLogLevel { get; set; }

        [Option('j', "json", Required = false, Default = false, HelpText = "Information returned is in JSON format and no 'Press any key to continue' prompt.")]
        public bool Json { get; set; }
    }
}
