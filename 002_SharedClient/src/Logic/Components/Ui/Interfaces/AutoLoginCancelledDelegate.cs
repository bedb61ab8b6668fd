/*
 * Parameterless callback signature raised when auto-login is cancelled.
 */
namespace Shared.Client.Logic.Components.Ui.Interfaces;

public delegate void AutoLoginCancelledDelegate();
