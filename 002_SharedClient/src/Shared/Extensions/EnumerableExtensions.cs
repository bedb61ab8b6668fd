namespace Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// The items as one text, comma separated, for logs.
    /// </summary>
    public static string ToArrayString<T>(this IEnumerable<T>? items)
    {
        return items == null ? "" : string.Join(", ", items);
    }

    /// <summary>
    /// A copy of the list without the item.
    /// </summary>
    public static IReadOnlyList<string> RemoveIfPresent(this IReadOnlyList<string> items, string item)
    {
        return items.Where(existing => existing != item).ToList();
    }

    /// <summary>
    /// A copy of the list with the item added at the end, unless it is already there.
    /// </summary>
    public static IReadOnlyList<string> AddIfNotPresent(this IReadOnlyList<string> items, string item)
    {
        var copy = items.ToList();
        if (!copy.Contains(item))
        {
            copy.Add(item);
        }

        return copy;
    }
}
