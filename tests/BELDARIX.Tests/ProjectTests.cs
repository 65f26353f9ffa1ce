/*
 * Loads projects written by TempProject and checks LoadProject: one unit per script, configuration
 * inherited down the folders, assets read from files, and faults reported through OnException,
 * except a missing Workloads folder, which throws.
 */
using BELDARIX.Engine;
using BELDARIX.Generator.Library;
using static BELDARIX.Generator.Library.Constants;

namespace BELDARIX.Tests;

public class ProjectTests
{
    private static WorkloadUnit Unit(TempProject project, string fileName) =>
        project.Group.Units.Single(o => Path.GetFileName(o.FileName) == fileName);

    [Fact]
    public void LoadsNestedScriptsWithCascadingConfigurationAndAssets()
    {
        // Threads come from the nearest @Configuration.txt: insert.sql, two folders down, takes 4
        // from Orders and read.sql takes 3 from the root; both take the server top from the root.
        using var project = new TempProject()
            .Write("Workloads/@Configuration.txt", "$THREADS: 3\n$SERVER: top\n$DATABASE: sales")
            .Write("Workloads/Orders/@Configuration.txt", "$THREADS: 4")
            .Write("Workloads/Orders/Daily/insert.sql", "$MODE: NonQuery\nINSERT INTO t VALUES ('::ds(Names)')")
            .Write("Workloads/read.sql", "SELECT 1")
            .Write("Assets/names.txt", "  alice  \n\n");
        project.Load();

        Assert.Empty(project.Errors);
        // The @Configuration.txt files make no units; only the two scripts do.
        Assert.Equal(2, project.Group.Units.Count);

        WorkerConfiguration insert = Unit(project, "insert.sql").Config!;
        Assert.Equal((4, "top", "sales", QueryModes.NonQuery), (insert.ThreadCount, insert.Server, insert.Database, insert.Mode));
        // Only alice, trimmed, can be drawn from the asset, and ds(Names) finds names.txt despite
        // the different case.
        Assert.Equal("INSERT INTO t VALUES ('alice')", Unit(project, "insert.sql").GenerateStatement());

        WorkerConfiguration read = Unit(project, "read.sql").Config!;
        Assert.Equal((3, "top", QueryModes.Query), (read.ThreadCount, read.Server, read.Mode));
    }

    [Fact]
    public void DuplicateAssetIsReportedAndTheFirstIsKept()
    {
        using var project = new TempProject()
            .Write("Workloads/w.sql", "SELECT '::ds(names)'")
            .Write("Assets/a/Names.txt", "first")
            .Write("Assets/b/names.txt", "second");
        project.Load();

        // Names.txt and names.txt are one asset name: the file under b is reported with its own
        // path, and the value of the file under a is used.
        var error = Assert.Single(project.Errors);
        Assert.Equal(Path.Combine(project.Root, "Assets", "b", "names.txt"), error.FileName);
        Assert.Equal("SELECT 'first'", project.Group.Units[0].GenerateStatement());
    }

    [Fact]
    public void ProjectWithoutWorkloadsFolderThrows()
    {
        using var project = new TempProject().Write("Assets/names.txt", "alice");

        var ex = Assert.Throws<SWGWorkloadException>(() => project.Load());
        Assert.Contains("does not have a Workloads folder", ex.Message);
    }

    [Fact]
    public void BadDirectiveLeavesConfigNullAndStartSkipsTheUnit()
    {
        using var project = new TempProject()
            .Write("Workloads/unknown.sql", "$NOSUCH: 1\nSELECT 1")
            .Write("Workloads/malformed.sql", "$THREADS: x\nSELECT 1");
        project.Load();

        // Either fault, an unknown directive or an unparsable value, leaves Config null rather
        // than partly filled.
        Assert.All(project.Group.Units, o => Assert.Null(o.Config));
        Assert.Equal(2, project.Errors.Count);
        Assert.Contains(project.Errors, o => o.FileName.EndsWith("unknown.sql") && o.Message.Contains("Unknown configuration element: [$NOSUCH: 1]"));
        Assert.Contains(project.Errors, o => o.FileName.EndsWith("malformed.sql") && o.Message.StartsWith("Failed to parse value for [$THREADS: x]"));

        // Start only reports the units without Config through OnStatus and runs none of them.
        project.Group.Start();

        Assert.Contains("Skipping workload [unknown], it has a configuration error.", project.Status);
        Assert.Contains("Skipping workload [malformed], it has a configuration error.", project.Status);
        Assert.All(project.Group.Units, o => Assert.False(o.IsRunning));
    }

    [Fact]
    public void DirectivesParseEachKindOfValue()
    {
        // THREADS is expanded as a macro before it is parsed; the -- text after 1:3 is dropped; an
        // empty PEAKRUNDAYS leaves all seven days; day and mode names ignore case.
        using var project = new TempProject().Write("Workloads/w.sql", """
            $THREADS: ::int(2, 2)
            $COMMANDDELAY: 1:3 -- a range
            $RECORDDELAY: 7
            $STARTTIME: 22:00
            $ENDTIME: 06:00
            $RUNDAYS: mon, Fri
            $PEAKRUNDAYS:
            $MODE: nonquery
            $INTEGRATEDSECURITY: False
            $USERNAME: ::toupper(sa)
            $PASSWORD: p@ss
            -- a comment line is not part of the statement
            SELECT 1
            """);
        project.Load();

        Assert.Empty(project.Errors);
        WorkerConfiguration config = project.Group.Units[0].Config!;
        Assert.Equal(2, config.ThreadCount);
        // CommandDelay draws a value from 1 to 3 inclusive on each read of Collapsed; 300 draws
        // make it near certain that all three appear.
        Assert.Equal([1, 2, 3], Enumerable.Range(0, 300).Select(o => config.CommandDelay.Collapsed).Distinct().Order());
        Assert.Equal(7, config.RecordDelay.Collapsed);
        Assert.Equal((TimeSpan.FromHours(22), TimeSpan.FromHours(6)), (config.StartTime, config.EndTime));
        Assert.Equal([DayOfWeek.Monday, DayOfWeek.Friday], config.RunDays);
        Assert.Equal(7, config.PeakRunDays.Count);
        Assert.Equal(QueryModes.NonQuery, config.Mode);
        Assert.False(config.IntegratedSecurity);
        Assert.Equal(("SA", "p@ss"), (config.UserName, config.Password));
        // Only SELECT 1 remains of the statement: the directive lines and the -- comment line are
        // removed.
        Assert.Equal("SELECT 1", config.Statement);
    }

    /// <summary>
    /// Each case fails another way (a non-number, three parts, an unknown day, an unknown mode),
    /// and the error quotes the whole line.
    /// </summary>
    [Theory]
    [InlineData("$COMMANDDELAY: 1:y")]
    [InlineData("$COMMANDDELAY: 1:2:3")]
    [InlineData("$RUNDAYS: Mon, Funday")]
    [InlineData("$MODE: Sometimes")]
    public void MalformedDirectiveValueNamesTheLine(string line)
    {
        using var project = new TempProject().Write("Workloads/w.sql", line + "\nSELECT 1");
        project.Load();

        Assert.Null(project.Group.Units[0].Config);
        Assert.StartsWith($"Failed to parse value for [{line}]", Assert.Single(project.Errors).Message);
    }
}
