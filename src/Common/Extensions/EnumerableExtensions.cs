namespace Shared.Extensions;

public static class EnumerableExtensions
{
    /// <summary>
    /// The values as ["a", "b"].
    /// </summary>
    public static string ToQuotedArrayString(this IEnumerable<string> values)
    {
        return "[" + string.Join(", ", (values ?? []).Select(value => $"\"{value}\"")) + "]";
    }
}
