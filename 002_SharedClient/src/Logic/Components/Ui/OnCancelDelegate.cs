/*
 * Parameterless callback signature invoked when a cancel happens.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void OnCancelDelegate();
