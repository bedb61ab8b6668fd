/*
 * Turns a generic success or failure contract into one bulleted section named Success or Failure.
 */
using System.Collections.Generic;
using Shared.Service.Configurator.Contracts;
using Shared.Debug;

namespace Stratus.WindowsClient.Configurator.Print
{
    internal static class GenericContractPrint
    {
        public static ConsoleOutput GetOutput(GenericContract contract)
        {
            Log.Debug($"Contract: {contract}");
            // On failure the error text is appended; for example, Error "timeout" gives "Operation
            // failed. timeout".
            string generalOperationInfo = contract.Success ? "Operation completed successfully." : $"Operation failed. {contract.Error}";

            var items = new List<string> { generalOperationInfo };
            // A null or empty message adds no second bullet.
            if (!string.IsNullOrEmpty(contract.Message))
            {
                items.Add(contract.Message);
            }

            return new ConsoleOutput
            {
                Sections = new List<ConsoleOutputSection>
                {
                    new ConsoleOutputSection
                    {
                        PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                        Name = contract.Success ? "Success" : "Failure",
                        Items = items
                    }
                }
            };
        }
    }
}
