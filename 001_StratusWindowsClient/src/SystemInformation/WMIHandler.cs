using System;
using System.Linq;
using System.Management;
using Shared.Debug;

namespace Stratus.WindowsClient.SystemInformation;

/// <summary>
/// Reads single values from Windows Management Instrumentation.
/// </summary>
public static class WMIHandler
{
    /// <summary>
    /// The property of the first instance of the class, as text; null when there is none or WMI
    /// cannot be queried.
    /// </summary>
    public static string? GetWMIInfo(string wmiClass, string property)
    {
        try
        {
            using var searcher = new ManagementObjectSearcher($"SELECT {property} FROM {wmiClass}");
            using var results = searcher.Get();
            return results.Cast<ManagementBaseObject>()
                .Select(instance => instance[property]?.ToString())
                .FirstOrDefault();
        }
        catch (Exception e)
        {
            Log.Warn($"Could not read '{property}' of '{wmiClass}' from WMI: '{e.Message}'.");
            return null;
        }
    }
}
