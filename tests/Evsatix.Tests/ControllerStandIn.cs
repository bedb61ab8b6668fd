using System.Text.Json;
using Evsatix.Stubs.Controller;

namespace Evsatix.Tests;

/// <summary>
/// The controller stand-in run inside the test on a port the system picks, with its data written
/// by the test and its CA kept in a folder of the test's own.
/// </summary>
public sealed class ControllerStandIn : IAsyncDisposable
{
    private readonly ControllerServer _server;
    private readonly ControllerCertificates _certificates;

    private ControllerStandIn(ControllerServer server, ControllerCertificates certificates)
    {
        _server = server;
        _certificates = certificates;
    }

    /// <summary>
    /// A certificate of the stand-in's CA for the user, with its key, as PKCS#12.
    /// </summary>
    public byte[] IssueUserCertificate(string username) => _certificates.IssueUserCertificate(username);

    public int Port => _server.Port;

    public string CaFingerprint => _server.CaFingerprint;

    public string ProfileUrl(string provider) => _server.ProfileUrl(provider);

    public static async Task<ControllerStandIn> StartAsync(string stateFolder, object? data = null)
    {
        Directory.CreateDirectory(stateFolder);
        var dataFile = Path.Combine(stateFolder, "controller.json");
        File.WriteAllText(dataFile, JsonSerializer.Serialize(data ?? DefaultData));
        var certificates = ControllerCertificates.LoadOrCreate(stateFolder);
        var server = new ControllerServer(ControllerData.Load(dataFile), certificates);
        await server.StartAsync(0);
        return new ControllerStandIn(server, certificates);
    }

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

    public ValueTask DisposeAsync() => _server.DisposeAsync();
}
