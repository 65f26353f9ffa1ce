/*
 * Command-line runner that loads one project file into a WorkloadGroup, starts it, and polls about
 * once a second until the group reports that it has stopped. Key presses and Ctrl+C share one stop
 * counter: the first request asks the group to stop gracefully, and any later request kills it.
 * Until a stop is requested, a throughput line is rewritten in place, while status and exception
 * events print padded lines.
 */
using System;
using System.Threading;
using BELDARIX.Generator;
using BELDARIX.Generator.Library;

namespace BELDARIX.CmdLine
{
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.WriteLine("Syntax: BELDARIX.CmdLine.exe <project_file>");
                Console.WriteLine();
                Console.WriteLine("Runs the workloads of a project until a key is pressed (or Ctrl+C). Press a key a second time to stop without ramping down.");
                // Exit codes: 1 for a wrong argument count, 2 when the project fails to load, 0
                // once the group has stopped.
                return 1;
            }

            WorkloadGroup group = new WorkloadGroup();
            group.OnException += Group_OnException;
            // Padding to 100 characters overwrites any leftover text from the carriage-returned
            // statistics line.
            group.OnStatus += (sender, text, color) => Console.WriteLine(text.PadRight(100));

            try
            {
                group.LoadProject(args[0]);
            }
            catch (SWGWorkloadException ex)
            {
                Console.Error.WriteLine(ex.Message);
                return 2;
            }

            int stopRequests = 0;
            Action requestStop = () =>
            {
                // The Ctrl+C handler and the key loop can run on different threads, so the
                // increment is atomic and only the request that moves the count from 0 to 1 starts
                // the graceful stop.
                if (Interlocked.Increment(ref stopRequests) == 1)
                    group.StopAsync();
                else
                    group.Kill();
            };

            using ManualResetEventSlim stopped = new ManualResetEventSlim(false);
            group.OnStopped += g => stopped.Set();
            Console.CancelKeyPress += (sender, e) =>
            {
                // Cancelling keeps the process running so the group can ramp down.
                e.Cancel = true;
                requestStop();
            };

            group.Start();

            while (!stopped.IsSet)
            {
                // KeyAvailable throws when input is redirected, so keys are read only from a real
                // console.
                if (!Console.IsInputRedirected && Console.KeyAvailable)
                {
                    Console.ReadKey(true);
                    requestStop();
                }

                // Statistics stop printing once a stop is requested, so the stop status lines stay
                // readable.
                if (stopRequests == 0)
                {
                    StatisticsSnapshotCollection stats = group.CollectStatisticsSnapshots();
                    Console.Write("Threads: {0} => Per/s[Cmds: {1:N2}, Rows: {2:N2}, Fields: {3:N2}]          \r", stats.ThreadCount, stats.CommandsPerSecond, stats.RecordsReadPerSecond, stats.FieldsReadPerSecond);
                }

                // The wait returns early when OnStopped sets the event.
                stopped.Wait(1000);
            }

            return 0;
        }

        private static void Group_OnException(WorkloadGroup sender, SWGWorkloadException ex)
        {
            System.Text.StringBuilder buf = new System.Text.StringBuilder();
            if (!string.IsNullOrWhiteSpace(ex.FileName))
            {
                buf.Append($"Error in {ex.FileName}: ");
            }
            buf.Append(ex.Message);
            Console.WriteLine(buf.ToString().PadRight(100));
        }
    }
}
