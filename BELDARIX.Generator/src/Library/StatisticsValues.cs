/*
 * Holds counters accumulated since CollectionTime, which is set when the object is created.
 * Per-second rates divide each counter by the time elapsed since then, measured again on every
 * read.
 */
namespace BELDARIX.Generator.Library
{
    public class StatisticsValues
    {
        public DateTime CollectionTime { get; set; } = DateTime.UtcNow;
        public double Commands { get; set; }
        public double RecordsRead { get; set; }
        public double FieldsRead { get; set; }
        public double Duration { get; set; } // Global value - reflects what SQL Server tells us.
        public double PhysicalReads { get; set; }
        public double LogicalReads { get; set; }
        public double PhysicalWrites { get; set; }
        public double CpuTime { get; set; }

        public double CommandsPerSecond => Commands / DeltaSeconds;
        public double RecordsReadPerSecond => RecordsRead / DeltaSeconds;
        public double FieldsReadPerSecond => FieldsRead / DeltaSeconds;

        public double DeltaSeconds => DeltaMilliseconds / 1000.0;
        public double DeltaMilliseconds
        {
            get
            {
                // Example: 500 commands read 2,000 ms after creation give 250 commands per second.
                // A zero interval is replaced by 1 ms.
                var ms = (DateTime.UtcNow - CollectionTime).TotalMilliseconds;
                return ms != 0 ? ms : 1; //Never divide by zero.
            }
        }
    }
}
