/*
 * Runs a command-line tool that configures a background service over a named pipe. A registry flag
 * is read when the type initializes; it picks both the set of verbs to parse and the pipe service
 * name that ServiceContext uses. RunAsync parses the arguments into a get, set or reset verb and
 * sets up logging from the shared options. It then runs the matching handler, which sends one
 * request through ServiceContext and turns the returned contract into ConsoleOutput.
 * ProcessCommand prints that result as JSON or as formatted sections and maps it to an exit code,
 * and any exception raised during parsing or handling becomes -1.
 */
using CommandLine;

using Shared.Client.Service.Logging;
using Shared.Debug;
using Shared.Extensions;
using Shared.Service.Configurator.Contracts;
using Shared.Utility.Json;

using Stratus.WindowsClient.Application.Utility;
using Stratus.WindowsClient.Configurator.Options;
using Stratus.WindowsClient.Configurator.Print;
using Stratus.WindowsClient.Options.Parser;
using Stratus.WindowsClient.Resources;
using Stratus.WindowsClient.WindowsUtils.Pipe;

using WindowsShared.CommandLine;

namespace Stratus.WindowsClient.Configurator;

internal static class Configurator
{
    /// <summary>
    /// Static initializers run in textual order, so IsPlap must stay above ServiceContext; if the
    /// two were swapped, CreateServiceContext would read the default false and always pick the
    /// non-plap pipe name.
    /// </summary>
    private static readonly bool IsPlap = CheckPlap();
    private static readonly ServiceContext ServiceContext = CreateServiceContext();

    private static bool CheckPlap()
    {
        // Only the exact string "1" counts as set; any other value, including null, yields false.
        return WindowsUtils.Registry.RegistryManager.ReadRegValue(RegistryQueries.RegistryIsPlap) == "1";
    }

    private static ServiceContext CreateServiceContext()
    {
        // The pipe service name follows the same flag that picks the verb set in RunAsync, so the
        // options parsed and the service contacted always match.
        var clientFactory = new PipeClientFactory(IsPlap ? "evsatix.plap.service" : "evsatix.headless.service", 5);
        return new ServiceContext(clientFactory);
    }

    private static void ParseDebugLogging(SharedOptions options)
    {
        Log.Logger = new FileLog(ProgramPaths.GetLogsPath(),"configurator");
        // Precedence is registry over command line over the Info default: for example, a
        // command-line level of Debug with a registry level of Warn ends as Warn.
        Log.Level = options.ConfiguratorLogLevel?.ToLogLevel() ?? LogLevel.Info;

        if (LogUtil.ReadLogLevelRegistry(out var logLevel))
        {
            Log.Level = logLevel;
        }

        Log.Info($"Application Version: {Shared.Utility.Version.ApplicationVersion.Current().Version}");
    }

    public static async Task<int> RunAsync(string[] args)
    {
        try
        {
            if (IsPlap)
            {
                // In plap mode the set verb is rebuilt as a SetOptions that carries only Profile,
                // LogLevel and Json, so the credential and certificate fields reach the contract
                // as null.
                var parsed = WindowsCommandLineParser.Parse<GetOptions, SetPlapOptions, ResetPlapOptions>(args);
                // WithParsed only fires when parsing succeeded with a SharedOptions verb, so on a
                // parse error logging is never set up and the last lambda returns -1.
                parsed.InnerParsed.WithParsed<SharedOptions>(ParseDebugLogging);
                return await parsed.MapResultAsync(
                    opts => RunGetOptionsAsync(opts),
                    opts => RunSetOptionsAsync(new SetOptions {Profile = opts.Profile, LogLevel = opts.LogLevel, Json = opts.Json}),
                    opts => RunResetOptionsAsync(opts),
                    _ => Task.FromResult(-1)).ConfigureAwait(false);
            }

            var parsedResult = WindowsCommandLineParser.Parse<GetOptions, SetOptions, ResetOptions>(args);
            parsedResult.InnerParsed.WithParsed<SharedOptions>(ParseDebugLogging);
            return await parsedResult.MapResultAsync(
                opts => RunGetOptionsAsync(opts),
                opts => RunSetOptionsAsync(opts),
                opts => RunResetOptionsAsync(opts),
                _ => Task.FromResult(-1)).ConfigureAwait(false);
        }
        catch (UnauthorizedAccessException e)
        {
            Log.Error($"Could not complete request: '{e.Message}'");
            // FetchContractAsync rethrows inner exceptions, so an UnauthorizedAccessException
            // wrapped by the RPC layer still lands in this branch.
            Console.Error.WriteLine("Access Denied: The requested action requires elevated privileges.");
            return -1;
        }
        catch (Exception e)
        {
            Log.Error($"Could not complete request: '{e.Message}'");
            Console.Error.WriteLine($"Error occurred while processing the request: {e.Message}");
            return -1;
        }
    }

