using System.Text.RegularExpressions;
using BELDARIX.Generator;
using BELDARIX.Generator.Library;
using Microsoft.Data.Sqlite;
using SqlServerStandIn;

namespace BELDARIX.Tests;

/// <summary>
/// The SQL Server stand-in, started in-process on a free port with a temporary data folder.
/// </summary>
public sealed class StandIn : IDisposable
{
    public string DataFolder { get; } = Directory.CreateTempSubdirectory("beldarix-data").FullName;
    public TdsServer Server { get; }

    public StandIn()
    {
        // Port 0 lets the server take a free port, which Project reads back through Server.Port.
        Server = new TdsServer(0, DataFolder);
        Server.Start();
    }

    public void Dispose()
    {
        Server.Dispose();
        // Pooled SQLite connections, such as the one the nonquery test opens, can keep database
        // files open, so the pools are cleared before the recursive delete.
        SqliteConnection.ClearAllPools();
        Directory.Delete(DataFolder, true);
    }
}

public class WorkloadRunTests(StandIn standIn) : IClassFixture<StandIn>
{
    /// <summary>
    /// Counts are sums over every unit in every snapshot. MaxThreads is the largest thread count
    /// seen in any snapshot, and FinalThreads is the count in the last snapshot, taken after the
    /// stop.
    /// </summary>
    private record Totals(double Commands, double Rows, double Fields, double Writes, double MaxThreads, double FinalThreads);

    /// <summary>
    /// The extra settings line, such as "$THREADS: 2", goes after the defaults.
    /// </summary>
    private TempProject Project(string database, string script, string settings = "") => new TempProject()
        .Write("Workloads/@Configuration.txt", $"""
            $SERVER: 127.0.0.1,{standIn.Server.Port}
            $DATABASE: {database}
            $INTEGRATEDSECURITY: false
            $USERNAME: tester
            $PASSWORD: secret
            $RAMPUPDELAY: 0
            $COMMANDDELAY: 20
            $RECORDDELAY: 0
            {settings}
            """)
        .Write("Workloads/w.sql", script);

    /// <summary>
    /// Starts the group, sums its snapshots until 4 commands ran, stops it and adds the last snapshot.
    /// </summary>
    private static Totals Run(WorkloadGroup group)
    {
        using var stopped = new ManualResetEventSlim();
        // The handler is attached before Start, so a stop cannot be missed.
        group.OnStopped += g => stopped.Set();
        var snapshots = new List<StatisticsSnapshotCollection>();
        // Adding snapshots together gives a total only if each one counts what happened since the
        // previous collection. The nonquery test's row count check depends on this.
        double Sum(Func<StatisticsValues, double> value) => snapshots.Sum(o => o.Collection.Sum(c => value(c.Values)));

        group.Start();
        // The deadline keeps a group that never reaches four commands from hanging the test; its
        // assertions fail instead.
        var deadline = DateTime.UtcNow.AddSeconds(20);
        while (Sum(o => o.Commands) < 4 && DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
            snapshots.Add(group.CollectStatisticsSnapshots());
        }

        // StopAsync does not wait for the stop, so the OnStopped event is what the test waits on.
        group.StopAsync();
        Assert.True(stopped.Wait(TimeSpan.FromSeconds(10)));
        // This last snapshot holds commands that finished after the final poll, and it supplies
        // FinalThreads.
        snapshots.Add(group.CollectStatisticsSnapshots());

        return new Totals(Sum(o => o.Commands), Sum(o => o.RecordsRead), Sum(o => o.FieldsRead), Sum(o => o.PhysicalWrites),
            snapshots.Max(o => o.ThreadCount), snapshots[^1].ThreadCount);
    }

    [Fact]
    public void QueryWorkloadOnTwoThreadsCountsCommandsRowsAndFieldsAndStops()
    {
        using var project = Project("query", "SELECT 1 AS a, 'x' AS b UNION ALL SELECT 2, NULL", "$THREADS: 2");
        project.Load();

        Totals totals = Run(project.Group);

        Assert.Empty(project.Errors);
        Assert.Equal(2, totals.MaxThreads);
        Assert.Equal(0, totals.FinalThreads);
        Assert.True(totals.Commands >= 4);
        // Each command returns two rows of two columns. For example, 4 commands give 8 rows and 16
        // fields, and the NULL still counts as a field.
        Assert.Equal(totals.Commands * 2, totals.Rows);
        Assert.Equal(totals.Rows * 2, totals.Fields);
        Assert.Contains("Stopped workload group [Test].", project.Status);
    }

