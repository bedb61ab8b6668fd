// Stand-in for the SDP controller (HTTPS REST) that the Evsatix client talks to. It makes its CA
// (kept in the state folder) and a server certificate for 127.0.0.1, serves the operations of the
// client's ControllerCoreApi with the users, identity providers and sites of its data file, and
// prints one profile URL per identity provider, with the CA fingerprint, to paste into the
// client's setProvidedUrl.
//
//   EvsatixController [--port N] [--data controller.json] [--state folder]
//
// Port 0 (the default) lets the system pick one. The state folder defaults to
// $EVSATIX_CONTROLLER_DIR, else ~/.config/EvsatixHost/controller. Runs until SIGINT/SIGTERM.
using Evsatix.Stubs.Controller;

var port = 0;
var dataFile = Path.Combine(AppContext.BaseDirectory, "controller.json");
var stateFolder = Environment.GetEnvironmentVariable("EVSATIX_CONTROLLER_DIR") is { Length: > 0 } folder
    ? folder
    : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "EvsatixHost", "controller");

for (var i = 0; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--port" when i + 1 < args.Length:
            port = int.Parse(args[++i]);
            break;
        case "--data" when i + 1 < args.Length:
            dataFile = args[++i];
            break;
        case "--state" when i + 1 < args.Length:
            stateFolder = args[++i];
            break;
        default:
            Console.Error.WriteLine("usage: EvsatixController [--port N] [--data controller.json] [--state folder]");
            return 2;
    }
}

var data = ControllerData.Load(dataFile);
var certificates = ControllerCertificates.LoadOrCreate(stateFolder);

// The certificates of the users who log in with one, to import into the user's personal store;
// written before the controller announces itself.
var certificateFiles = new List<string>();
foreach (var user in data.Users.Where(u => data.FindProvider(u.Provider)?.Type == "certificate"))
{
    var file = Path.Combine(stateFolder, $"{user.Username}.pfx");
    File.WriteAllBytes(file, certificates.IssueUserCertificate(user.Username));
    certificateFiles.Add($"Certificate of '{user.Username}': {file}");
}

await using var server = new ControllerServer(data, certificates);
await server.StartAsync(port);

Console.WriteLine($"Controller on https://127.0.0.1:{server.Port}/, CA fingerprint {server.CaFingerprint}");
foreach (var provider in data.IdentityProviders)
{
    Console.WriteLine($"Profile URL ({provider.Type}): {server.ProfileUrl(provider.Name)}");
}

certificateFiles.ForEach(Console.WriteLine);

await server.WaitForShutdownAsync();
return 0;
