using System.Collections.Generic;

namespace BERFAC
{
    /// <summary>
    /// Orders connections by priority, then by Guid.
    /// </summary>
    public class PriorityConnectionComparator : IComparer<PriorityConnection>
    {
        public int Compare(PriorityConnection x, PriorityConnection y)
        {
            int byPriority = x.Priority.CompareTo(y.Priority);
            return byPriority != 0 ? byPriority : x.Guid.CompareTo(y.Guid);
        }
    }
}
