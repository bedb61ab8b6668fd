/*
 * Parameterless callback signature invoked when activation happens.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void OnActivateDelegate();
