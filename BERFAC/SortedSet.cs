using System.Collections.Generic;
using System.Linq;

namespace BERFAC
{
    /// <summary>
    /// A sorted set that is ordered by its comparer, but whose Contains asks the items' own Equals.
    /// An item that is already held under another order is found.
    /// </summary>
    public class SortedSet<T> : System.Collections.Generic.SortedSet<T>
    {
        public SortedSet(IComparer<T> comparer)
            : base(comparer)
        {
        }

        public new bool Contains(T item)
        {
            return this.Any(held => held.Equals(item));
        }
    }
}
