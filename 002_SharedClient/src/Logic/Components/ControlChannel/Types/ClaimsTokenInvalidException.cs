/*
 * A TokenException raised for an invalid claims token, carrying its token id.
 */
using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    public class ClaimsTokenInvalidException(string message, Exception innerException, string tokenId) : TokenException(message, innerException, tokenId);
}
