/*
 * Shows the stored service configuration as one bulleted section named Current Config.
 */
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Print
{
    internal static class StoredConfigurationContractPrint
    {
        public static ConsoleOutput GetOutput(StoredConfigurationContract contract)
        {
            Log.Debug($"Contract: {contract}");
            return new ConsoleOutput
            {
                Sections = new List<ConsoleOutputSection>
                {
                    new ConsoleOutputSection
                    {
                        // Each config entry adds its Response text as one bullet, in list order.
                        // Configs must not be null, because Select throws on a null source.
                        PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                        Name = "Current Config",
                        Items = contract.Configs.Select(informationContract => informationContract.Response).ToList()
                    }
                }
            };
        }
    }
}
