namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway announces that a token was revoked and stops working in TimeLeft seconds.
    /// </summary>
    public class TokenRevocation
    {
        public string TokenId { get; }
        public string Reason { get; }
        public int TimeLeft { get; }

        public TokenRevocation(string tokenId, string reason, int timeLeft)
        {
            TokenId = tokenId;
            Reason = reason;
            TimeLeft = timeLeft;
        }

        public override string ToString() => $"[TokenRevocation: TokenId '{TokenId}', Reason '{Reason}', TimeLeft {TimeLeft}]";
    }
}
