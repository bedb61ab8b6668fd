/*
 * One gateway from a relay: name, hostname and weight, each required at initialization and fixed
 * afterwards.
 */
namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class GatewayUpdate
    {
        public required string Name { get; init; }
        public required string Hostname { get; init; }
        public required int Weight { get; init; }

        public override string ToString() => $"[GatewayUpdate: Name '{Name}', Hostname '{Hostname}', Weight {Weight}]";
    }
}
