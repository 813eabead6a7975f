namespace Shared.Extensions;

public static class ObjectExtensions
{
    /// <summary>
    /// The class name of the object, or "null".
    /// </summary>
    public static string PrintClassName(this object obj)
    {
        return obj?.GetType().Name ?? "null";
    }
}
