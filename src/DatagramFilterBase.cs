namespace Carbon.Network
{
    /// <summary>
    /// Base class for implementing simple filtering of datagrams. The class acts as
    /// both an IDatagramRouter and a IDatagramHandler which means it can be used
    /// at any point in a datagram propagation pipeline. To define a filter it is necessary
    /// to provide and implementation for AllowDatagram(), which determines whether the
    /// filter will allow or reject a specified datagram based on endpoint and datagram.
    /// </summary>
    public abstract class DatagramFilterBase : IDatagramRouter
    {
        /// <summary>
        /// Initialised with an empty delegate so the event is never null, even with no subscribers.
        /// </summary>
        public event DatagramHandlerDelegate OnDatagramReceived = delegate { };

        /// <summary>
        /// Method to determine whether to forward a datagram route through the filter.
        /// </summary>
        /// <param name="endpoint">The endpoint addressed in the datagram.</param>
        /// <param name="datagram">The datagram to be filtered.</param>
        /// <returns>True if the datagram should be forwarded, otherwise false.</returns>
        protected abstract bool AllowDatagram(IEndpoint endpoint, Datagram datagram);

        /// <summary>
        /// Implements the IDatagramRouter pipeline. Calls AllowDatagram() to determine
        /// whether the datagram should be forwarded; if the filter allows the datagram
        /// then the OnDatagramReceived event will be triggered (allowing routing to
        /// continue down the pipline) otherwise nothing will happen.
        /// </summary>
        /// <param name="endpoint">The endpoint addressed in the datagram.</param>
        /// <param name="datagram">The datagram to route.</param>
        public bool RouteDatagram(IEndpoint endpoint, Datagram datagram){
            // The return value tells a caller holding several routers whether this filter took the
            // datagram. The endpoint store stops at the first router that returns true.
            if (this.AllowDatagram(endpoint, datagram)) {
                // Returns true as soon as the filter allows the datagram, even if no subscriber
                // acts on it.
                this.OnDatagramReceived?.Invoke(endpoint, datagram);
                return true;
            }
            return false;
        }
    }
}
