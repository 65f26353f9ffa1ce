/*
 * Holds one workload file's name, its thread count and its statistics values as a single record.
 */
namespace BELDARIX.Generator.Library
{
    public class StatisticsSnapshot
    {
        public int ThreadCount { get; set; }
        public StatisticsValues Values { get; set; } = new();
        public string FileName { get; set; } = "";
    }
}
