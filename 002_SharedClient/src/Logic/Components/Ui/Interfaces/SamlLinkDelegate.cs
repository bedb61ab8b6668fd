namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Asks the interface to open a SAML login page; the instance names the interface that started
/// the login, or is null for any.
/// </summary>
public delegate void SamlLinkDelegate(string url, Guid? instance);
