namespace Shared.Extensions;

public static class ExceptionExtensions
{
    /// <summary>
    /// The exception's message followed by those of its inner exceptions.
    /// </summary>
    public static string GetMessage(this Exception exception)
    {
        var messages = new List<string>();
        for (Exception? current = exception; current != null; current = current.InnerException)
        {
            messages.Add(current.Message);
        }

        return string.Join(" ---> ", messages);
    }
}
