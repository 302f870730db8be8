using System;
using System.Collections.Generic;

namespace Carbon.Network
{
    /// <summary>
    /// This class acts as both an IDatagramRouter and a IDatagramHandler.
    /// This means that it can be used at any point in a datagram propagation
    /// pipeline. The router forwards datagrams either on a white-list (inclusive)
    /// or balcklist (exclusive) basis. Building blocks to allow for definition of
    /// more complex filtering (based on endpoint as well as datagram) are provided
    /// through inheratance.
    /// </summary>
    public sealed class TypeFilteredDatagramRouter : DatagramFilterBase
    {
        /// <summary>
        /// Inclusive forwards only the listed types. Exclusive forwards everything except the
        /// listed types.
        /// </summary>
        public enum FilterMode
        {
            Inclusive,
            Exclusive
        }

        private FilterMode mMode;
        /// <summary>
        /// A set, so adding a type twice or removing one that is absent has no effect.
        /// </summary>
        private HashSet<uint> mFilteredDatagramTypes;

        /// <summary>
        /// Sets up the instance for filtered routing.
        /// </summary>
        /// <param name="mode">Specifies whether the router is inclusive or exclusive.</param>
        public TypeFilteredDatagramRouter(FilterMode mode) {
            this.mMode = mode;
            this.mFilteredDatagramTypes = new HashSet<uint>();
        }

        /// <summary>
        /// Adds a datagram type to the filtered list.
        /// </summary>
        /// <param name="datagramType">The datagram type to add.</param>
        public void AddDatagramType(uint datagramType)
        {
            this.mFilteredDatagramTypes.Add(datagramType);
        }

        /// <summary>
        /// Removes a datagram type from the filtered list.
        /// </summary>
        /// <param name="datagramType">The datagram type to remove.</param>
        public void RemoveDatagramType(uint datagramType)
        {
            this.mFilteredDatagramTypes.Remove(datagramType);
        }

        /// <summary>
        /// Determines whether to forward the datagram based on the current filter mode
        /// and datagram type relative to the list of types.
        /// </summary>
        /// <param name="endpoint">The endpoint of the datagram (not considered for this type).</param>
        /// <param name="datagram">The datagram to accept or reject.</param>
        /// <returns>Whether to accept or reject the datagram for forwarding.</returns>
        protected override bool AllowDatagram(IEndpoint endpoint, Datagram datagram)
        {
            // Only the datagram type is checked; the endpoint is ignored.
            bool found = this.mFilteredDatagramTypes.Contains(datagram.DatagramType);
            switch (this.mMode) {
                // With an empty set, Inclusive rejects every datagram.
                case FilterMode.Inclusive:
                    return found;
                // With an empty set, Exclusive forwards every datagram.
                case FilterMode.Exclusive:
                    return !found;
            }
            // Reached only for a FilterMode value outside the two declared members; such datagrams
            // are rejected.
            return false;
        }
    }
}
