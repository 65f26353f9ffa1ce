/*
 * Writes project files into a fresh temporary folder, loads them into a WorkloadGroup whose events
 * fill Errors and Status, and starts the built program as a child process; Dispose deletes the
 * folder.
 */
using System.Diagnostics;
using BELDARIX.Generator;
using BELDARIX.Generator.Library;

namespace BELDARIX.Tests;

/// <summary>
/// A project folder written to a temporary directory, loaded into a WorkloadGroup that records its events.
/// </summary>
public sealed class TempProject : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("beldarix").FullName;
    public string ProjectFile => Path.Combine(Root, "Test.project");
    public WorkloadGroup Group { get; } = new();
    public List<SWGWorkloadException> Errors { get; } = [];
    public List<string> Status { get; } = [];

    public TempProject()
    {
        // The handlers lock each list, so events raised on several threads at once do not corrupt
        // it.
        Group.OnException += (sender, ex) => { lock (Errors) Errors.Add(ex); };
        Group.OnStatus += (sender, text, color) => { lock (Status) Status.Add(text); };
    }

    public TempProject Write(string relativePath, string text)
    {
        string path = Path.Combine(Root, relativePath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return this;
    }

    public WorkloadGroup Load()
    {
        // LoadProject gets the path of Test.project in Root whether or not a test wrote that file.
        Group.LoadProject(ProjectFile);
        return Group;
    }

    /// <summary>
    /// Runs the built command-line program; sends SIGINT once interruptWhen matches its output so far.
    /// </summary>
    public static (int ExitCode, string Output, string Error) RunProgram(Func<string, bool>? interruptWhen, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true };
        info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BELDARIX.CmdLine.dll"));
        args.ToList().ForEach(info.ArgumentList.Add);

        using var process = Process.Start(info)!;
        var output = new System.Text.StringBuilder();
        process.OutputDataReceived += (sender, e) => { lock (output) output.AppendLine(e.Data); };
        process.BeginOutputReadLine();
        // Standard error is read in the background so that a full error pipe cannot stall the
        // child.
        Task<string> error = process.StandardError.ReadToEndAsync();

        var clock = Stopwatch.StartNew();
        // With interruptWhen, the output is checked every 100 ms for at most 30 seconds, and the
        // interrupt is sent even if it never matched.
        while (interruptWhen != null && clock.Elapsed < TimeSpan.FromSeconds(30))
        {
            lock (output)
            {
                if (interruptWhen(output.ToString())) break;
            }
            Thread.Sleep(100);
        }
        if (interruptWhen != null)
        {
            Process.Start("kill", ["-INT", process.Id.ToString()])!.WaitForExit();
        }

        if (!process.WaitForExit(30000))
        {
            process.Kill();
        }
        // After a timeout and Kill this waits again; the wait without a timeout also lets the
        // asynchronous output handlers finish before output is read.
        process.WaitForExit();
        return (process.ExitCode, output.ToString(), error.Result);
    }

    public void Dispose()
    {
        Directory.Delete(Root, true);
    }
}
