/*
 * Writes a ConsoleOutput to the console. It prints one blank line first, then each section's
 * upper-cased heading in brackets followed by its items. A blank line separates sections, with
 * none after the last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Stratus.WindowsClient.Configurator.Print
{
    internal static class ContractPrinter
    {
        public static void Print(ConsoleOutput consoleOutput)
        {
            PrintHeadingMargin();
            // Last() throws when Sections is empty, so callers must supply at least one section.
            // The loop compares references: sections A and B print blank, [  A  ], A's items,
            // blank, [  B  ], B's items.
            ConsoleOutputSection lastSection = consoleOutput.Sections.Last();

            foreach (ConsoleOutputSection configuratorSection in consoleOutput.Sections)
            {
                PrintHeading(configuratorSection.Name);
                PrintSections(configuratorSection.Items, configuratorSection.PrintMode);
                if (configuratorSection != lastSection)
                    PrintHeadingMargin();
            }
        }

        private static void PrintHeading(string name)
        {
            PrintLine("[  " + name.ToUpper() + "  ]");
        }

        private static void PrintSections(IEnumerable<string> sectionItems, ConsoleOutputSection.SectionPrintMode printMode)
        {
            foreach (string item in sectionItems)
                PrintBullet(item, printMode);
        }

        private static void PrintBullet(string line, ConsoleOutputSection.SectionPrintMode printMode)
        {
            // Bullets puts "- " before each item, so a null item prints as "- ". Raw and any other
            // mode print the item unchanged, with null turned into an empty line.
            switch (printMode)
            {
                case ConsoleOutputSection.SectionPrintMode.Bullets:
                    PrintLine("- " + line);
                    break;
                case ConsoleOutputSection.SectionPrintMode.Raw:
                default:
                    PrintLine(line ?? "");
                    break;
            }
        }

        private static void PrintHeadingMargin()
        {
            PrintLine("");
        }

        private static void PrintLine(string output)
        {
            Console.WriteLine(output);
        }
    }
}
