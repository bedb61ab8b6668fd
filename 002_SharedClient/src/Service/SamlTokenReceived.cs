/*
 * Callback that is handed a SamlTokenContract when a token is received.
 */
namespace Shared.Client.Service;

public delegate void SamlTokenReceived(SamlTokenContract token);
