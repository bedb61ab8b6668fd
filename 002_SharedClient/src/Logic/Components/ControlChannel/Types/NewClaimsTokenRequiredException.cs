/*
 * A TokenException saying a new claims token is needed, with its token id.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class NewClaimsTokenRequiredException(string message, Exception innerException, string tokenId) : TokenException(message, innerException, tokenId);
}
