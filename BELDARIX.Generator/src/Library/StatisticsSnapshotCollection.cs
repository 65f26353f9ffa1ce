/*
 * Gathers one snapshot per workload, as filled by the group, and exposes totals summed across
 * them, recomputed on every read. Rates are summed as well, so CommandsPerSecond gives the
 * combined throughput of all snapshots.
 */
namespace BELDARIX.Generator.Library
{
    public class StatisticsSnapshotCollection
    {
        public List<StatisticsSnapshot> Collection { get; set; } = new();

        public void Add(StatisticsSnapshot item)
        {
            Collection.Add(item);
        }

        /// <summary>
        /// Set by the caller separately from Collection; it is not derived from the snapshots.
        /// </summary>
        public int WorkloadCount { get; set; }

        public double ThreadCount => Collection.Sum(o => o.ThreadCount);
        public double CommandsPerSecond => Collection.Sum(o => o.Values.CommandsPerSecond);
        public double RecordsReadPerSecond => Collection.Sum(o => o.Values.RecordsReadPerSecond);
        public double FieldsReadPerSecond => Collection.Sum(o => o.Values.FieldsReadPerSecond);
        public double Duration => Collection.Sum(o => o.Values.Duration);
        public double PhysicalReads => Collection.Sum(o => o.Values.PhysicalReads);
        public double LogicalReads => Collection.Sum(o => o.Values.LogicalReads);
        public double PhysicalWrites => Collection.Sum(o => o.Values.PhysicalWrites);
        public double CpuTime => Collection.Sum(o => o.Values.CpuTime);
    }
}
