// Stand-in for the Evsatix UI program: connects to the client's UI pipe, sends the JSON-RPC calls
// given on the command line one after the other, and prints every line the client sends (replies
// and notifications) until the last reply has come and the client has been quiet for a while.
//
//   EvsatixUi [--plap] [--quiet-ms N] <pipe name suffix> "<method> [json params]" ...
//   EvsatixUi --plap --pipeArgs=<pipe name suffix> ["<method> [json params]" ...]
//
// The pipe is evsatix.ui.<suffix> (evsatix.plap.ui.<suffix> with --plap); the pre-logon service
// starts the UI with the suffix in --pipeArgs, as the UI takes it. Params are a JSON
// array or object; "wait <ms>" in place of a call prints what arrives for that long (the UI waiting
// for the user). Exit code: 0 when every call got a result, 1 when one got an error, 2 when the
// connection could not be made or was lost.
using System.IO.Pipes;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

var arguments = args.ToList();
var plap = arguments.Remove("--plap");
var quietMs = 1000;
var quietIndex = arguments.IndexOf("--quiet-ms");
if (quietIndex >= 0)
{
    quietMs = int.Parse(arguments[quietIndex + 1]);
    arguments.RemoveRange(quietIndex, 2);
}

// The suffix as the pre-logon service hands it on.
var pipeArgs = arguments.FindIndex(argument => argument.StartsWith("--pipeArgs=", StringComparison.OrdinalIgnoreCase));
if (pipeArgs >= 0)
{
    var suffix = arguments[pipeArgs]["--pipeArgs=".Length..];
    arguments.RemoveAt(pipeArgs);
    arguments.Insert(0, suffix);
}

if (arguments.Count < 1)
{
    Console.Error.WriteLine("usage: EvsatixUi [--plap] [--quiet-ms N] <pipe name suffix> \"<method> [json params]\" ...");
    Console.Error.WriteLine("       EvsatixUi --plap --pipeArgs=<pipe name suffix> [\"<method> [json params]\" ...]");
    return 2;
}

var pipeName = (plap ? "evsatix.plap.ui." : "evsatix.ui.") + arguments[0];
using var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous);
try
{
    pipe.Connect(10000);
}
catch (Exception e)
{
    Console.Error.WriteLine($"Could not connect to '{pipeName}': {e.Message}");
    return 2;
}

var reader = new StreamReader(pipe, new UTF8Encoding(false));
var writer = new StreamWriter(pipe, new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
var failed = false;
var id = 0;
Task<string?>? pendingRead = null;

foreach (var call in arguments.Skip(1))
{
    var space = call.IndexOf(' ');
    var method = space < 0 ? call : call[..space];
    if (method == "wait")
    {
        var until = DateTime.UtcNow.AddMilliseconds(int.Parse(call[(space + 1)..]));
        while (DateTime.UtcNow < until)
        {
            pendingRead ??= reader.ReadLineAsync();
            if (await Task.WhenAny(pendingRead, Task.Delay(until - DateTime.UtcNow)) != pendingRead)
            {
                break;
            }

            var waited = await pendingRead;
            pendingRead = null;
            if (waited is null)
            {
                Console.Error.WriteLine("The client closed the connection.");
                return 2;
            }

            Console.WriteLine("< " + waited);
        }

        continue;
    }

    var request = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = ++id, ["method"] = method };
    if (space >= 0)
    {
        request["params"] = JsonNode.Parse(call[(space + 1)..]);
    }

    Console.WriteLine("> " + request.ToJsonString());
    await writer.WriteLineAsync(request.ToJsonString());

    // Lines are printed as they come until the reply to this call arrives.
    while (true)
    {
        var line = await (pendingRead ?? reader.ReadLineAsync());
        pendingRead = null;
        if (line is null)
        {
            Console.Error.WriteLine("The client closed the connection.");
            return 2;
        }

        Console.WriteLine("< " + line);
        var message = JsonNode.Parse(line);
        if (message?["id"]?.GetValueKind() == JsonValueKind.Number && message["id"]!.GetValue<int>() == id &&
            message["method"] is null)
        {
            failed |= message["error"] is not null;
            break;
        }
    }
}

// Notifications that follow the last reply are printed until the client is quiet.
while (true)
{
    pendingRead ??= reader.ReadLineAsync();
    if (await Task.WhenAny(pendingRead, Task.Delay(quietMs)) != pendingRead)
    {
        break;
    }

    var line = await pendingRead;
    pendingRead = null;
    if (line is null)
    {
        break;
    }

    Console.WriteLine("< " + line);
}

return failed ? 1 : 0;
