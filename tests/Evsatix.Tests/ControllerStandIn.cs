using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace Evsatix.Tests;

/// <summary>
/// The controller stand-in (stubs/Controller) as a child process on a port the system picks, with
/// its data written by the test and its CA kept in a folder of the test's own.
/// </summary>
public sealed partial class ControllerStandIn : IAsyncDisposable
{
    /// <summary>
    /// Only StartAsync creates this process, and only DisposeAsync ends and releases it.
    /// </summary>
    private readonly Process _process;

    /// <summary>
    /// Private, so an instance exists only once the first line has been read and parsed.
    /// </summary>
    private ControllerStandIn(Process process, int port, string caFingerprint, string stateFolder)
    {
        _process = process;
        Port = port;
        CaFingerprint = caFingerprint;
        StateFolder = stateFolder;
    }

    public int Port { get; }

    public string CaFingerprint { get; }

    /// <summary>
    /// Where the stand-in keeps its CA and the certificates of its certificate users.
    /// </summary>
    public string StateFolder { get; }

    public string ProfileUrl(string provider) =>
        $"https://127.0.0.1:{Port}/?fingerprint={CaFingerprint}&provider={Uri.EscapeDataString(provider)}";

    /// <summary>
    /// Blocks for up to 30 seconds while it waits for the first line, then returns an already
    /// completed task. A null data object means DefaultData.
    /// </summary>
    public static Task<ControllerStandIn> StartAsync(string stateFolder, object? data = null)
    {
        Directory.CreateDirectory(stateFolder);
        var dataFile = Path.Combine(stateFolder, "controller.json");
        // Overwrites any controller.json from an earlier start in the same folder. The anonymous
        // object's property names are serialized exactly as written, so the camelCase names in the
        // data sets are the keys in the file.
        File.WriteAllText(dataFile, JsonSerializer.Serialize(data ?? DefaultData));
        // Single throws unless exactly one metadata entry with this key is on the test assembly.
        var path = typeof(ControllerStandIn).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
            .Single(attribute => attribute.Key == "ControllerStandIn").Value!;
        // Both streams are redirected so that the first line can be read and an early exit's error
        // text can go into the exception.
        var startInfo = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        // ArgumentList passes each entry as one argument, so folders with spaces stay whole.
        foreach (var argument in new[] { path, "--data", dataFile, "--state", stateFolder })
        {
            startInfo.ArgumentList.Add(argument);
        }

        var process = Process.Start(startInfo)!;
        try
        {
            // The first line names the port and the CA fingerprint.
            var line = process.StandardOutput.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult()
                       ?? throw new InvalidOperationException("The controller stand-in ended: " + process.StandardError.ReadToEnd());
            var match = FirstLine().Match(line);
            Assert.True(match.Success, line);
            // The rest of both streams is read and discarded, so the child does not block on a
            // full pipe. These tasks are never awaited.
            _ = process.StandardOutput.ReadToEndAsync();
            _ = process.StandardError.ReadToEndAsync();
            return Task.FromResult(new ControllerStandIn(process, int.Parse(match.Groups[1].Value), match.Groups[2].Value, stateFolder));
        }
        catch
        {
            // The 30-second timeout, a non-matching first line or an early exit all end here: the
            // child and its descendants are killed before the error propagates.
            process.Kill(true);
            process.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A new object on each read, with three providers, one of each type, and one local user
    /// entitled to the one site.
    /// </summary>
    public static object DefaultData => new
    {
        apiVersions = new[] { 1 },
        identityProviders = new object[]
        {
            new { id = "11111111-1111-1111-1111-111111111111", name = "local", type = "credentials" },
            new { id = "22222222-2222-2222-2222-222222222222", name = "web", type = "saml" },
            new { id = "33333333-3333-3333-3333-333333333333", name = "smartcard", type = "certificate" },
        },
        users = new object[]
        {
            new { username = "alice", password = "alice-password", provider = "local", sites = new[] { "office" } },
        },
        sites = new object[]
        {
            new
            {
                name = "office", id = "44444444-4444-4444-4444-444444444444",
                gateways = new[] { new { name = "office-gw1", host = "127.0.0.1", vpnProtocol = "dtls", weight = 100 } },
                routes = new[] { "10.10.0.0/16" },
            },
        },
    };

    /// <summary>
    /// One user, bob (local credentials), entitled to one site, office, with one gateway.
    /// </summary>
    public static object BobAtTheOffice => new
    {
        apiVersions = new[] { 1 },
        identityProviders = new object[] { new { id = "11111111-1111-1111-1111-111111111111", name = "local", type = "credentials" } },
        users = new object[] { new { username = "bob", password = "bob-password", provider = "local", sites = new[] { "office" } } },
        sites = new object[]
        {
            new { name = "office", id = "44444444-4444-4444-4444-444444444444", gateways = new[] { new { name = "office-gw1", host = "127.0.0.1", vpnProtocol = "dtls", weight = 100 } } },
        },
    };

    public async ValueTask DisposeAsync()
    {
        if (!_process.HasExited)
        {
            _process.Kill(true);
            await _process.WaitForExitAsync();
        }

        _process.Dispose();
    }

    /// <summary>
    /// Anchored to the whole line. The port must be decimal digits and the fingerprint lowercase
    /// hex, so any extra text or an uppercase fingerprint fails the assertion in StartAsync.
    /// </summary>
    [GeneratedRegex(@"^Controller on https://127\.0\.0\.1:(\d+)/, CA fingerprint ([0-9a-f]+)$")]
    private static partial Regex FirstLine();
}
