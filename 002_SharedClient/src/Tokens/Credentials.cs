using System.Text;
using Shared.Cryptography;

namespace Shared.Client.Tokens;

/// <summary>
/// A user name and password for a credentials identity provider.
/// </summary>
public record Credentials(string Username, string Password)
{
    /// <summary>
    /// The password as bytes that can be wiped, for the login action to keep its own copy.
    /// </summary>
    public SecureBytes SecurePassword => new(Encoding.UTF8.GetBytes(Password ?? ""));

    public bool IsNullOrEmpty() => string.IsNullOrEmpty(Username) || string.IsNullOrEmpty(Password);

    /// <summary>
    /// Leaves the password out, so credentials can be logged.
    /// </summary>
    public override string ToString() => $"[Credentials: Username '{Username}']";
}
