/*
 * Expands the ::function macros of a one-script workload into its statement, with names.txt
 * holding alice as the only asset, and checks both the results and the errors that faulty macros
 * throw.
 */
using System.Text.RegularExpressions;
using BELDARIX.Generator.Library;

namespace BELDARIX.Tests;

public class MacroTests
{
    private static string Generate(string script)
    {
        using var project = new TempProject()
            .Write("Workloads/w.sql", script)
            .Write("Assets/names.txt", "alice");
        project.Load();
        Assert.Empty(project.Errors);
        return project.Group.Units[0].GenerateStatement();
    }

    [Fact]
    public void NestedCallsAreExpandedFirstAndQuoted()
    {
        // Worked values: "a\"b, c" unquotes to the 6 characters a"b, c; padleft with no padding
        // character uses spaces; substring counts from 0, so 2 gives cde; the unquoted MAX(a, b)
        // stays whole, 9 characters.
        Assert.Equal("SELECT 6, 'hello', '  7', 'cde', 9",
            Generate("""SELECT ::length(::toupper("a\"b, c")), '::left("hello, world", 5)', '::padleft(7, 3)', '::substring(abcdef, 2, 3)', ::length(MAX(a, b))"""));
        Assert.Matches(new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}$"), Generate("::date ::time"));
    }

    [Fact]
    public void SetAndGetShareAValueAndSetDropsItsLineBreak()
    {
        Assert.Equal("SELECT 'alice', 'ALICE'", Generate("::set(name, ::ds(names))\nSELECT '::get(name)', '::toupper(::get(name))'"));
    }

    [Theory]
    [InlineData("::randomstring(3, \"\")", "Function [randomstring], allowedCharacters cannot be empty.")]
    [InlineData("SELECT ::int(5)", "Function [int], ")]
    [InlineData("SELECT 1\n::nope(1)", "Unknown function 'nope' on line 2.")]
    [InlineData("::ds(missing)", "Asset MISSING is not defined.")]
    public void FaultyMacroThrows(string script, string message)
    {
        // Only the message's start is compared, so the text after "Function [int], " is left open.
        Assert.StartsWith(message, Assert.Throws<SWGWorkloadException>(() => Generate(script)).Message);
    }
}
