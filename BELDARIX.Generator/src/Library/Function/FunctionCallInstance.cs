namespace BELDARIX.Generator.Library.Function;

public record NamedParam(string Name, string Value);

public record OrdinalParam(string Value);

/// <summary>
/// One call of a function in a workload. The raw arguments are taken in order as the prototype's
/// parameters; arguments beyond the prototype's are kept only as ordinals.
/// </summary>
public class FunctionCallInstance
{
    public string Name => Prototype.Name;
    public FunctionPrototype Prototype { get; }
    public FunctionParameters Parameters { get; }

    public FunctionCallInstance(FunctionPrototype prototype, List<string> args, int line)
    {
        Prototype = prototype;
        Parameters = new FunctionParameters(this);

        for (int i = 0; i < args.Count; i++)
        {
            Parameters.Ordinals.Add(new OrdinalParam(args[i]));
            if (i < prototype.Parameters.Count)
            {
                Parameters.Named.Add(new NamedParam(prototype.Parameters[i].Name, args[i]));
            }
        }
    }
}
