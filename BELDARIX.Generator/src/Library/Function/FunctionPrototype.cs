namespace BELDARIX.Generator.Library.Function;

/// <summary>
/// A parameter of a function prototype. A null DefaultValue means the parameter has no default.
/// </summary>
public record PrototypeParameter(string Name, string? DefaultValue = null);

/// <summary>
/// The name of a function and its parameters, in the order that a workload writes them.
/// </summary>
public record FunctionPrototype(string Name, List<PrototypeParameter> Parameters);

public static class FunctionPrototypeDefinitions
{
    private static readonly Dictionary<string, FunctionPrototype> _prototypes = new[]
    {
        Define("datasample", "assetName"),
        Define("ds", "assetName"),
        Define("get", "variableName"),
        Define("set", "variableName", "variableValue"),
        Define("int", "min", "max"),
        Define("decimal", "min", "max"),
        Define("scalar", "statement"),
        Define("sql", "statement"),
        Define("sha1", "text"),
        Define("sha256", "text"),
        Define("length", "text"),
        Define("totitlecase", "text"),
        Define("toupper", "text"),
        Define("tolower", "text"),
        Define("urlencode", "text"),
        Define("urldecode", "text"),
        Define("left", "text", "length"),
        Define("right", "text", "length"),
        Define("substring", "text", "startIndex", "length"),
        Define("randomalpha", "length"),
        Define("randomstring", "length", "allowedCharacters"),
        Define("padleft", "text", "totalWidth", "paddingCharacter"),
        Define("padright", "text", "totalWidth", "paddingCharacter"),
        Define("sleep", "milliseconds"),
        Define("write", "text", "color"),
        new FunctionPrototype("date", [new("format", "yyyy-MM-dd")]),
        new FunctionPrototype("time", [new("format", "HH:mm:ss")]),
        Define("tickcount"),
        Define("guid"),
        Define("machinename"),
        Define("username"),
    }.ToDictionary(o => o.Name, StringComparer.OrdinalIgnoreCase);

    private static FunctionPrototype Define(string name, params string[] parameterNames)
    {
        return new FunctionPrototype(name, parameterNames.Select(o => new PrototypeParameter(o)).ToList());
    }

    /// <summary>
    /// Returns the prototype of a function, matched case-insensitively, or null for an unknown name.
    /// </summary>
    public static FunctionPrototype? Get(string name)
    {
        return _prototypes.GetValueOrDefault(name);
    }
}
