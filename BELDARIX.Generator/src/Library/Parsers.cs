/*
 * Turns the text of a workload script into a WorkerConfiguration. Each line starting with a known
 * $TAG: directive sets one setting, and every other non-comment line is collected into the SQL
 * statement. Directive values first pass through FunctionImplementation.ExecuteMethod, so they may
 * hold function calls. The helpers here then convert them: WeekdayRange for day lists,
 * ParseTimeOfDay for clock times, and ParseRange for 'n' or 'min:max' values. ParseRange yields a
 * ParsedValue, whose Collapsed property draws a new whole number within the range on each read.
 * Any failure on a line is rethrown as an SWGWorkloadException naming that line.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using BELDARIX.Engine;
using BELDARIX.Generator.Library.Function;
using static BELDARIX.Generator.Library.Constants;

namespace BELDARIX.Generator.Library
{
    /// <summary>
    /// Represents a range or single value extracted from a CONST function.
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class ParsedValue<T>
        where T : INumber<T>
    {
        /// <summary>
        /// Bounds of a range. They may be given in either order, since Collapsed takes the smaller
        /// and the larger of the two.
        /// </summary>
        public T? Min { get; set; }
        public T? Max { get; set; }
        /// <summary>
        /// Read only when IsSingleValue is true.
        /// </summary>
        public T? Single { get; set; }

        /// <summary>
        /// Chooses which members Collapsed reads. The parameterless constructor leaves it false,
        /// and ParseRange sets it together with the matching members.
        /// </summary>
        public bool IsSingleValue { get; set; }

        public ParsedValue()
        {
        }

        public ParsedValue(T single)
        {
            Single = single;
            IsSingleValue = true;
        }

        /// <summary>
        /// Leaves IsSingleValue false, so Collapsed draws from the range.
        /// </summary>
        public ParsedValue(T min, T max)
        {
            Min = min;
            Max = max;
        }

        /// <summary>
        /// The single value, or a whole number drawn anew at every read from Min to Max, both included.
        /// </summary>
        public T Collapsed
        {
            get
            {
                if (IsSingleValue)
                {
                    return Single!;
                }

                // Both bounds are truncated to long before the draw. For a decimal range of
                // 1.9:3.2 this gives 1 and 3, so the draw only ever returns 1, 2 or 3. NextInt64
                // excludes its upper bound, hence high + 1.
                long low = long.CreateTruncating(T.Min(Min!, Max!));
                long high = long.CreateTruncating(T.Max(Min!, Max!));
                return T.CreateTruncating(Singletons.Rand.NextInt64(low, high + 1));
            }
        }
    }

    public static partial class Parsers
    {
        /// <summary>
        /// Parses a text string for configuration directives, builds the raw SQL and stores it separately from the configuration directives.
        /// </summary>
        /// <param name="workloadUnit"></param>
        /// <param name="fileContents">The full text of the .sql file.</param>
        /// <returns></returns>
        public static WorkerConfiguration ParseConfigString(WorkloadUnit workloadUnit, string fileContents)
        {
            // Normalising CRLF first means the split on '\n' leaves no stray '\r' at the end of
            // directive values.
            fileContents = fileContents.Replace("\r\n", "\n");

            var lines = fileContents.Split('\n');

            var buildConfig = new WorkerConfiguration();

            var rawSql = new StringBuilder();

            foreach (var rawLine in lines)
            {
                // Only the trimmed copy is used for matching. The untrimmed rawLine is what goes
                // into the SQL, so indentation survives.
                string line = rawLine.TrimStart();

                try
                {
                    // Tags match case-insensitively at the start of the line. A repeated directive
                    // overwrites the earlier value, so configuration text placed ahead of the
                    // script is overridden by later lines.
                    if (line.TryParseTag("$RUNDAYS:", out var runDays))
                    {
                        // Passing true makes an empty day list mean every day of the week.
                        buildConfig.RunDays = WeekdayRange(Evaluate(workloadUnit, runDays), true);
                    }
                    else if (line.TryParseTag("$PEAKRUNDAYS:", out var peakRunDays))
                    {
                        buildConfig.PeakRunDays = WeekdayRange(Evaluate(workloadUnit, peakRunDays), true);
                    }
                    else if (line.TryParseTag("$PEAKTIMEMULTIPLIER:", out var peakTimeMultiplier))
                    {
                        // Clamped to 0..100, so 250 becomes 100 and -5 becomes 0.
                        buildConfig.PeakTimeMultiplier = Math.Clamp(int.Parse(Evaluate(workloadUnit, peakTimeMultiplier), CultureInfo.InvariantCulture), 0, 100);
                    }
                    else if (line.TryParseTag("$PEAKTIMEBEGIN:", out var peakBeginTime))
                    {
                        buildConfig.PeakTimeBegin = ParseTimeOfDay(Evaluate(workloadUnit, peakBeginTime));
                    }
                    else if (line.TryParseTag("$PEAKTIMEEND:", out var peakEndTime))
                    {
                        buildConfig.PeakTimeEnd = ParseTimeOfDay(Evaluate(workloadUnit, peakEndTime));
                    }
                    else if (line.TryParseTag("$STARTTIME:", out var startTime))
                    {
                        buildConfig.StartTime = ParseTimeOfDay(Evaluate(workloadUnit, startTime));
                    }
                    else if (line.TryParseTag("$ENDTIME:", out var endTime))
                    {
                        buildConfig.EndTime = ParseTimeOfDay(Evaluate(workloadUnit, endTime));
                    }
                    else if (line.TryParseTag("$THREADS:", out var threads))
                    {
                        // Negative thread counts become 0; there is no upper bound.
                        buildConfig.ThreadCount = Math.Max(0, int.Parse(Evaluate(workloadUnit, threads), CultureInfo.InvariantCulture));
                    }
                    else if (line.TryParseTag("$RAMPUPDELAY:", out var rampUpDelay))
                    {
                        buildConfig.RampUpDelay = ParseRange<int>(Evaluate(workloadUnit, rampUpDelay));
                    }
                    else if (line.TryParseTag("$RAMPDOWNDELAY:", out var rampDownDelay))
                    {
                        buildConfig.RampDownDelay = ParseRange<int>(Evaluate(workloadUnit, rampDownDelay));
                    }
                    else if (line.TryParseTag("$COMMANDDELAY:", out var commandDelay))
                    {
                        buildConfig.CommandDelay = ParseRange<int>(Evaluate(workloadUnit, commandDelay));
                    }
                    else if (line.TryParseTag("$RECORDDELAY:", out var recordDelay))
                    {
                        buildConfig.RecordDelay = ParseRange<int>(Evaluate(workloadUnit, recordDelay));
                    }
                    else if (line.TryParseTag("$COMMANDTIMEOUT:", out var commandTimeout))
                    {
                        buildConfig.CommandTimeout = ParseRange<int>(Evaluate(workloadUnit, commandTimeout));
                    }
                    else if (line.TryParseTag("$MODE:", out var queryMode))
                    {
                        // The enum name matches regardless of case.
                        buildConfig.Mode = Enum.Parse<QueryModes>(Evaluate(workloadUnit, queryMode), true);
                    }
                    else if (line.TryParseTag("$SERVER:", out var server))
                    {
                        buildConfig.Server = Evaluate(workloadUnit, server);
                    }
                    else if (line.TryParseTag("$DATABASE:", out var database))
                    {
                        buildConfig.Database = Evaluate(workloadUnit, database);
                    }
                    else if (line.TryParseTag("$APPLICATION:", out var application))
                    {
                        buildConfig.Application = Evaluate(workloadUnit, application);
                    }
                    else if (line.TryParseTag("$USERNAME:", out var userName))
                    {
                        buildConfig.UserName = Evaluate(workloadUnit, userName);
                    }
                    else if (line.TryParseTag("$PASSWORD:", out var password))
                    {
                        // Unlike the other directives, the password bypasses Evaluate. No trailing
                        // comment is stripped and the result is not trimmed here, so text after '
                        // --' stays part of the password.
                        buildConfig.Password = FunctionImplementation.ExecuteMethod(workloadUnit, password);
                    }
                    else if (line.TryParseTag("$INTEGRATEDSECURITY:", out var integratedSecurity))
                    {
                        // bool.Parse accepts 'true' or 'false' in any case and throws on anything
                        // else.
                        buildConfig.IntegratedSecurity = bool.Parse(Evaluate(workloadUnit, integratedSecurity));
                    }
                    else
                    {
                        // Any other line beginning with '$' is rejected instead of being passed on
                        // to the SQL, so a misspelt tag fails the load.
                        if (line.StartsWith('$'))
                        {
                            throw new SWGWorkloadException($"Unknown configuration element: [{line}]");
                        }

                        // Only lines whose trimmed text starts with '--' are dropped; a comment
                        // after code on the same line stays in the SQL.
                        if (!line.StartsWith("--"))
                        {
                            // Lines are rejoined with CRLF, whatever line endings the input used.
                            rawSql.Append(rawLine).Append("\r\n");
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Wraps every failure on the line, including the unknown-tag exception above,
                    // so the message names the offending line. Only the inner exception's message
                    // is kept.
                    throw new SWGWorkloadException($"Failed to parse value for [{line}]: {ex.Message}");
                }
            }

            // Trim removes the final CRLF and any blank lines around the statement.
            buildConfig.Statement = rawSql.ToString().Trim();
            return buildConfig;
        }

        private static string Evaluate(WorkloadUnit workloadUnit, string value)
        {
            // The trailing comment is removed before function evaluation, and the evaluated result
            // is trimmed afterwards.
            return FunctionImplementation.ExecuteMethod(workloadUnit, value.StripTrailingComment()).Trim();
        }

        /// <summary>
        /// Parses a time of day string, converts and returns a TimeSpan.
        /// </summary>
        /// <param name="text"></param>
        /// <returns></returns>
        public static TimeSpan ParseTimeOfDay(string text)
        {
            // DateTime.Parse accepts a bare time such as '14:30' or '2:30 PM' and supplies a date,
            // of which only the time of day is kept. Text that is not a date or time throws.
            return DateTime.Parse(text.Trim(), CultureInfo.InvariantCulture).TimeOfDay; //Check validity.
        }

        /// <summary>
        /// Takes a comma seperated list of day of week values and resolves them to a collection DayOfWeek values.
        /// </summary>
        /// <param name="markup"></param>
        /// <param name="defaultAll"></param>
        /// <returns></returns>
        /// <exception cref="SWGWorkloadException"></exception>
        public static List<DayOfWeek> WeekdayRange(string markup, bool defaultAll = false)
        {
            // Everything from the first '--' onward is cut, even without whitespace before it,
            // unlike StripTrailingComment.
            int commentIndex = markup.IndexOf("--");

            if (commentIndex > -1)
            {
                markup = markup[..commentIndex].Trim();
            }

            var daysOfTheWeek = new DayOfWeek[]
            {
                DayOfWeek.Sunday,
                DayOfWeek.Monday,
                DayOfWeek.Tuesday,
                DayOfWeek.Wednesday,
                DayOfWeek.Thursday,
                DayOfWeek.Friday,
                DayOfWeek.Saturday,
            };

            // Empty entries are dropped, so text such as ',,' yields no days.
            var selectedDays = markup.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

            var runDays = new List<DayOfWeek>();

            // An empty list means all seven days when defaultAll is set, and no days otherwise.
            if (selectedDays.Length == 0)
            {
                if (defaultAll)
                {
                    return daysOfTheWeek.ToList();
                }

                return runDays;
            }

            foreach (string selectedDayString in selectedDays)
            {
                // Each entry resolves to the first day, counting from Sunday, whose English name
                // starts with it, ignoring case. So 'T' gives Tuesday, 'Th' gives Thursday, 'S'
                // gives Sunday, and 'mon' gives Monday.
                var selectedDay = daysOfTheWeek.Where(o => o.ToString()
                    .StartsWith(selectedDayString, StringComparison.InvariantCultureIgnoreCase))
                    .Select(o => (DayOfWeek?)o).FirstOrDefault();

                if (selectedDay == null)
                {
                    throw new SWGWorkloadException($"The specified value {{{selectedDayString}}} could not be resolved to a weekday.");
                }

                // Repeats are skipped and first-seen order is kept, so 'Fri,Mon,Fri' gives Friday,
                // Monday.
                if (!runDays.Contains((DayOfWeek)selectedDay))
                {
                    runDays.Add((DayOfWeek)selectedDay);
                }
            }

            return runDays;
        }

        /// <summary>
        /// Parses a text string for a single value or range.
        /// </summary>
        /// <typeparam name="T">Any type that implements INumber (decimal, int, etc.</typeparam>
        /// <param name="textValue"></param>
        /// <returns></returns>
        /// <exception cref="SWGWorkloadException"></exception>
        public static ParsedValue<T> ParseRange<T>(string textValue)
            where T : INumber<T>
        {
            // Removes a trailing ' --' comment, so only the value reaches the split.
            textValue = textValue.StripTrailingComment();

            var result = new ParsedValue<T>();

            // '10' splits into one part and '5:20' into two. '1:2:3' gives three parts and is
            // rejected; empty text gives one empty part, which ParseNumber rejects.
            var parts = textValue.Trim().Split(':');

            if (parts.Length == 1)
            {
                result.Single = ParseNumber<T>(parts[0]);
                result.IsSingleValue = true;
            }
            else if (parts.Length == 2)
            {
                result.Min = ParseNumber<T>(parts[0]);
                result.Max = ParseNumber<T>(parts[1]);
                result.IsSingleValue = false;
            }
            else
            {
                throw new SWGWorkloadException("Syntax error, expected a single value or a range separated by a colon.");
            }

            return result;
        }

        /// <summary>
        /// Parses a number in invariant culture. A malformed number throws.
        /// </summary>
        public static T ParseNumber<T>(string text)
            where T : INumber<T>
        {
            // NumberStyles.Number allows a sign, a decimal point and thousands separators, so
            // '1,000' parses as 1000. It does not allow exponents.
            return T.Parse(text.Trim(), NumberStyles.Number, CultureInfo.InvariantCulture);
        }
    }
}
