/*
 * Defines the "get" verb of the configurator command line, parsed by the CommandLine library. Its
 * three flags choose which service information is shown.
 */
using System.Collections.Generic;
using System.Linq;

using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Configurator.Options
{
    [Verb("get", HelpText = "Retrieve information about the running service.")]
    public class GetOptions : SharedOptions
    {
        [Option('s', "status", Required = false, Default = null, HelpText = "Display status information such as 'connected', errors etc.")]
        public bool Status { get; set; }

        [Option('c', "config", Required = false, Default = null, HelpText = "Display the current configuration used for the service.")]
        public bool Configuration { get; set; }

        [Option('d', "details", Required = false, Default = null, HelpText = "Display details about all sites, connected gateways and entitlements.")]
        public bool Details { get; set; }

        /// <summary>
        /// Feeds the library's help output. It starts from SharedOptions' empty list and adds two
        /// entries, so help shows the status example, then the config example. The details flag has
        /// no example.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples
        {
            get
            {
                return new List<Example>(SharedOptions.Examples)
                {
                    new Example("Get the current status ('connected', 'idle' etc.) for service", new GetOptions
                    {
                        Status = true
                    }),
                    new Example("Get the current configuration used for service", new GetOptions
                    {
                        Configuration = true
                    })
                }.AsEnumerable<Example>();
            }
        }
    }
}
