/*
 * Parameterless callback signature invoked when user input occurs.
 */
namespace Shared.Client.Logic.Components.Ui;

public delegate void OnUserInputDelegate();
