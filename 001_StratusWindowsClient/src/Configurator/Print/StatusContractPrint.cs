/*
 * Turns a status response into console sections in a fixed order: connection status, errors, one
 * section per site, then extra information. Only the status section is always present; each other
 * section appears only when its data exists.
 */
using Shared.Client.Logic.Components.Sites.Types;
using Shared.Debug;
using Shared.Service.Configurator.Contracts;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Print
{
    internal static class StatusContractPrint
    {
        public static ConsoleOutput GetOutput(StatusResponseContract responseContract)
        {
            Log.Debug($"Contract: {responseContract}");
            var sections = new List<ConsoleOutputSection> { ConnectionStatusSection(responseContract.Status) };

            // The ?. operator makes a null list compare as false, so both null and empty lists
            // skip the section.
            if (responseContract.Errors?.Count > 0)
            {
                sections.Add(BulletListSection("Errors", responseContract.Errors));
            }

            if (responseContract.SiteDetails != null)
            {
                sections.AddRange(responseContract.SiteDetails.Select(siteDetail => SiteDetailsSection(siteDetail)));
            }

            if (responseContract.ExtraInformation?.Count > 0)
            {
                sections.Add(BulletListSection("Extra Information", responseContract.ExtraInformation));
            }

            return new ConsoleOutput
            {
                Sections = sections,
            };
        }

        /// <summary>
        /// Leaves PrintMode at the enum's default value, so ContractPrinter prints the status in
        /// whatever mode that value selects.
        /// </summary>
        private static ConsoleOutputSection ConnectionStatusSection(string status)
        {
            return new ConsoleOutputSection
            {
                Name = "Status",
                Items = new List<string> { status },
            };
        }

        private static ConsoleOutputSection BulletListSection(string name, List<string> items)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = name,
                Items = items
            };
        }

        /// <summary>
        /// Site "A" with Connected true, gateway "gw1" and entitlements x and y gives "Connected:
        /// True", "Gateway: gw1" and "Entitlements: x, y". Null entitlements leave "Entitlements: "
        /// with nothing after it.
        /// </summary>
        private static ConsoleOutputSection SiteDetailsSection(SiteDetails site)
        {
            return new ConsoleOutputSection
            {
                PrintMode = ConsoleOutputSection.SectionPrintMode.Bullets,
                Name = "Site: " + site.Name,
                Items = new List<string>
                {
                    $"Connected: {site.Connected}",
                    "Gateway: " + site.Gateway,
                    "Entitlements: " + string.Join(", ", site.Entitlements ?? new List<string>())
                }
            };
        }
    }
}
