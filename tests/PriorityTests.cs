/*
 * Checks SortedPriorityConnectionSet ordered by PriorityConnectionComparator. Membership follows
 * the connection rather than its priority number, and ResolvePriorities renumbers members in their
 * sorted order.
 */
using System;
using System.Linq;
using BERFAC;
using GarralorWiFiHost;
using Xunit;

namespace Tests
{
    public class PriorityTests
    {
        private static PriorityConnection Connection(string name, int priority)
        {
            // Each call gets a fresh Guid, so two connections built from the same name are still
            // distinct.
            return new PriorityConnection(new SharableConnection() { DeviceName = name, Guid = Guid.NewGuid(), Name = name }, priority);
        }

        [Fact]
        public void ConnectionHeldAtAnotherPriorityIsFound()
        {
            SortedPriorityConnectionSet set = new SortedPriorityConnectionSet(new PriorityConnectionComparator());
            PriorityConnection wired = Connection("Wired", 3);
            set.Add(wired);

            // The same SharableConnection at priority 1 instead of 3 still counts as contained,
            // while a different connection at priority 3 does not.
            Assert.True(set.Contains(new PriorityConnection(wired.SharableConnection, 1)));
            Assert.False(set.Contains(Connection("Mobile", 3)));
        }

        [Fact]
        public void ResolvePrioritiesRenumbersInOrder()
        {
            SortedPriorityConnectionSet set = new SortedPriorityConnectionSet(new PriorityConnectionComparator());
            set.Add(Connection("Third", 9));
            set.Add(Connection("First", 2));
            set.Add(Connection("Second", 5));

            set.ResolvePriorities();

            Assert.Equal(new[] { "First", "Second", "Third" }, set.Select(c => c.DeviceName));
            // The priorities 2, 5 and 9 become 1, 2 and 3, which closes the gaps and keeps the
            // order.
            Assert.Equal(new[] { 1, 2, 3 }, set.Select(c => c.Priority));
        }
    }
}
