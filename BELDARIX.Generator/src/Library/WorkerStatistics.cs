/*
 * Accumulates per-interval workload counters under one lock, so worker threads can record
 * commands, records and server metrics at the same time. CollectSnapshot hands out the current
 * values and starts a fresh set, so each snapshot covers the time since the previous call. The
 * thread count is carried over, not reset.
 */
using BELDARIX.Engine;

namespace BELDARIX.Generator.Library;

public class WorkerStatistics(WorkloadUnit workloadUnit)
{
    private readonly WorkloadUnit _workloadUnit = workloadUnit;
    private int _threadCount = 0;
    private readonly object _sync = new();

    private StatisticsValues _snapshot = new();

    public StatisticsSnapshot CollectSnapshot()
    {
        lock (_sync)
        {
            StatisticsSnapshot snapshot = new()
            {
                Values = _snapshot,
                ThreadCount = _threadCount,
                FileName = _workloadUnit.FileName,
            };

            // Replacing the object rather than zeroing it keeps later Add calls from changing the
            // snapshot just returned.
            _snapshot = new();

            return snapshot;
        }
    }

    public int ThreadCount { get { lock (_sync) { return _threadCount; } } }

    public void IncrementThreadCount()
    {
        lock (_sync)
        {
            _threadCount++;
        }
    }

    public void DecrementThreadCount()
    {
        lock (_sync)
        {
            _threadCount--;
        }
    }

    public void AddCommand()
    {
        lock (_sync)
        {
            _snapshot.Commands++;
        }
    }

    public void AddRecord(int fieldCount)
    {
        lock (_sync)
        {
            _snapshot.RecordsRead++;
            // fieldCount is summed, so two records of 5 fields give RecordsRead 2 and FieldsRead
            // 10.
            _snapshot.FieldsRead += fieldCount;
        }
    }

    public void AddServerMetrics(double duration, double physicalReads, double logicalReads, double physicalWrites, double cpuTime)
    {
        lock (_sync)
        {
            _snapshot.Duration += duration;
            _snapshot.PhysicalReads += physicalReads;
            _snapshot.LogicalReads += logicalReads;
            _snapshot.PhysicalWrites += physicalWrites;
            _snapshot.CpuTime += cpuTime;
        }
    }
}