    [Fact]
    public void NonQueryWorkloadInsertsRowsBuiltFromMacrosAndCountsWrites()
    {
        // ::int(7, 7) can only give 7, and names.txt holds only alice, so MIN(n) and MAX(name) are
        // known in advance. COUNT(DISTINCT id) checks that ::guid differs on each row.
        using var project = Project("nonquery", """
            $MODE: NonQuery
            ::set(n, ::int(7, 7))
            CREATE TABLE IF NOT EXISTS t (id TEXT, n INTEGER, name TEXT);
            INSERT INTO t VALUES ('::guid', ::get(n), '::ds(names)');
            """).Write("Assets/names.txt", "alice");
        project.Load();

        Totals totals = Run(project.Group);

        using var connection = new SqliteConnection($"Data Source={Path.Combine(standIn.DataFolder, "nonquery.db")}");
        connection.Open();
        using var command = new SqliteCommand("SELECT COUNT(*), COUNT(DISTINCT id), MIN(n), MAX(name) FROM t", connection);
        using var reader = command.ExecuteReader();
        reader.Read();

        Assert.Empty(project.Errors);
        Assert.Equal(totals.Commands, reader.GetInt64(0));
        Assert.Equal(reader.GetInt64(0), reader.GetInt64(1));
        Assert.Equal((7L, "alice"), (reader.GetInt64(2), reader.GetString(3)));
        // A NonQuery workload reads no rows; each command counts one write.
        Assert.Equal(0, totals.Rows);
        Assert.Equal(totals.Commands, totals.Writes);
    }

    [Fact]
    public void SqlMacrosPutValuesReadFromTheDatabaseIntoTheStatement()
    {
        using var project = Project("macros", "SELECT '::sql(SELECT 40 + 2)', '::scalar(upper('abc'))'");
        project.Load();

        // The macros run their SQL through the database while the statement is generated, without
        // starting the group: 40 + 2 becomes 42 and upper('abc') becomes ABC.
        Assert.Equal("SELECT '42', 'ABC'", project.Group.Units[0].GenerateStatement());
    }

    [Fact]
    public void FailingStatementIsReportedAndTheWorkloadGoesOn()
    {
        using var project = Project("failing", "SELECT * FROM no_such_table");
        project.Load();
        project.Group.Start();

        // Errors is locked because workload threads add to it while the test reads it. A second
        // error shows the workload kept running after the first failure.
        Assert.True(SpinWait.SpinUntil(() => { lock (project.Errors) return project.Errors.Count >= 2; }, TimeSpan.FromSeconds(10)));
        project.Group.Stop();

        SWGWorkloadException error = project.Errors[1];
        Assert.Equal(Path.Combine(project.Root, "Workloads", "w.sql"), error.FileName);
        Assert.Equal("SELECT * FROM no_such_table", error.Statement);
        Assert.Contains("no such table: no_such_table", error.Message);
    }

    [Fact]
    public void KillEndsAWorkloadWaitingOnALongRecordDelay()
    {
        using var project = Project("kill", "SELECT 1 UNION ALL SELECT 2", "$RECORDDELAY: 60000");
        WorkloadGroup group = project.Load();
        using var stopped = new ManualResetEventSlim();
        group.OnStopped += g => stopped.Set();
        group.Start();
        Assert.True(SpinWait.SpinUntil(() => group.Units[0].Statistics.ThreadCount == 1, TimeSpan.FromSeconds(10)));
        // With a 60000 record delay, the thread reads the first record and then waits; the sleep
        // lets it reach that wait.
        Thread.Sleep(500);

        group.StopAsync();
        // A graceful stop does not end the wait within 500 ms, so only Kill ends it.
        Assert.False(stopped.Wait(500));
        group.Kill();

        Assert.True(stopped.Wait(TimeSpan.FromSeconds(3)));
        // Only one of the two rows was read before the kill.
        Assert.Equal(1, group.CollectStatisticsSnapshots().Collection[0].Values.RecordsRead);
        Assert.Empty(project.Errors);
    }

    [Fact]
    public void ProgramPrintsStatisticsAndStopsOnSigint()
    {
        using var project = Project("program", "SELECT 1").Write("Test.project", "");

        // Output is read until a per-second command rate with a nonzero leading digit appears,
        // which shows the statistics line is printing live counts.
        var (exitCode, output, _) = TempProject.RunProgram(o => Regex.IsMatch(o, @"Threads: 1 => Per/s\[Cmds: [1-9]"), project.ProjectFile);

        Assert.Equal(0, exitCode);
        Assert.Contains("Stopping workload group [Test].", output);
        Assert.Contains("Stopped workload group [Test].", output);
    }
}
