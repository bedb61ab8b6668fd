/*
 * Parameterless callback signature invoked when deactivation happens.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void OnDeactivateDelegate();
