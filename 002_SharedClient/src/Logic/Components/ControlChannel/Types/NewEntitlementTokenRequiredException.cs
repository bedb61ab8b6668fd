/*
 * A TokenException saying a new entitlement token is needed; the constructor forwards message,
 * cause and token id to the base.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class NewEntitlementTokenRequiredException : TokenException
    {
        public NewEntitlementTokenRequiredException(string message, Exception innerException, string tokenId)
            : base(message, innerException, tokenId)
        { }
    }
}