    private static async Task<int> RunSetOptionsAsync(SetOptions options)
    {
        var contract = new ConfigurationContract
        {
            ProfileLink = options.Profile,
            Password = options.Password,
            Username = options.Username,
            AuthenticationCertificatePath = options.AuthenticationCertificatePath,
            AuthenticationCertificatePassword = options.AuthenticationCertificatePassword,
            LocalComputerCertificateName = options.LocalComputerCertificateName,
            LogLevel = options.LogLevel,
        };

        // An empty contract returns -1 without contacting the service or printing anything.
        if (contract.IsEmpty)
        {
            return -1;
        }

        var result = await ServiceContext.SendConfigurationAsync(contract).ConfigureAwait(false);
        var output = ConfigurationContractPrint.GetOutput(result);
        return ProcessCommand(result, output, options);
    }

    private static async Task<int> RunGetOptionsAsync(GetOptions options)
    {
        // Flags are checked in the order Status, Configuration, Details, so only the first one set
        // runs; with none set, result and output stay null and ProcessCommand throws, which
        // RunAsync reports as -1.
        object result = null;
        ConsoleOutput output = null;
        if (options.Status)
        {
            result = await ServiceContext.GetStatusAsync().ConfigureAwait(false);
            output = StatusContractPrint.GetOutput((StatusResponseContract) result);
        }
        else if (options.Configuration)
        {
            result = await ServiceContext.GetConfigAsync().ConfigureAwait(false);
            output = StoredConfigurationContractPrint.GetOutput((StoredConfigurationContract) result);
        }
        else if(options.Details)
        {
            result = await ServiceContext.GetDetailsAsync().ConfigureAwait(false);
            // Details reuses the status printer because GetDetailsAsync returns the same
            // StatusResponseContract, only requested with ShowDetails.
            output = StatusContractPrint.GetOutput((StatusResponseContract) result);
        }

        return ProcessCommand(result, output, options);
    }

    private static async Task<int> RunResetOptionsAsync(ResetOptions options)
    {
        object result = null;
        ConsoleOutput output = null;
        // As with get, no flag set leaves both values null, and ProcessCommand then throws.
        if (options.Configuration)
        {
            result = await ServiceContext.RemoveConfigAsync().ConfigureAwait(false);
            output = GenericContractPrint.GetOutput((GenericContract) result);

        }
        else if (options.Service)
        {
            result = await ServiceContext.RequestReloadAsync().ConfigureAwait(false);
            output = GenericContractPrint.GetOutput((GenericContract) result);
        }

        return ProcessCommand(result, output, options);
    }

    private static int ProcessCommand(object command, ConsoleOutput console, SharedOptions options)
    {
        // API error message will be returned by the service
        if (command is not { })
        {
            // Reached when no verb flag chose a request or the service returned null; RunAsync
            // catches this and exits with -1.
            throw new Exception("Invalid command received. Run the command with --help for more information");
        }

        if (console is null)
        {
            throw new Exception("Command could not be processed");
        }

        Log.Info("Printing result..");
        // The JSON branch prints the raw contract rather than the sections, but the exit code is
        // still taken from the sections: 78 if a section named Error exists or a section named
        // Errors has items, otherwise 0, so an empty Errors section still gives 0.
        if (options.Json)
        {
            Console.WriteLine(Serializer.ToJson(command, Serializer.IndentedJson));
        }
        else
        {
            ContractPrinter.Print(console);
        }

        // Return error code if error section is found
        return console.Sections.Exists(output => output.Name == "Error" || (output.Name == "Errors" && output.Items.Count > 0)) ? 78 : 0;
    }
}
