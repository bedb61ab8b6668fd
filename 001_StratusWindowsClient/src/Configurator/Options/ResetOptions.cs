/*
 * Defines the "reset" verb, whose flags reset the stored configuration or the service. A derived
 * variant changes only the service flag's help text.
 */
using System.Collections.Generic;
using System.Linq;
using CommandLine;
using CommandLine.Text;

namespace Stratus.WindowsClient.Configurator.Options
{
    [Verb("reset", HelpText = "Reset options for service.")]
    public class ResetOptions : SharedOptions
    {
        [Option('c', "config", Required = false, Default = null, HelpText = "Reset current configuration for service")]
        public bool Configuration { get; set; }

        /// <summary>
        /// Virtual so that ResetPlapOptions can redeclare it with new help text under the same
        /// short and long names.
        /// </summary>
        [Option('s', "service", Required = false, Default = null, HelpText = "Reset service to make it reload configuration, reconnect etc.")]
        public virtual bool Service { get; set; }

        /// <summary>
        /// Help examples start from SharedOptions' empty list and add one example for each flag.
        /// </summary>
        [Usage]
        public static IEnumerable<Example> Examples
        {
            get
            {
                return new List<Example>(SharedOptions.Examples)
                {
                    new Example("Reset the configuration used for service", new ResetOptions
                    {
                        Configuration = true
                    }),
                    new Example("Reload the service", new ResetOptions
                    {
                        Service = true
                    })
                }.AsEnumerable<Example>();
            }
        }
    }

    /// <summary>
    /// Adds no flags. It declares the same verb name and overrides Service only to warn that a
    /// reset ends the connection and forces a new login.
    /// </summary>
    [Verb("reset", HelpText = "Reset options for service.")]
    public class ResetPlapOptions : ResetOptions
    {
        [Option('s', "service", Required = false, Default = null, HelpText = "Reset service to make it reload configuration. " 
            + "This will break the connection to the Collective and requires the user to log in again.")]
        public override bool Service { get; set; }
    }
}
