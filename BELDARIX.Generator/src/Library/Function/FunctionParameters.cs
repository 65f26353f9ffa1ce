/*
 * Reads a function call's named arguments by name, case-insensitively, and converts the text
 * through FunctionUtility.ConvertTo. Any failure is rethrown as an SWGWorkloadException that names
 * the function.
 */
namespace BELDARIX.Generator.Library.Function;

public class FunctionParameters(FunctionCallInstance owner)
{
    private FunctionCallInstance _owner = owner;
    public List<OrdinalParam> Ordinals { get; set; } = [];
    public List<NamedParam> Named { get; private set; } = [];

    public T Get<T>(string name)
    {
        try
        {
            string? value = Named.Where(o => o.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault()?.Value;
            if (value == null)
            {
                // If no named argument matches, the prototype's default is used, or an empty
                // string if it has none. First throws if the prototype has no parameter of that
                // name, and the catch below reports that error.
                PrototypeParameter? paramProto = _owner.Prototype.Parameters.Where(o => o.Name.ToLower() == name.ToLower()).First();
                return FunctionUtility.ConvertTo<T>(paramProto.DefaultValue ?? string.Empty);
            }
            return FunctionUtility.ConvertTo<T>(value);
        }
        catch (Exception ex)
        {
            throw new SWGWorkloadException("Function [" + _owner.Name + "], " + ex.Message);
        }
    }

    public T Get<T>(string name, T defaultValue)
    {
        try
        {
            string? value = Named.Where(o => o.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase)).FirstOrDefault()?.Value;
            // Unlike the overload above, a missing argument returns the caller's default without
            // consulting the prototype.
            if (value == null)
                return defaultValue;

            return FunctionUtility.ConvertTo<T>(value);
        }
        catch (Exception ex)
        {
            throw new SWGWorkloadException("Function [" + _owner.Name + "], " + ex.Message);
        }
    }

    public List<T>? GetList<T>(string name)
    {
        try
        {
            IEnumerable<NamedParam> param = Named.Where(o => o.Name.Equals(name, StringComparison.CurrentCultureIgnoreCase));
            // Returns every argument with that name, in order and converted, and an empty list if
            // none match.
            return param?.Select(o => FunctionUtility.ConvertTo<T>(o.Value))?.ToList();
        }
        catch (Exception ex)
        {
            throw new SWGWorkloadException("Function [" + _owner.Name + "], " + ex.Message);
        }
    }
}
