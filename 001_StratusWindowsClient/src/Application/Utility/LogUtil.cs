/*
 * Reads a log level override from the registry, parsing it case-insensitively into LogLevel.
 */
using System;
using Shared.Debug;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Registry;
using Microsoft.Win32;

namespace Stratus.WindowsClient.Application.Utility
{
    public static class LogUtil
    {
        public static bool ReadLogLevelRegistry(out LogLevel parsedLogLevel)
        {
            var value = RegistryManager.ReadRegValue(RegistryQueries.RegistryLogLevel);
            if (!string.IsNullOrEmpty(value) && Enum.TryParse(value, true, out parsedLogLevel))
                return true;

            // Missing, empty or unparsable values give Info and return false, so callers keep
            // their own level.
            parsedLogLevel = LogLevel.Info;
            return false;
        }
    }
}
