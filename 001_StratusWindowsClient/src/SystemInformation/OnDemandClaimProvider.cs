/*
 * Answers device-claim checks from the local Windows machine: whether a named service is running,
 * the display names of installed services, and whether a registry key exists or what value it
 * holds. Service failures become false or an empty list instead of exceptions. Both registry calls
 * parse the path into a RegistryQuery.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using Shared.Base.Types;
using Shared.Client.DeviceClaims.Implementations;
using Stratus.WindowsClient.WindowsUtils.Registry;
using RegistryQuery = Stratus.WindowsClient.WindowsUtils.Registry.RegistryQuery;

namespace Stratus.WindowsClient.SystemInformation;

public class OnDemandClaimProvider : DefaultOnDemandClaimProvider
{
    public override bool ServiceRunning(string serviceName)
    {
        try
        {
            using var sc = new ServiceController(serviceName);
            // Reading Status on a service name that does not exist throws
            // InvalidOperationException, which is reported as not running.
            return sc.Status == ServiceControllerStatus.Running;
        }
        catch (InvalidOperationException)
        {
            return false;
        }
    }

    public override ComparableList ServiceList()
    {
        try
        {
            return new ComparableList(ServiceController.GetServices().Select(service => service.DisplayName).ToList());
        }
        catch (Win32Exception)
        {
            return new ComparableList(new List<string>());
        }
    }

    public override bool RegExists(string path)
    {
        // The 64-bit view stops a 32-bit process from being redirected to the WOW6432Node copy of
        // the key.
        return RegistryManager.RegKeyExists(new RegistryQuery(path), Microsoft.Win32.RegistryView.Registry64);
    }

    public override string RegQuery(string path)
    {
        return RegistryManager.ReadRegValue(new RegistryQuery(path), Microsoft.Win32.RegistryView.Registry64);
    }
}
