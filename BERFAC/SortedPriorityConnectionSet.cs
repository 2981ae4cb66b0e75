using System.Collections.Generic;

namespace BERFAC
{
    /// <summary>
    /// The connections in the order of their priorities.
    /// </summary>
    public class SortedPriorityConnectionSet : SortedSet<PriorityConnection>
    {
        public SortedPriorityConnectionSet(IComparer<PriorityConnection> comparer)
            : base(comparer)
        {
        }

        /// <summary>
        /// Numbers the connections 1..n in their order, so that no two share a priority.
        /// </summary>
        public void ResolvePriorities()
        {
            int priority = 1;
            foreach (PriorityConnection connection in this)
            {
                connection.Priority = priority++;
            }
        }
    }
}
