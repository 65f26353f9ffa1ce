/*
 * Runs one configured SQL workload on a pool of background threads, adding workers and removing
 * them with configurable delays. LoadConfiguration parses the file into Config. Start then creates
 * fresh stop and kill token sources and launches a ramp-up thread that adds workers one at a time
 * under the lock. Each worker loops: it builds a statement from the configured template into its
 * own variables, opens a connection, executes, and sleeps. AskToStop cancels the stop token and
 * starts a ramp-down thread that waits for ramp-up, cancels workers newest first, joins them and
 * clears the running state. Kill also cancels the kill token, which ends grace-period sleeps and
 * worker waits early.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BELDARIX.Generator;
using BELDARIX.Generator.Library;
using BELDARIX.Generator.Library.Function;

namespace BELDARIX.Engine;

public class WorkloadUnit
{
    /// <summary>
    /// Guards the worker list, the ramp-down thread reference, the token-source swap and
    /// running-state changes shared by callers, ramp-up and ramp-down.
    /// </summary>
    private readonly object _sync = new();
    private readonly List<Worker> _workers = [];

    /// <summary>
    /// Replaced on every Start, so cancellation from a previous run does not carry over.
    /// </summary>
    private CancellationTokenSource _stopSource = new();
    private CancellationTokenSource _killSource = new();

    private Thread? _rampUpThread;
    private Thread? _rampDownThread;
    /// <summary>
    /// Volatile because IsRunning and IsStopping read it without taking the lock.
    /// </summary>
    private volatile bool _isRunning;

    public WorkerStatistics Statistics { get; private set; }
    public WorkerConfiguration? Config { get; private set; }
    public WorkloadGroup WorkloadSet { get; private set; }
    public SqlExecutionHelper Executor { get; private set; }
    public string FileName { get; private set; } = string.Empty;
    public bool IsRunning => _isRunning;

    /// <summary>
    /// True only from AskToStop until RampDown's finally block clears the running flag.
    /// </summary>
    public bool IsStopping => _isRunning && _stopSource.IsCancellationRequested;

    internal CancellationToken StopToken => _stopSource.Token;
    internal CancellationToken KillToken => _killSource.Token;

    /// <summary>
    /// Unit-level variables, cleared before each parse and each GenerateStatement; workers use
    /// their own dictionaries instead.
    /// </summary>
    internal Dictionary<string, string> Variables { get; private set; } =
        new(StringComparer.OrdinalIgnoreCase);

    public WorkloadUnit(WorkloadGroup workloadSet)
    {
        Executor = new SqlExecutionHelper(this);
        WorkloadSet = workloadSet;
        Statistics = new WorkerStatistics(this);
    }

    /// <summary>
    /// A parse failure is reported through the exception event rather than thrown, and Config
    /// becomes null, so a later Start throws.
    /// </summary>
    public void LoadConfiguration(string fileContents, string filename)
    {
        try
        {
            FileName = filename;
            Variables.Clear();
            Config = Parsers.ParseConfigString(this, fileContents);
        }
        catch (Exception ex)
        {
            WorkloadSet.InvokeExceptionEvent(new SWGWorkloadException(ex.Message) { FileName = FileName });
            Config = null;
        }
    }

    public string GenerateStatement()
    {
        if (Config == null)
        {
            throw new SWGWorkloadException("No configuration has been loaded.");
        }

        Variables.Clear();
        return FunctionImplementation.ExecuteMethod(this, Config.Statement, Variables)!;
    }

    private string DisplayName => Path.GetFileNameWithoutExtension(FileName);

    public void Start()
    {
        lock (_sync)
        {
            if (_isRunning)
            {
                throw new SWGWorkloadException("The workload is already running.");
            }

            if (Config == null)
            {
                throw new SWGWorkloadException("No configuration has been loaded.");
            }

            _stopSource = new CancellationTokenSource();
            _killSource = new CancellationTokenSource();
            _workers.Clear();
            _isRunning = true;

            WorkloadSet.InvokeStatusEvent($"Starting workload unit [{DisplayName}].");

            _rampUpThread = new Thread(RampUp) { IsBackground = true, Name = $"RampUp {DisplayName}" };
            _rampUpThread.Start();
        }
    }

    /// <summary>
    /// Captures Config once, so the whole ramp-up uses one configuration even if LoadConfiguration
    /// replaces it meanwhile.
    /// </summary>
    private void RampUp()
    {
        var config = Config;
        if (config == null)
        {
            return;
        }

        try
        {
            // With ThreadCount 3 and a delay of 2000, workers start near 0, 2 and 4 seconds. A
            // stop at 3 seconds wakes the second sleep, which returns false and ends the loop
            // before the third worker.
            for (int i = 0; i < config.ThreadCount; i++)
            {
                // Stagger the ramp-up by the configured delay; the first thread starts immediately.
                if (i > 0 && !Sleep(config.RampUpDelay.Collapsed, StopToken))
                {
                    break;
                }

                var worker = new Worker();

                worker.Thread = new Thread(() => WorkerThread(worker))
                {
                    IsBackground = true,
                    Name = $"Worker {DisplayName} #{i + 1}"
                };

                // Re-checking the stop token and adding under the lock means no worker starts once
                // a stop has been requested.
                lock (_sync)
                {
                    // A stop may have been requested while this thread was asleep - don't launch another.
                    if (StopToken.IsCancellationRequested)
                    {
                        break;
                    }

                    _workers.Add(worker);
                    WorkloadSet.InvokeStatusEvent($"Starting workload unit [{DisplayName}] thread {i + 1}.");
                    worker.Thread.Start();
                }
            }
        }
        catch (Exception ex)
        {
            WorkloadSet.InvokeExceptionEvent(new SWGWorkloadException(ex.Message) { FileName = FileName });
        }
    }

    public void AskToStop()
    {
        lock (_sync)
        {
            // Returns when the unit is idle or already stopping, so repeated calls start only one
            // ramp-down.
            if (!_isRunning || _rampDownThread != null)
            {
                return;
            }

            _stopSource.Cancel();
            WorkloadSet.InvokeStatusEvent($"Stopping workload unit [{DisplayName}].");

            _rampDownThread = new Thread(RampDown) { IsBackground = true, Name = $"RampDown {DisplayName}" };
            _rampDownThread.Start();
        }
    }

    private void RampDown()
    {
        try
        {
            // Waiting for ramp-up first guarantees no worker is added after the snapshot below is
            // taken.
            _rampUpThread?.Join();

            List<Worker> snapshot;
            lock (_sync)
            {
                snapshot = _workers.ToList();
            }

            // Stop newest first, staggering threads that are still mid-statement.
            snapshot.Reverse();
            for (int i = 0; i < snapshot.Count; i++)
            {
                snapshot[i].Stop.Cancel();

                // No delay follows the last worker. With 3 workers and a delay of 1000, the newest
                // stops at once, the next after 1 second and the oldest after 2.
                if (i < snapshot.Count - 1)
                {
                    int delay = Config?.RampDownDelay.Collapsed ?? 0;
                    if (delay > 0)
                    {
                        // Kill still interrupts during the grace period.
                        Sleep(delay, KillToken);
                    }
                }
            }

            foreach (var worker in snapshot)
            {
                worker.Stop.Cancel();
            }

            // Each join waits for that worker to leave its loop, so a statement still executing
            // holds ramp-down here.
            foreach (var worker in snapshot)
            {
                worker.Thread.Join();
            }
        }
        catch (Exception ex)
        {
            WorkloadSet.InvokeExceptionEvent(new SWGWorkloadException(ex.Message) { FileName = FileName });
        }
        finally
        {
            // Runs even if ramp-down threw, so the unit always returns to a state where Start can
            // be called again.
            lock (_sync)
            {
                _workers.Clear();
                _rampDownThread = null;
                _isRunning = false;
            }

            WorkloadSet.InvokeStatusEvent($"Stopped workload unit [{DisplayName}].");
        }
    }

    /// <summary>
    /// If the unit is idle there is no ramp-down thread and this returns at once. If a stop is
    /// already under way, it joins that existing ramp-down.
    /// </summary>
    public void WaitOnStop()
    {
        AskToStop();

        Thread? rampDown;
        lock (_sync)
        {
            rampDown = _rampDownThread;
        }

        rampDown?.Join();
    }

    public void Kill()
    {
        AskToStop();
        // Cancelled after ramp-down starts; from then on every Sleep on the kill token returns
        // immediately, so the remaining workers are cancelled without gaps.
        _killSource.Cancel();
    }

    /// <summary> Sleeps for the configured time, waking early if the token is cancelled. Returns false if cancelled. </summary>
    internal bool Sleep(int milliseconds, CancellationToken token)
    {
        // A zero or negative delay does not wait but still reports whether the token is already
        // cancelled.
        if (milliseconds <= 0)
        {
            return !token.IsCancellationRequested;
        }

        // WaitOne returns true when the token's handle is signalled, meaning it was cancelled.
        return !token.WaitHandle.WaitOne(milliseconds);
    }

    private void WorkerThread(Worker worker)
    {
        var config = Config;
        if (config == null)
        {
            return;
        }

        // Fires on this worker's own stop or the unit-wide kill. The unit-wide stop token is not
        // linked, so a worker keeps running until RampDown reaches it.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(worker.Stop.Token, KillToken);
        var token = linked.Token;

        // Paired with the decrement in finally, so the count stays correct even if the loop
        // throws.
        Statistics.IncrementThreadCount();

        try
        {
            while (!token.IsCancellationRequested)
            {
                var now = DateTime.Now;

                // Outside the configured run days or time window, the worker polls every 500 ms
                // and can still be cancelled.
                if (!config.IsRunDay(now.DayOfWeek) || !config.IsWithinRunWindow(now.TimeOfDay))
                {
                    Sleep(500, token);
                    continue;
                }

                bool executed = false;
                string statement = string.Empty;

                try
                {
                    worker.Variables.Clear();
                    statement = FunctionImplementation.ExecuteMethod(this, config.Statement, worker.Variables, token)!;

                    using var connection = Executor.GetConnection();
                    connection.OpenAsync(token).GetAwaiter().GetResult();

                    // The configured mode chooses between non-query execution and a read; the
                    // helper's boolean result tells whether it executed.
                    executed = config.Mode == Constants.QueryModes.NonQuery
                        ? Executor.SimulateNonQuery(connection, statement)
                        : Executor.SimulateExecutionRead(connection, statement);
                }
                catch (Exception ex)
                {
                    // A cancellation from stop/kill is expected, not a reportable error.
                    if (!token.IsCancellationRequested)
                    {
                        WorkloadSet.InvokeExceptionEvent(new SWGWorkloadException(ex.Message) { Statement = statement, FileName = FileName });
                    }
                }

                int delay = config.EffectiveCommandDelay(DateTime.Now);
                // When the delay is 0 and the statement failed, the worker still waits 1000 ms
                // before retrying.
                if (!executed)
                {
                    // Avoid a hot loop when the statement or connection fails repeatedly.
                    delay = Math.Max(delay, 1000);
                }

                Sleep(delay, token);
            }
        }
        finally
        {
            Statistics.DecrementThreadCount();
        }
    }

    /// <summary>
    /// Each worker has its own cancellation source and variable dictionary, so concurrent workers
    /// never share bound statement variables.
    /// </summary>
    private sealed class Worker
    {
        public Thread Thread { get; set; } = null!;
        public CancellationTokenSource Stop { get; } = new();
        public Dictionary<string, string> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);
    }
}
