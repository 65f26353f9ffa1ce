/*
 * Expands '::' macros in workload markup into text. ExecuteMethod finds each macro with MacroRegex
 * and first expands any macros inside its argument text by calling itself one level deeper. It
 * then parses the call with FunctionParser and runs it through ExecuteFunction, which dispatches
 * on the lower-cased function name. Nested results are wrapped in quotes with backslashes and
 * quotes escaped, and FunctionParser.ParseRawArguments removes that escaping. One variables
 * dictionary is shared through the whole expansion, so a set earlier in the markup is visible to a
 * later get.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Data.SqlClient;
using BELDARIX.Engine;

namespace BELDARIX.Generator.Library.Function;

public static partial class FunctionImplementation
{
    /// <summary>
    /// A macro is '::' not preceded by a word character or ']'. It is followed either by an
    /// identifier with a balanced, possibly nested, parenthesised argument list, tracked by the BR
    /// balancing group, or by a bare name that may also contain hyphens. So '::left(::guid, 8)'
    /// matches as one macro, while 'a::b' and ']::b' match nothing.
    /// </summary>
    [GeneratedRegex(@"(?<![\w\]])::(?:[a-zA-Z_][a-zA-Z0-9_]*\s*\(((?<BR>\()|(?<-BR>\))|(?>[^()]+))*\)|[a-zA-Z_][\w-]*)", RegexOptions.IgnoreCase)]
    private static partial Regex MacroRegex();

    /// <summary>
    /// Returns the markup with every macro replaced by its result, and returns markup with no
    /// macros unchanged. depth is zero at the top level and above zero for argument text, which
    /// decides whether results are quoted.
    /// </summary>
    public static string ExecuteMethod(WorkloadUnit workloadUnit, string markup, Dictionary<string, string>? variables = null, CancellationToken cancellationToken = default, int depth = 0)
    {
        if (variables == null)
        {
            // Falling back to the unit's own dictionary lets set and get persist across calls on
            // the same unit unless a caller passes its own dictionary.
            variables = workloadUnit.Variables;
        }

        MatchCollection matches = MacroRegex().Matches(markup);
        if (matches.Count == 0)
            return markup;

        StringBuilder resultBuilder = new(markup.Length);
        int lastCopyIndex = 0;

        foreach (Match match in matches)
        {
            // Copy the literal text before this macro match.
            resultBuilder.Append(markup, lastCopyIndex, match.Index - lastCopyIndex);
            lastCopyIndex = match.Index + match.Length;

            // Strips the two-character '::' prefix and expands the rest recursively, so inner
            // macros run before the outer call is parsed. For example, 'left(::guid, 8)' becomes
            // left("<guid>", 8) before parsing.
            string funcText = ExecuteMethod(workloadUnit, match.Value[2..], variables, cancellationToken, depth + 1);
            // Gives the one-based line of the macro within the markup passed to this call, counted
            // as newlines before it plus one. In a nested call the line is relative to the
            // argument text.
            int fileLine = markup.AsSpan(0, match.Index).Count('\n') + 1;
            FunctionCallInstance functionCallInfo = FunctionParser.ParseFunctionCallInfo(workloadUnit, funcText, fileLine);

            string result = ExecuteFunction(workloadUnit, functionCallInfo, variables, cancellationToken, out bool trimNewLine);
            // Side-effect-only functions (set, sleep, write) also swallow one following CRLF or
            // LF, so a statement on its own line leaves no blank line.
            if (trimNewLine)
            {
                if (string.CompareOrdinal(markup, lastCopyIndex, "\r\n", 0, 2) == 0)
                    lastCopyIndex += 2;
                else if (lastCopyIndex < markup.Length && markup[lastCopyIndex] == '\n')
                    lastCopyIndex++;
            }

            // If this is a nested macro, wrap it in quotes.
            // Backslash and double quote characters inside those quotes are escaped with a backslash.
            if (depth > 0)
                resultBuilder.Append('"').Append(result.Replace("\\", @"\\").Replace("\"", @"\""")).Append('"');
            else
                resultBuilder.Append(result);
        }

        // Copy the remaining literal text after the last macro match.
        resultBuilder.Append(markup, lastCopyIndex, markup.Length - lastCopyIndex);
        return resultBuilder.ToString();
    }

    private static string ExecuteFunction(WorkloadUnit workloadUnit, FunctionCallInstance function, Dictionary<string, string> variables, CancellationToken cancellationToken, out bool trimTrailingNewLine)
    {
        trimTrailingNewLine = false;
        // Names match case-insensitively, and an unmatched name falls through to the exception
        // after the switch.
        switch (function.Name.ToLowerInvariant())
        {
            case "datasample":
            case "ds":
                {
                    // Looks the asset up in upper case whatever case was written, then picks one
                    // line uniformly at random. A missing or empty asset throws with the
                    // workload's file name.
                    string name = function.Parameters.Get<string>("assetName").ToUpper();
                    if (!workloadUnit.WorkloadSet.DataSamples.TryGetValue(name, out string[]? lines))
                        throw new SWGWorkloadException("Asset " + name + " is not defined.") { FileName = workloadUnit.FileName };
                    if (lines.Length == 0)
                        throw new SWGWorkloadException("Asset " + name + " does not contain any lines.") { FileName = workloadUnit.FileName };
                    return lines[Singletons.Rand.Next(0, lines.Length)];
                }
            case "get":
                {
                    string variableName = function.Parameters.Get<string>("variableName");
                    // An undefined variable yields an empty string rather than an error.
                    if (variables.TryGetValue(variableName, out var variableValue))
                        return variableValue;
                    return string.Empty;
                }
            case "int":
                {
                    int min = function.Parameters.Get<int>("min");
                    int max = function.Parameters.Get<int>("max");
                    // Swaps reversed bounds, so int(10, 1) behaves like int(1, 10).
                    if (max < min)
                        (min, max) = (max, min);
                    // Both bounds are inclusive. The exclusive upper bound max + 1 is computed as
                    // a long, so it cannot overflow when max is int.MaxValue.
                    long randVal = min == max ? min : Singletons.Rand.NextInt64(min, max + 1L);
                    return randVal.ToString(CultureInfo.InvariantCulture);
                }
            case "scalar":
                // Prefixes SELECT, so scalar(1 + 1) runs 'SELECT 1 + 1', whereas sql runs its
                // statement exactly as given.
                return ExecuteScalarStatement(workloadUnit, "SELECT " + function.Parameters.Get<string>("statement"));
            case "set":
                {
                    string variableName = function.Parameters.Get<string>("variableName");
                    string variableValue = function.Parameters.Get<string>("variableValue");
                    variables[variableName] = variableValue;

                    trimTrailingNewLine = true;
                    return string.Empty;
                }
            case "sha1":
                // Hashes the UTF-8 bytes and returns upper-case hex: 40 characters for SHA-1, 64
                // for SHA-256.
                return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(function.Parameters.Get<string>("text"))));
            case "sha256":
                return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(function.Parameters.Get<string>("text"))));
            case "sql":
                return ExecuteScalarStatement(workloadUnit, function.Parameters.Get<string>("statement"));
            case "tickcount":
                return Environment.TickCount64.ToString(CultureInfo.InvariantCulture);
            case "date":
            case "time":
                return DateTime.Now.ToString(function.Parameters.Get<string>("format"), CultureInfo.InvariantCulture);
            case "decimal":
                {
                    double min = function.Parameters.Get<double>("min");
                    double max = function.Parameters.Get<double>("max");
                    if (max < min)
                        (min, max) = (max, min);
                    // NextDouble lies in [0, 1), so the result lies in [min, max). With min 1, max
                    // 3 and a draw of 0.25 the value is 1.5, printed as '1.5' with at most four
                    // decimals.
                    double randVal = Singletons.Rand.NextDouble() * (max - min) + min;
                    return randVal.ToString("0.####", CultureInfo.InvariantCulture);
                }
            case "guid":
                return Guid.NewGuid().ToString();
            case "left":
                {
                    string text = function.Parameters.Get<string>("text");
                    // Clamps the length to the text, so left('abc', 5) returns 'abc' and a
                    // negative length returns an empty string.
                    int length = Math.Clamp(function.Parameters.Get<int>("length"), 0, text.Length);
                    return text[..length];
                }
            case "length":
                {
                    int length = function.Parameters.Get<string>("text").Length;
                    return length.ToString(CultureInfo.InvariantCulture);
                }
            case "randomalpha":
                {
                    int length = Math.Max(0, function.Parameters.Get<int>("length"));
                    char[] chars = new char[length];
                    for (int i = 0; i < length; i++)
                    {
                        int value = Singletons.Rand.Next(0, 52);
                        // Each draw is 0 to 51: values below 26 map to 'A'-'Z' and the rest to
                        // 'a'-'z'.
                        chars[i] = value < 26 ? (char)('A' + value) : (char)('a' + (value - 26));
                    }
                    return new string(chars);
                }
            case "randomstring":
                {
                    int length = Math.Max(0, function.Parameters.Get<int>("length"));
                    string allowedCharacters = function.Parameters.Get<string>("allowedCharacters");
                    if (allowedCharacters.Length == 0)
                        throw new SWGWorkloadException("Function [" + function.Name + "], allowedCharacters cannot be empty.");
                    char[] chars = new char[length];
                    for (int i = 0; i < length; i++)
                    {
                        chars[i] = allowedCharacters[Singletons.Rand.Next(0, allowedCharacters.Length)];
                    }
                    return new string(chars);
                }
            case "machinename":
                return Environment.MachineName;
            case "padleft":
                // Pads to totalWidth with the paddingCharacter argument or a space, and returns
                // text that is already at least that wide unchanged.
                return function.Parameters.Get<string>("text").PadLeft(function.Parameters.Get<int>("totalWidth"), PaddingCharacter(function));
            case "padright":
                return function.Parameters.Get<string>("text").PadRight(function.Parameters.Get<int>("totalWidth"), PaddingCharacter(function));
            case "right":
                {
                    string text = function.Parameters.Get<string>("text");
                    int length = Math.Clamp(function.Parameters.Get<int>("length"), 0, text.Length);
                    // Because the length is clamped, a length of zero gives text[^0..], which is
                    // empty.
                    return text[^length..];
                }
            case "sleep":
                {
                    int milliseconds = function.Parameters.Get<int>("milliseconds");
                    workloadUnit.Sleep(milliseconds, cancellationToken);
                    trimTrailingNewLine = true;
                    return string.Empty;
                }
            case "substring":
                {
                    string text = function.Parameters.Get<string>("text");
                    int startIndex = Math.Clamp(function.Parameters.Get<int>("startIndex"), 0, text.Length);
                    // Clamps startIndex to the text and length to what remains after it, so
                    // substring('hello', 3, 10) returns 'lo' instead of throwing.
                    int length = Math.Clamp(function.Parameters.Get<int>("length"), 0, text.Length - startIndex);
                    return text.Substring(startIndex, length);
                }
            case "totitlecase":
                // The case conversions here follow the current culture, unlike the invariant
                // formatting used for numbers.
                return CultureInfo.CurrentCulture.TextInfo.ToTitleCase(function.Parameters.Get<string>("text"));
            case "toupper":
                return function.Parameters.Get<string>("text").ToUpper();
            case "tolower":
                return function.Parameters.Get<string>("text").ToLower();
            case "urlencode":
                return System.Web.HttpUtility.UrlEncode(function.Parameters.Get<string>("text"));
            case "urldecode":
                return System.Web.HttpUtility.UrlDecode(function.Parameters.Get<string>("text"));
            case "username":
                return Environment.UserName;
            case "write":
                {
                    string text = function.Parameters.Get<string>("text");
                    string colorName = function.Parameters.Get<string>("color");
                    // Sends the text to the workload set's status event with a colour looked up by
                    // name, and adds nothing to the output.
                    workloadUnit.WorkloadSet.InvokeStatusEvent(text, System.Drawing.Color.FromName(colorName));
                    trimTrailingNewLine = true;
                    return string.Empty;
                }
        }

        throw new SWGWorkloadException("The function '" + function.Name + "' has no implementation.");
    }

    private static char PaddingCharacter(FunctionCallInstance function)
    {
        string character = function.Parameters.Get<string>("paddingCharacter");
        // Uses only the first character of the argument and falls back to a space when the
        // argument is empty.
        return character.Length > 0 ? character[0] : ' ';
    }

    /// <summary>
    /// Each call opens its own connection from the executor and disposes it once the scalar result
    /// has been read.
    /// </summary>
    private static string ExecuteScalarStatement(WorkloadUnit workloadUnit, string statement)
    {
        using SqlConnection connection = workloadUnit.Executor.GetConnection();
        connection.Open();
        return workloadUnit.Executor.ExecuteScalar(connection, statement);
    }
}
