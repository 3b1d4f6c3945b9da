using System.Collections.Generic;

namespace Com.Jalsarix.RcCore
{
    /// <summary>
    /// An array of KVM port structures.
    /// </summary>
    public class KvmPortList : List<KvmPort>
    {
        /// <summary>
        /// Constructs an empty KVM port list.
        /// </summary>
        public KvmPortList()
        {
        }

        /// <summary>
        /// Returns string representation of the list.
        /// </summary>
        /// <returns>String with the list elements.</returns>
        public override string ToString()
        {
            string str = "KVM Port list with " + Count + " entries:\n";

            // Each port adds one line after the header. For example, two ports give three lines.
            foreach (KvmPort port in this)
                str += port.ToString() + "\n";

            return str;
        }

        /// <summary>
        /// Constructs a KVM port list with the specified initial
        /// capacity.
        /// </summary>
        /// <param name="capacity">Initial capacity of the list.</param>
        public KvmPortList(int capacity) : base(capacity) { }

        /// <summary>
        /// Constructs a KVM port list by copying the elements
        /// of the given collection to the new list.
        /// </summary>
        /// <param name="collection">KVM port collection to copy.</param>
        public KvmPortList(IEnumerable<KvmPort> collection)
        {
            // Each port is cloned through KvmPort's copy constructor, so the new list shares no
            // port objects with the source. collection must not be null.
            foreach (KvmPort port in collection)
                this.Add( new KvmPort( port ) );
        }
    }
}
