/*
 * Builds console output from a configuration response by splitting its results on their Success
 * flag into bulleted Success and Failure sections of response strings, each keeping result order.
 * A section is added only when it has items. When there are no results at all, a single Failure
 * section with a fixed message is returned instead.
 */
namespace Stratus.WindowsClient.Configurator.Print;

using System.Collections.Generic;
using System.Linq;
using Shared.Service.Configurator.Contracts;
using Shared.Debug;

using Stratus.WindowsClient.Configurator.Print;

/// <summary>
/// Converts a service <see cref="ConfigurationResponseContract"/> to a more readable output.
/// </summary>
static class ConfigurationContractPrint
{
    public static ConsoleOutput GetOutput(ConfigurationResponseContract contract)
    {
        Log.Debug($"Contract: {contract}");
        var sections = new List<ConsoleOutputSection>();

        // FindAll is called on Results directly, so a null Results list throws here.
        var successes = contract.Results
            .FindAll(resultContract => resultContract.Success)
            .Select(resultContract => resultContract.Response)
            .ToList();
        if (successes.Count > 0)
            sections.Add(SuccessSection(successes));

        var failures = contract.Results
            .FindAll(resultContract => !resultContract.Success)
            .Select(resultContract => resultContract.Response)
            .ToList();
        if (failures.Count > 0)
            sections.Add(FailureSection(failures));

        // For example, an empty Results list produces one Failure section holding the single "No
        // valid configuration option provided." item.
        if (successes.Count + failures.Count == 0)
        {
            Log.Info("No valid configuration option provided.");
            sections.Add(FailureSection(new List<string> { "No valid configuration option provided." }));
        }

        return new ConsoleOutput { Sections = sections };
    }

    private static ConsoleOutputSection SuccessSection(List<string> successes)
    {
        return new ConsoleOutputSection{ PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets, Name = "Success", Items = successes };
    }

    private static ConsoleOutputSection FailureSection(List<string> failures)
    {
        return new ConsoleOutputSection{ PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets, Name = "Failure", Items = failures };
    }
}
