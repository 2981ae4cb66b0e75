using System;
using GarralorWiFiHost;

namespace BERFAC
{
    /// <summary>
    /// A connection with its priority for sharing. Two are equal when they are the same device.
    /// </summary>
    public class PriorityConnection
    {
        public PriorityConnection(SharableConnection connection, int priority)
        {
            SharableConnection = connection;
            Priority = priority;
        }

        public SharableConnection SharableConnection { get; private set; }

        public string DeviceName
        {
            get { return SharableConnection.DeviceName; }
        }

        public Guid Guid
        {
            get { return SharableConnection.Guid; }
        }

        public string Name
        {
            get { return SharableConnection.Name; }
        }

        public int Priority { get; set; }

        public bool Exclude { get; set; }

        public override bool Equals(object obj)
        {
            PriorityConnection other = obj as PriorityConnection;
            return other != null && other.Guid == Guid;
        }

        public override int GetHashCode()
        {
            return Guid.GetHashCode();
        }

        /// <summary>
        /// The line that the priorities list shows.
        /// </summary>
        public override string ToString()
        {
            return Priority + ". " + DeviceName + (Exclude ? " (Don't Use)" : string.Empty);
        }
    }
}
