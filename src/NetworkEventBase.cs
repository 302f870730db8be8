using Carbon.Core;
using Carbon.Core.Events;
using Carbon.Core.Unity;

namespace Carbon.Network
{
    /// <summary>
    /// A base class for network events that are addressed to a destination group.
    /// </summary>
    public abstract class NetworkEventBase : EventBase
    {
        /// <summary>
        /// The unique ID value for the destination group.
        /// </summary>
        public ulong DestinationGroupID { get; private set; }

        protected NetworkEventBase(ulong destinationGroupID)
        {
            this.DestinationGroupID = destinationGroupID;
        }
    }
}
