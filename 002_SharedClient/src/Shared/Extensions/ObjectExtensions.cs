namespace Shared.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// The name of the object's class, for logs.
    /// </summary>
    public static string PrintClassName(this object? value)
    {
        return value?.GetType().Name ?? "null";
    }
}
