using CommandLine;
using Shared.Client.Service.Logging;
using Shared.Debug;
using Stratus.WindowsClient.Application;
using Stratus.WindowsClient.Application.Interfaces;
using Stratus.WindowsClient.Options;
using Stratus.WindowsClient.Options.Parser;
#if PROXY_CLIENT
using ClientVerbOptions = Stratus.WindowsClient.Options.ProxyOptions;
#else
using ClientVerbOptions = Stratus.WindowsClient.Options.ClientOptions;
#endif

namespace Stratus.WindowsClient
{
    /// <summary>
    /// The start: picks the mode from the verb and runs its application through the fixed
    /// lifecycle; the exit code is the application's.
    /// </summary>
    public static class Program
    {
        public static async Task<int> Main(string[] args)
        {
            // The configurator has a verb grammar of its own, which the main parse would reject.
            if (args.Length > 0 && args[0] == "configurator")
            {
                return await Configurator.Configurator.RunAsync(args[1..]).ConfigureAwait(false);
            }

            // ClientOptions and ProxyOptions share the verb "client"; the build picks one of them
            // (-p:ProxyClient=true builds the proxy client).
            var parser = WindowsCommandLineParser.Parse<ClientVerbOptions, HeadlessOptions, PlapOptions,
                PlapBackwardCompatibilityOptions, UpdaterOptions, UtilityOptions, ConfiguratorOptions>(args, Console.Out);
            // PlapBackwardCompatibilityOptions derives from PlapOptions, so the PlapOptions branch
            // takes both forms.
            return await parser.MapResultAsync(
                (ClientVerbOptions o) => RunAsync(CreateClient(o), o.LogLevel),
                (HeadlessOptions o) => RunAsync(new HeadlessApplication(), o.LogLevel),
                (PlapOptions o) => RunAsync(new PlapApplication(), o.LogLevel),
                (PlapBackwardCompatibilityOptions o) => RunAsync(new PlapApplication(), o.LogLevel),
                (UpdaterOptions o) => RunAsync(new UpdaterApplication(), o.LogLevel),
                (UtilityOptions o) => RunAsync(new UtilityApplication(o), o.LogLevel),
                (ConfiguratorOptions _) => Configurator.Configurator.RunAsync([]),
                errors => Task.FromResult(errors.IsHelp() || errors.IsVersion() ? 0 : -1)).ConfigureAwait(false);
        }

#if PROXY_CLIENT
        private static IWindowsApplication CreateClient(ProxyOptions options) => new ProxyApplication(options);
#else
        private static IWindowsApplication CreateClient(ClientOptions options) => new WindowsApplication(options);
#endif

        private static async Task<int> RunAsync(IWindowsApplication application, string? logLevel)
        {
            try
            {
                return await RunLifecycleAsync(application, logLevel).ConfigureAwait(false);
            }
            catch (ApplicationException e)
            {
                // A mode refuses to run, e.g. a second client instance; it has logged why.
                Log.Info($"Ending: {e.Message}");
                return -1;
            }
        }

        private static async Task<int> RunLifecycleAsync(IWindowsApplication application, string? logLevel)
        {
            application.SetupLog(logLevel?.ToLogLevel() ?? LogLevel.Info);
            // Migration runs before the configuration reads the settings and before the update
            // check, so a new version does not install the update it came from.
            if (application.UpgradeRequired())
            {
                await application.MigrateAsync().ConfigureAwait(false);
            }

            var configuration = application.CreateConfiguration();
            var requirements = application.CheckRequirements(configuration);
            if (requirements != 0)
            {
                return requirements;
            }

            // True means an installer was started in place of this version.
            if (await application.CheckUpdateAvailableAsync(configuration.VersionUpdateLogic).ConfigureAwait(false))
            {
                return 0;
            }

            return await application.Start(configuration).ConfigureAwait(false);
        }
    }
}
