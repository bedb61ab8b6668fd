using Shared.Client.Logic.Components.Ui.Types;

namespace Shared.Client.Logic.Components.Ui.Interfaces;

/// <summary>
/// Signals a logout; removeCredentials tells whether stored credentials go too.
/// </summary>
public delegate void LogoutDelegate(bool removeCredentials, ErrorMessage errorMessage);
