namespace Shared.Base.Types;

/// <summary>
/// A list of strings that equals another when both hold the same strings in the same order, so a
/// changed value can be told from an unchanged one.
/// </summary>
public class ComparableList : List<string>, IEquatable<ComparableList>
{
    public ComparableList(List<string> items) : base(items)
    {
    }

    public bool Equals(ComparableList? other)
    {
        return other is not null && this.SequenceEqual(other);
    }

    public override bool Equals(object? obj)
    {
        return Equals(obj as ComparableList);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();
        foreach (var item in this)
        {
            hash.Add(item);
        }

        return hash.ToHashCode();
    }

    public override string ToString()
    {
        return string.Join(", ", this);
    }
}
