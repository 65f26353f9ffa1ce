/*
 * Turns call text such as left("abc", 2) into a FunctionCallInstance. ParseFunctionCallInfo splits
 * off the name and the parenthesised argument list, ParseRawArguments splits the list into raw
 * argument strings, and the name is resolved against FunctionPrototypeDefinitions. Errors are
 * raised as SWGWorkloadException with the line number supplied by the caller.
 */
using System.Text;
using System.Text.RegularExpressions;
using BELDARIX.Engine;

namespace BELDARIX.Generator.Library.Function;

public static class FunctionParser
{
    /// <summary>
    /// Expects text that begins with '(' and whose matching ')' is its last character, and throws
    /// on anything after it. Commas split arguments only at parenthesis depth zero, so nested calls
    /// keep their brackets inside one argument. For example, ("a,b", f(1, 2)) yields 'a,b' and
    /// 'f(1, 2)', and () yields one empty argument.
    /// </summary>
    public static List<string> ParseRawArguments(WorkloadUnit workloadUnit, string paramString, int fileLine)
    {
        List<string> result = [];
        int position = 0;
        StringBuilder buffer = new();

        if (paramString[position++] != '(')
            throw new SWGWorkloadException($"Expected '(' on line {fileLine}.");

        int parenDepth = 0;
        while (true)
        {
            if (position == paramString.Length)
                throw new SWGWorkloadException($"Expected ')' on line {fileLine}.");

            if (paramString[position] == '(')
            {
                parenDepth++;
                buffer.Append(paramString[position++]);
            }
            else if (paramString[position] == ')')
            {
                if (parenDepth == 0)
                {
                    position++;
                    if (position != paramString.Length)
                        throw new SWGWorkloadException($"Expected end of statement on line {fileLine}.");

                    result.Add(buffer.ToString());
                    buffer.Clear();
                    break;
                }

                buffer.Append(paramString[position++]);
                parenDepth--;
            }
            else if (paramString[position] == '"')
            {
                // Inside quotes, commas and parentheses are literal and the quotes themselves are
                // dropped. An escaped quote or backslash becomes one character, but any other
                // escaped character keeps its backslash, so backslash-n stays two characters. This
                // undoes the quoting ExecuteMethod applies to nested results.
                position++;
                bool isEscaping = false;
                while (true)
                {
                    if (position == paramString.Length)
                        throw new SWGWorkloadException($"Expected end of string on line {fileLine}.");

                    if (isEscaping)
                    {
                        if (paramString[position] != '"' && paramString[position] != '\\')
                            buffer.Append('\\');
                        buffer.Append(paramString[position]);
                        isEscaping = false;
                    }
                    else if (paramString[position] == '\\')
                    {
                        isEscaping = true;
                    }
                    else
                    {
                        if (paramString[position] == '"')
                        {
                            position++;
                            break;
                        }
                        buffer.Append(paramString[position]);
                    }

                    position++;
                }

                // Skip any whitespaces after the string argument
                while (position < paramString.Length && char.IsWhiteSpace(paramString[position]))
                    position++;
            }
            else if (paramString[position] == ',' && parenDepth == 0)
            {
                // Whitespace after a comma, and after a closing quote, is skipped, but whitespace
                // before a comma in an unquoted argument is kept. So (1 , 2) yields '1 ' and '2'.
                position++;
                while (position < paramString.Length && char.IsWhiteSpace(paramString[position]))
                    position++;

                result.Add(buffer.ToString());
                buffer.Clear();
            }
            else
            {
                buffer.Append(paramString[position]);
                position++;
            }
        }
        return result;
    }

    public static FunctionCallInstance ParseFunctionCallInfo(WorkloadUnit workloadUnit, string callText, int fileLine)
    {
        List<string> args = [];

        string fnName;
        // The name is the trimmed text before the first '('. When there is none, the whole trimmed
        // text is the name, as for a bare macro like guid.
        int fnNameEndIndex = callText.IndexOf('(');
        if (fnNameEndIndex > 0)
        {
            fnName = callText[..fnNameEndIndex].Trim();
        }
        else
        {
            fnName = callText.Trim();
        }

        // This greedy, single-line pattern captures from the first '(' to the last ')', across
        // line breaks.
        Regex regex = new(@"\(.+\)", RegexOptions.Singleline);
        MatchCollection matches = regex.Matches(callText);
        if (matches.Count > 0)
        {
            // ReSharper disable once StringLiteralTypo
            string argsText = matches[0].ToString().Trim();
            args = ParseRawArguments(workloadUnit, argsText, fileLine);
        }

        // Unknown names throw here, with the line number.
        var proto = FunctionPrototypeDefinitions.Get(fnName) ?? throw new SWGWorkloadException($"Unknown function '{fnName}' on line {fileLine}.");

        return new FunctionCallInstance(
            prototype: proto,
            args: args,
            line: fileLine
        );
    }
}
