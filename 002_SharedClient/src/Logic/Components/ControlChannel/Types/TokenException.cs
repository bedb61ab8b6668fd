using System;

namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// A failure that concerns one token, named by its id.
    /// </summary>
    public class TokenException : Exception
    {
        public string TokenId { get; }

        public TokenException(string message, Exception innerException, string tokenId) : base(message, innerException)
        {
            TokenId = tokenId;
        }
    }
}
