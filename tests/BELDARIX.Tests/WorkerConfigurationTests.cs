/*
 * Checks WorkerConfiguration's schedule rules: run days, a run window that crosses midnight, and
 * how peak hours weigh and shorten the command delay.
 */
using BELDARIX.Generator.Library;

namespace BELDARIX.Tests;

public class WorkerConfigurationTests
{
    /// <summary>
    /// A Monday, so AddDays(-1) gives a Sunday.
    /// </summary>
    private static readonly DateTime Monday = new(2026, 12, 14);

    [Fact]
    public void RunDaysAndAWindowThatCrossesMidnight()
    {
        // 22:00 to 06:00 wraps past midnight, so 23:00 and 05:00 fall inside and noon does not.
        var config = new WorkerConfiguration { RunDays = [DayOfWeek.Monday], StartTime = TimeSpan.FromHours(22), EndTime = TimeSpan.FromHours(6) };

        Assert.True(config.IsRunDay(DayOfWeek.Monday));
        Assert.False(config.IsRunDay(DayOfWeek.Tuesday));
        Assert.True(config.IsWithinRunWindow(TimeSpan.FromHours(23)));
        Assert.True(config.IsWithinRunWindow(TimeSpan.FromHours(5)));
        Assert.False(config.IsWithinRunWindow(TimeSpan.FromHours(12)));
    }

    [Fact]
    public void PeakWeightShortensTheCommandDelay()
    {
        var config = new WorkerConfiguration { PeakTimeBegin = TimeSpan.FromHours(8), PeakTimeEnd = TimeSpan.FromHours(12) };

        Assert.Equal(0.5, config.PeakWeight(Monday.AddHours(9)));
        Assert.Equal(0.0, config.PeakWeight(Monday.AddHours(13)));
        // Sunday at 10 is inside the peak hours, yet weighs 0.
        Assert.Equal(0.0, config.PeakWeight(Monday.AddDays(-1).AddHours(10)));
        Assert.Equal(90, config.EffectiveCommandDelay(Monday.AddHours(10)));
        Assert.Equal(100, config.EffectiveCommandDelay(Monday.AddHours(13)));

        config.PeakTimeBegin = TimeSpan.FromHours(22);
        config.PeakTimeEnd = TimeSpan.FromHours(2);
        // The peak from 22 to 2 crosses midnight, and midnight itself weighs 1.
        Assert.Equal(1.0, config.PeakWeight(Monday));
    }
}
