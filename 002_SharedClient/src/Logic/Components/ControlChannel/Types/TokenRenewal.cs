namespace Shared.Client.Logic.Components.ControlChannel.Types
{
    /// <summary>
    /// The gateway announces that a token will run out in TimeLeft seconds and should be renewed.
    /// </summary>
    public class TokenRenewal
    {
        public string TokenId { get; }
        public int TimeLeft { get; }

        public TokenRenewal(string tokenId, int timeLeft)
        {
            TokenId = tokenId;
            TimeLeft = timeLeft;
        }

        public override string ToString() => $"[TokenRenewal: TokenId '{TokenId}', TimeLeft {TimeLeft}]";
    }
}
