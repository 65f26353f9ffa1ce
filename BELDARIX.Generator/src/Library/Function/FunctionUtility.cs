using System.Globalization;

namespace BELDARIX.Generator.Library.Function;

public static class FunctionUtility
{
    /// <summary>
    /// Converts an argument to string, int or double in invariant culture. A value that does not
    /// convert throws.
    /// </summary>
    public static T ConvertTo<T>(string value)
    {
        return (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
    }
}
