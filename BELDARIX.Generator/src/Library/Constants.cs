namespace BELDARIX.Generator.Library
{
    public static class Constants
    {
        /// <summary>
        /// How a workload's statement is executed: Query reads the rows it returns, NonQuery only runs it.
        /// </summary>
        public enum QueryModes
        {
            Query,
            NonQuery
        }
    }
}
