using System.Collections.Concurrent;
using System.IO.Pipes;
using Shared.Base.Stream.Interfaces;
using Stratus.WindowsClient.WindowsUtils.Pipe;

namespace Evsatix.Tests;

/// <summary>
/// The program's named pipes, as its services serve them (PipeServerFactory) and their clients
/// read them (PipeCommunication).
/// </summary>
public class PipeTests
{
    [Fact]
    public async Task AHungUpPipeReportsItsDisconnectOnceAndTheServerServesTheNextClient()
    {
        var name = $"evsatix.test.{Guid.NewGuid():N}";
        using var opened = new BlockingCollection<ICommunication>();
        using var server = new PipeServerFactory(name, [PipeServerFactory.UserAccessRule], "test").Create(null, false);
        server.OnConnectionOpen += opened.Add;
        server.Start();

        // The server hangs up: the client's read of zero bytes ends its connection, reported once.
        using (var first = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await first.ConnectAsync(5000);
            var client = new PipeCommunication(new PipeClientCommunication(first));
            var disconnects = 0;
            client.OnDisconnected += () => disconnects++;
            Assert.True(opened.TryTake(out var served, 5000));
            served.Dispose();
            await Assert.ThrowsAsync<IOException>(client.ReadAsync);
            Assert.Equal(1, disconnects);
        }

        // The client hangs up and the server's write finds the pipe broken: the next client is
        // served all the same.
        ICommunication? hungUp;
        using (var second = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous))
        {
            await second.ConnectAsync(5000);
            Assert.True(opened.TryTake(out hungUp, 5000));
        }
        Assert.Throws<IOException>(() => hungUp!.Send([1]));

        using var third = new NamedPipeClientStream(".", name, PipeDirection.InOut, PipeOptions.Asynchronous);
        await third.ConnectAsync(5000);
        Assert.True(opened.TryTake(out _, 5000), "The server served no client after one hung up.");
    }
}
