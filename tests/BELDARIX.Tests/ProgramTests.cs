/*
 * Runs the built program in its own process: no argument exits 1 and prints the syntax to standard
 * output, and a project without a Workloads folder exits 2 with the message on standard error.
 */
namespace BELDARIX.Tests;

public class ProgramTests
{
    [Fact]
    public void NoArgumentPrintsTheSyntaxAndExits1()
    {
        var (exitCode, output, _) = TempProject.RunProgram(null);

        Assert.Equal(1, exitCode);
        Assert.Contains("Syntax: BELDARIX.CmdLine.exe <project_file>", output);
    }

    [Fact]
    public void ProjectWithoutWorkloadsFolderExits2()
    {
        using var project = new TempProject().Write("Test.project", "");

        var (exitCode, _, error) = TempProject.RunProgram(null, project.ProjectFile);

        Assert.Equal(2, exitCode);
        Assert.Contains("The project does not have a Workloads folder", error);
    }
}
