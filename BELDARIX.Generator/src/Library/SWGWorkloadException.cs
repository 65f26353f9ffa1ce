/*
 * Exception whose Message override is set directly, with settable Statement and FileName strings
 * for context.
 */
namespace BELDARIX.Generator.Library;

public class SWGWorkloadException: Exception
{
    public override string Message { get; }
    public string Statement { get; set; }
    public string FileName { get; set; }

    /// <param name="message">The error message</param>
    public SWGWorkloadException(string message)
    {
        // The base constructor never receives this message; only the overridden Message property
        // returns it.
        Message = message;
    }
}
