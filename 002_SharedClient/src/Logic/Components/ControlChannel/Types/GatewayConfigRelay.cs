/*
 * Holds a relayed gateway list as GatewayUpdate objects, copied from the contracts once at
 * construction. ToString joins each entry's own ToString for logging.
 */
using Shared.Client.Logic.Components.ControlChannel.Contracts;
using System.Linq;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class GatewayConfigRelay
    {
        public List<GatewayUpdate> Gateways { get; }

        public GatewayConfigRelay(IEnumerable<GatewayUpdateContract> gateways)
        {
            Gateways = gateways.Select(gateway => new GatewayUpdate() { Name = gateway.Name, Hostname = gateway.Hostname, Weight = gateway.Weight }).ToList();
        }

        public override string ToString() => "[GatewayConfigRelay: Gateways [" + string.Join(", ", Gateways) + "]]";
    }
}
