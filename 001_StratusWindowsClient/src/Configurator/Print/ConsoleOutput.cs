/*
 * Plain data holders for printable output: named sections of string items, each printed raw unless
 * Bullets is set.
 */
namespace Stratus.WindowsClient.Configurator.Print;

using System.Collections.Generic;
class ConsoleOutput
{
    public List<ConsoleOutputSection> Sections { get; set; }
}

class ConsoleOutputSection
{
    public enum SectionPrintMode
    {
        Bullets,
        Raw
    }
    public SectionPrintMode PrintMode { get; set; } = SectionPrintMode.Raw;
    public string Name { get; set; }
    public List<string> Items { get; set; }

}
