namespace BELDARIX.Generator.Library;

/// <summary>
/// Defines the runtime behavior of a <see cref="Worker"/>.
/// 
/// This includes scheduling, peak-time intensification,
/// database endpoint and execution mode.
/// 
/// Values that may contain randomness are represented by
/// <see cref="ParsedValue{T}"/>.
/// </summary>
public class WorkerConfiguration
{
    /// <summary>
    /// Total number of concurrent worker threads.
    /// </summary>
    public int ThreadCount { get; set; } = 1;

    /// <summary>
    /// Delay (in ms) between starting each thread.
    /// </summary>
    public ParsedValue<int> RampUpDelay { get; set; } = new(5000);

    /// <summary>
    /// Delay (in ms) after threads complete before ramp-down begins.
    /// </summary>
    public ParsedValue<int> RampDownDelay { get; set; } = new(0);

    /// <summary>
    /// Days on which the worker is allowed to run.
    /// </summary>
    public List<DayOfWeek> RunDays { get; set; }

    /// <summary>
    /// Days which are considered peak days.
    /// Defaults to weekdays only.
    /// </summary>
    public List<DayOfWeek> PeakRunDays { get; set; }

    /// <summary>
    /// Time of day when normal execution may begin.
    /// </summary>
    public TimeSpan StartTime { get; set; } = TimeSpan.Zero;

    /// <summary>
    /// Time of day when normal execution must stop.
    /// </summary>
    public TimeSpan EndTime { get; set; } = new TimeSpan(23, 59, 59);

    /// <summary>
    /// Start of the peak window.
    /// Null means no peak window is configured.
    /// </summary>
    public TimeSpan? PeakTimeBegin { get; set; }

    /// <summary>
    /// End of the peak window.
    /// Null means no peak window is configured.
    /// </summary>
    public TimeSpan? PeakTimeEnd { get; set; }

    /// <summary>
    /// Percentage (0 to 100) by which the command delay is reduced
    /// at the center of the peak window.
    /// </summary>
    public int PeakTimeMultiplier { get; set; } = 10;

    /// <summary>
    /// Delay between command execution.
    /// </summary>
    public ParsedValue<int> CommandDelay { get; set; } = new(100);

    /// <summary>
    /// Delay between execution cycles of the same command.
    /// </summary>
    public ParsedValue<int> RecordDelay { get; set; } = new(1,5);

    /// <summary>
    /// SQL command timeout in seconds.
    /// </summary>
    public ParsedValue<int> CommandTimeout { get; set; } = new(30);

    /// <summary>
    /// Query execution mode.
    /// </summary>
    public Constants.QueryModes Mode { get; set; } = Constants.QueryModes.Query;

    /// <summary>
    /// Target SQL Server instance.
    /// </summary>
    public string Server { get; set; } = "(local)";

    /// <summary>
    /// Target SQL database.
    /// </summary>
    public string Database { get; set; } = "master";

    /// <summary>
    /// SQL application name reported to SQL Server.
    /// </summary>
    public string Application { get; set; } = "Vroom Workload Generator";

    /// <summary>
    /// SQL statement(s) executed by the worker.
    /// </summary>
    public string Statement { get; set; } = string.Empty;

    /// <summary>
    /// SQL username used when integrated security is disabled.
    /// </summary>
    public string UserName { get; set; } = string.Empty;

    /// <summary>
    /// SQL password used when integrated security is disabled.
    /// </summary>
    public string Password {get; set; } = string.Empty;

    /// <summary>
    /// Determines whether Windows authentication should be used.
    /// </summary>
    public bool IntegratedSecurity { get; set; } = true;


    /// <summary>
    /// Returns true if the supplied day is configured as a running day.
    /// </summary>
    public bool IsRunDay(DayOfWeek day) => RunDays.Contains(day);
    /// <summary>
    /// Determines whether the current time is within the configured run window.
    /// </summary>
    public bool IsWithinRunWindow(TimeSpan timeOfDay)
    {
        // Equal start and end times mean the worker may run all day.
        if (StartTime == EndTime)
            return true;

        if (StartTime < EndTime)
            return timeOfDay >= StartTime && timeOfDay <= EndTime;

        // A window that crosses midnight, such as 22:00 to 06:00, accepts both 23:00 and 05:00.
        // Both bounds are inclusive.
        return timeOfDay >= StartTime || timeOfDay <= EndTime;
    }

    /// <summary>
    /// Returns the current peak-time influence.
    /// 
    /// - 0.0 = fully outside peak influence
    /// - 1.0 = center of peak intensity
    /// - values in-between increase peak pressure
    ///
    /// Actual scaling is handled by EffectiveCommandDelay.
    /// </summary>
    public double PeakWeight(DateTime now)
    {
        // The C# % operator keeps the sign of the dividend, so the range is added back to stay
        // within [0, range). For example, -3600 wraps to 82800.
        static double Wrap(double value, double range) =>
            ((value % range) + range) % range;

        // The day is checked against the current date, even if the window began the day before.
        // PeakRunDays must be non-null whenever both peak times are set.
        if (PeakTimeBegin is null || PeakTimeEnd is null || !PeakRunDays.Contains(now.DayOfWeek))
            return 0.0;

        // A window from 22:00 to 02:00 gives -72000 seconds, which wraps to 14400. Equal begin and
        // end times give zero, which means no peak.
        var duration = Wrap((PeakTimeEnd.Value - PeakTimeBegin.Value).TotalSeconds, 86400);
        if (duration == 0)
            return 0.0;

        var elapsed = Wrap((now.TimeOfDay - PeakTimeBegin.Value).TotalSeconds, 86400);

        if (elapsed > duration)
            return 0.0;

        var center = duration / 2.0;

        // The weight rises and falls in a straight line. For 08:00 to 12:00, the center is 7200
        // seconds. At 09:00, elapsed is 3600, so the weight is 1 - 3600/7200 = 0.5.
        return Math.Clamp(
            1.0 - (Math.Abs(elapsed - center) / center),
            0.0,
            1.0
        );
    }

    /// <summary>
    /// Returns the effective command delay after peak pressure is applied.
    /// 
    /// Higher peak intensity produces lower delay values.
    /// </summary>
    public int EffectiveCommandDelay(DateTime now)
    {
        // Negative delays are treated as zero, so the result is never negative.
        var cmdDelay = Math.Max(0, CommandDelay.Collapsed);

        var intensity =
            Math.Clamp(PeakTimeMultiplier, 0, 100) / 100.0 *
            PeakWeight(now);

        // With a 100 ms delay, a multiplier of 10 and a weight of 1, the delay becomes 100 - 10 =
        // 90 ms.
        var adjusted = cmdDelay - (cmdDelay * intensity);

        // The cast truncates any fractional milliseconds toward zero.
        return (int)adjusted;
    }

    public WorkerConfiguration()
    {
        RunDays =
        [
            DayOfWeek.Sunday,
            DayOfWeek.Monday,
            DayOfWeek.Tuesday,
            DayOfWeek.Wednesday,
            DayOfWeek.Thursday,
            DayOfWeek.Friday,
            DayOfWeek.Saturday
        ];

        PeakRunDays =
        [
            DayOfWeek.Monday,
            DayOfWeek.Tuesday,
            DayOfWeek.Wednesday,
            DayOfWeek.Thursday,
            DayOfWeek.Friday
        ];
    }
}
