using System;
using System.Collections.Generic;
using Carbon.Network;
using Carbon.Core;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// A basic IEndpointStore that protects all endpoints behind 32 bit identifiers. The store
    /// also implements IDatagramRouter to maintain independent per endpoint channels between
    /// an activate transport layer (that is routed through the store) and any handlers
    /// attached to the endpoint (through the store).
    /// </summary>
    public sealed class CarbonEndpointStore : ProtocolSuiteAspect, IEndpointStore
    {
        public struct Settings
        {
            private ushort mMaxEndpoints;

            public ushort MaxEndpoints {
                get {
                    return this.mMaxEndpoints;
                }
                set {
                    // value & (value - 1) clears the lowest set bit, so it is zero only for powers
                    // of two. For example, 64 & 63 = 0 is accepted, and 48 & 47 = 32 is rejected.
                    // A rejected value is logged and the previous value kept; a default Settings
                    // holds 0.
                    if (value == 0 || (value & value - 1) != 0) {
                        CarbonDebug.Error("Invalid max endpoints. Value {0} is not a power 2 in [1, 65535].", value);
                        return;
                    }
                    this.mMaxEndpoints = value;
                }
            }
        }

        private class EndpointManagementContext
        {
            public const uint kInvalidEndpointID = UInt32.MaxValue;

            private const int kInitialQueueCapacity = 8;

            /// <summary>
            /// One FIFO per endpoint. Datagrams wait here until PropagateDatagrams hands them to
            /// the endpoint's handlers.
            /// </summary>
            private readonly Queue<Datagram> mDatagramQueue = new Queue<Datagram>(kInitialQueueCapacity);

            public readonly int mIndex;

            public uint mRefCount;
            public uint mEndpointID;
            public IEndpoint mEndpoint;
            public Dictionary<string, IDatagramRouter> mHandlers = new Dictionary<string, IDatagramRouter>();

            public EndpointManagementContext(int index) {
                this.mIndex = index;
            }

            public void Set(uint endpointID, IEndpoint endpoint) {
                this.mEndpointID = endpointID;
                this.mEndpoint = endpoint;
            }

            public void Clear() {
                this.mDatagramQueue.Clear();
                this.mHandlers.Clear();
                this.mRefCount = 0;
                // Resets the ID to UInt32.MaxValue, this context's marker for a slot with no
                // endpoint.
                this.mEndpointID = EndpointManagementContext.kInvalidEndpointID;
                this.mEndpoint = null;
            }

            public int QueuedDatagramCount {
                get {
                    return this.mDatagramQueue.Count;
                }
            }

            public bool TryDequeueDatagram(out Datagram datagram) {
                if (this.mDatagramQueue.Count == 0) {
                    datagram = null;
                    return false;
                }
                datagram = this.mDatagramQueue.Dequeue();
                return true;
            }

            public void EnqueueDatagram(Datagram datagram) {
                this.mDatagramQueue.Enqueue(datagram);
            }
        }

        /// <summary>
        /// Invalid endpoint ID. Used internally to indicate a possible error (when returned from methods)
        /// and used externally through consistency checks against endpoint state.
        /// </summary>
        public uint InvalidEndpointID {
            get {
                return EndpointManagementContext.kInvalidEndpointID;
            }
        }

        public event UnknownUnsolicitedContactDelegate OnUnsolicitedContact = delegate { };
        public event PeerDescriptorUpdated OnPeerDescriptorUpdated = delegate { };

        private uint mEndpointIDMask;
        private uint mEndpointStoreID;
        private uint mNextEndpointID;
        private ChannelFilteredDatagramRouter mDatagramRouter;
        private EndpointManagementContext[] mManagementContexts;
        private Stack<int> mManagementContextFreeList;
        private Dictionary<uint, EndpointManagementContext> mEndpointIDContext;
        private Dictionary<IEndpoint, EndpointManagementContext> mEndpointContext;
        private DatagramFactory mFactory;
        private ITransportManager mTransport;
        private IPeerDescriptor mLocalPeerDescriptor;

        /// <summary>
        /// Initializes the EnpointStore, creates the management contexts and samples the channel creation parameters for use in its life cycle.
        /// </summary>
        /// <param name="settings">The settings to use to construct the EnpointStore.</param>
        public CarbonEndpointStore(Settings settings) {
            this.mEndpointIDMask = 0u;
            this.mEndpointStoreID = 0u;
            this.mNextEndpointID = 0u;
            // Excludes no channel, so every datagram from the transport reaches the store's queues.
            this.mDatagramRouter = new ChannelFilteredDatagramRouter(ChannelFilteredDatagramRouter.FilterMode.Exclusive, default(ChannelFilteredDatagramRouter.Filter));
            this.mDatagramRouter.OnDatagramReceived += this.HandleDatagramFromTransport;
            // The context pool is fixed at MaxEndpoints. Once every slot is taken, registration
            // fails until an ID is released.
            this.mManagementContexts = new EndpointManagementContext[settings.MaxEndpoints];
            this.mManagementContextFreeList = new Stack<int>(settings.MaxEndpoints);
            this.mEndpointIDContext = new Dictionary<uint, EndpointManagementContext>();
            this.mEndpointContext = new Dictionary<IEndpoint, EndpointManagementContext>();
            this.mFactory = null;
            this.mTransport = null;
            this.mLocalPeerDescriptor = null;
            for (int i = 0; i < this.mManagementContexts.Length; i++) {
                // Every slot index starts on the free stack, so the first acquisitions pop the
                // highest indices first.
                this.mManagementContextFreeList.Push(i);
                this.mManagementContexts[i] = new EndpointManagementContext(i);
            }
        }

        /// <summary>
        /// Defines the range of identifiers for endpoints for a single store using an identifier and mask. All incoming endpoints
        /// will be redefined in the range [storeID : storeID + ~storeIDMask].
        /// </summary>
        /// <param name="endpointStoreID">The base value of the endpoint identifier range.</param>
        /// <param name="endpointStoreIDMask">The mask at which the base value will be ANDed with incoming endpoints.</param>
        public void ConfigureEndpointRange(uint endpointStoreID, uint endpointStoreIDMask) {
            // The mask marks the bits that hold the store ID. Those bits are stripped from
            // incoming IDs and OR-ed back on IDs handed out.
            this.mEndpointStoreID = endpointStoreID;
            this.mEndpointIDMask = endpointStoreIDMask;
        }

        /// <summary>
        /// Copies an endpoint. This method assumes that a separate unique ID is associated with the incoming endpoint prior to calling.
        /// </summary>
        /// <param name="endpoint">The endpoint to be copied.</param>
        /// <returns>True if copied, otherwise false.</returns>
        public bool ImprintEndpoint(IEndpoint endpoint) {
            IEndpoint copyEp;
            if (!endpoint.Copy(out copyEp)) {
                return false;
            }
            uint endpointID;
            return this.RegisterPeer(copyEp, out endpointID);
        }

        /// <summary>
        /// Creates a managed environment for the endpoint. Each endpoint will be assigned a new ID masked by the Endpoint Store ID and mask. The
        /// endpoint is then bound to an instance structure that manages its distribution through this instance.
        /// </summary>
        /// <param name="endPoint">The endpoint to be registered in this store.</param>
        /// <param name="endpointID">A out parameter to be set to the invalid ID if unsuccessful; otherwise to the newly assigned ID.</param>
        /// <returns>true if successfully registered.</returns>
        public bool RegisterPeer(IEndpoint endPoint, out uint endpointID) {
            // An endpoint may map to only one context, so a duplicate is refused before a slot
            // and ID are acquired.
            if (this.mEndpointContext.ContainsKey(endPoint)) {
                CarbonDebug.Error("RegisterPeer failed at indexing endpoint.");
                endpointID = this.InvalidEndpointID;
                return false;
            }
            if (!this.AcquireManagementContext(endPoint as CarbonEndpoint, out endpointID)) {
                return false;
            }
            EndpointManagementContext ctx;
            // Looks the context up by the internal ID, because AcquireManagementContext returns
            // the external ID with the store bits added.
            if (!this.mEndpointIDContext.TryGetValue(GetInternalEndpointID(endpointID), out ctx)) {
                CarbonDebug.Error("RegisterPeer failed at getting endpoint ID", endpointID);
                return false;
            }
            this.mEndpointContext.Add(endPoint, ctx);
            this.mTransport.AddRef(endPoint);
            return true;
        }

        /// <summary>
        /// Releases an endpointID that was allocated to an endpoint. The ID will be immediately be flagged as available for
        /// reallocation.
        /// </summary>
        /// <param name="endpointID">The ID to be unregistered.</param>
        public void UnregisterPeer(uint endpointID) {
            IEndpoint endpoint;
            if (this.TryGetEndpoint(endpointID, out endpoint)) {
                this.mTransport.DelRef(endpoint);
            }
            this.ReleaseManagementContext(endpointID);
        }

        /// <summary>
        /// Attempts to lookup an endpoint by its allocated ID. If the ID is invalid then there is no peer that
        /// matches the request and the call will return false; otherwise endpoint will be set to the resolved
        /// endpoint and true will be returned.
        /// </summary>
        /// <param name="endpointID">The ID of the endpoint to seek.</param>
        /// <param name="endpoint">The endpoint reference to be written to if the ID is valid.</param>
        /// <returns>True if the endpoint is resolved; otherwise false.</returns>
        public bool TryGetEndpoint(uint endpointID, out IEndpoint endpoint) {
            // Callers may pass either the external or the internal form; masking makes both
            // resolve to the same entry.
            endpointID = GetInternalEndpointID(endpointID);
            EndpointManagementContext ctx;
            if (!this.mEndpointIDContext.TryGetValue(endpointID, out ctx)) {
                endpoint = null;
                return false;
            }
            endpoint = ctx.mEndpoint;
            return true;
        }

        /// <summary>
        /// Attempts to send a datagram across the transport layer to the endpoint resolved from the
        /// ID. If the ID is invalid, then no datagram will be created and the call returns false;
        /// otherwise a Datagram will be passed out.
        /// </summary>
        /// <param name="dstEndpointID">The ID to resolve and send a data to.</param>
        /// <param name="datagram">The datagram to attempt to send to the resolved endpoint.</param>
        /// <returns>True if the ID and underlying endpoint are resolved; otherwise false and the datagram was not sent.</returns>
        public bool SendDatagram(uint dstEndpointID, Datagram datagram) {
            dstEndpointID = GetInternalEndpointID(dstEndpointID);
            EndpointManagementContext ctx;
            if (!this.mEndpointIDContext.TryGetValue(dstEndpointID, out ctx)) {
                CarbonDebug.Error("Cannot send datagram to unknown endpoint ID: {0:16X} {0}", dstEndpointID);
                return false;
            }
            // Sends immediately through the transport. Only incoming datagrams are queued per
            // endpoint.
            this.mTransport.SendTo(ctx.mEndpoint, datagram);
            return true;
        }

        /// <summary>
        /// Associates a wrapper for a datagram handler with a specific endpoint managed by this store.
        /// </summary>
        /// <param name="endpointID">The endpoint store-managed ID under which to associated  the handler.</param>
        /// <param name="handler">The handle object to associate with endpoint.</param>
        /// <param name="handlerName">A name to associate with the handler wrapper.</param>
        public void AddDatagramHandler(uint endpointID, IDatagramRouter handler, string handlerName) {
            endpointID = GetInternalEndpointID(endpointID);
            EndpointManagementContext context;
            if (!this.mEndpointIDContext.TryGetValue(endpointID, out context)) {
                CarbonDebug.DisplayError("CarbonEndpointStore::AddDatagramHandler() - Unable to add handler '{0}'. Invalid endpoint ID: {1}.", handlerName, endpointID);
                return;
            }
            // Dictionary.Add throws if a handler with the same name is already attached to this
            // endpoint.
            context.mHandlers.Add(handlerName, handler);
        }

        /// <summary>
        /// Removes the datagram handler from an endpoint managed under the datagram store based on the
        /// supplied name of the handler mount.
        /// </summary>
        /// <param name="endpointID">The endpoint store-managed ID under which to disassociate the handler.</param>
        /// <param name="handlerName">The name of the route to remove.</param>
        public void RemoveDatagramHandler(uint endpointID, string handlerName) {
            endpointID = GetInternalEndpointID(endpointID);
            EndpointManagementContext context;
            if (!this.mEndpointIDContext.TryGetValue(endpointID, out context)) {
                CarbonDebug.DisplayError("CarbonEndpointStore::RemoveDatagramHandler() - Unable to remove handler '{0}'. Invalid endpoint ID: {1}.", handlerName, endpointID);
                return;
            }
            // Removing a name that is not attached has no effect.
            context.mHandlers.Remove(handlerName);
        }

        /// <summary>
        /// Binds the start and stop callbacks of the suite and subscribes to local peer descriptor changes
        /// and received datagrams.
        /// </summary>
        /// <param name="hooks">Protocol suite hooks to bind to start/stop callbacks side-effect free.</param>
        /// <param name="notifier">Network status notifier; the transport is taken from the suite.</param>
        /// <exception cref="System.Exception">Throws if there is no configured Datagram Factory in the Protocol Suite</exception>
        protected override void OnBindSuite(IProtocolSuiteAspectHooks hooks, INetworkStatusNotifier notifier) {
            hooks.OnStartSuite += this.OnStartSuite;
            hooks.OnStopSuite += this.OnStopSuite;
            hooks.OnUpdateSuite += this.UpdateContexts;
            this.mFactory = this.Suite.Factory;
            if ( null == mFactory) {
                throw new System.Exception("The Carbon End Point Store requires a registered datagram factory in the suite");
            }
            this.mTransport = this.Suite.Transport;
            this.mTransport.OnLocalPeerDescriptorUpdated += this.OnLocalPeerDescriptorUpdate;
            this.mTransport.OnDatagramReceived += this.OnDatagramReceived;
        }

        /// <summary>
        /// Synchronous processing of descriptor changes.
        /// </summary>
        /// <param name="descriptor">The updated descriptor.</param>
        protected void OnLocalPeerDescriptorUpdate(IPeerDescriptor descriptor) {
            this.mLocalPeerDescriptor = descriptor;
        }

        protected void OnDatagramReceived ( IEndpoint e, Datagram d ) => this.mDatagramRouter.RouteDatagram(e,d);

        /// <summary>
        /// Acquires the datagram factory of the parent suite.
        /// </summary>
        protected override void OnRegisterDatagramBuilders() {
            this.mFactory = this.Suite.Factory;
        }

        /// <summary>
        /// Called when the suite is started. Re-applies the last known local descriptor.
        /// </summary>
        private void OnStartSuite() {

            // Replays the last known descriptor, so state received before the start is applied.
            if (null != this.mLocalPeerDescriptor) {
                this.OnLocalPeerDescriptorUpdate(this.mLocalPeerDescriptor);
            }
        }

        /// <summary>
        /// Called when the suite is stopped.
        /// </summary>
        private void OnStopSuite() {

        }

        private void UpdateContexts() {
            // Walks the slot array, so handlers may register and unregister peers meanwhile.
            foreach (var managementContext in this.mManagementContexts ) {
                this.PropagateDatagrams(managementContext);
            }
        }

        private void PropagateDatagrams(EndpointManagementContext context) {
            Datagram datagram;
            // Hands over every queued datagram, in the order they arrived.
            while (context.TryDequeueDatagram(out datagram)) {
                this.HandleDatagram(context, datagram);
            }
            datagram = null;
        }

        /// <summary>
        /// Routes a datagram to the handlers attached to an endpoint, stopping at the first handler
        /// that accepts it.
        /// </summary>
        /// <param name="context">The endpoint context to use to determine the channel and drive delegates</param>
        /// <param name="datagram">The datagram instance received from transport.</param>
        private void HandleDatagram(EndpointManagementContext context, Datagram datagram) {
            // Handlers run in dictionary order, and only the first one whose RouteDatagram returns
            // true receives the datagram.
            foreach (var handler in context.mHandlers.Values) {
                if (handler.RouteDatagram(context.mEndpoint, datagram)) {
                    break;
                }
            }
        }

        /// <summary>
        /// Removes the store's masking of an ID. This allows users of endpoint stores to be exposed to
        /// unique endpointIDs while the store works with locally unique IDs in its own scope.
        /// </summary>
        /// <param name="endpointID">The endpointID to unmask.</param>
        /// <returns>The local endpointID that will be interpreted by this store instance.</returns>
        private uint GetInternalEndpointID(uint endpointID) {
            // Clears the mask bits. For example, with mask 0xFFFF0000, ID 0x00030005 becomes
            // 0x00000005.
            return endpointID & ~this.mEndpointIDMask;
        }

        /// <summary>
        /// Allocates and configures a context for a new endpoint to be assigned in the endpoint store. Each
        /// context has managed handlers over datagram handling. The total number of contexts is configured
        /// by the store when it is constructed so if a new context cannot be acquired. The context will be
        /// assigned a new local endpoint ID to look it up using the synchronized method (to resolve a remote
        /// endpoint). Handlers for each context are also returned from lookups.
        /// </summary>
        /// <param name="endpoint">The new endpont to bind to a new datagram managemnt context.</param>
        /// <param name="endpointID">The new endpoint ID that was assigned to the endpoint; the invalid ID if an error occurs.</param>
        /// <returns>True if the endpoint context was allocated; otherwise false and an error was logged.</returns>
        private bool AcquireManagementContext(CarbonEndpoint endpoint, out uint endpointID) {
            if (this.mManagementContextFreeList.Count == 0) {
                CarbonDebug.Error("Cannot regsiter new endpoint - exceeded maximum endpoint count.");
                endpointID = this.InvalidEndpointID;
                return false;
            }
            int contextIndex = this.mManagementContextFreeList.Pop();
            EndpointManagementContext context = this.mManagementContexts[contextIndex];
            // The counter keeps rising across releases, so freed IDs are not handed out again
            // straight away. When it wraps around, masking maps it back into the local range.
            uint sanitizedEndpointID = GetInternalEndpointID(mNextEndpointID++);
            // Skips the ID whose external form is InvalidEndpointID, and any ID still held by a live
            // endpoint. This loop assumes a free ID exists in the masked range.
            while ((this.mEndpointStoreID | sanitizedEndpointID) == this.InvalidEndpointID || this.mEndpointIDContext.ContainsKey(sanitizedEndpointID)) {
                sanitizedEndpointID = GetInternalEndpointID(mNextEndpointID++);
            }
            context.Set(sanitizedEndpointID, endpoint);
            this.mEndpointIDContext.Add(sanitizedEndpointID, context);
            // The external ID carries the store's bits. For example, store ID 0x00030000 with
            // internal ID 5 gives 0x00030005.
            endpointID = this.mEndpointStoreID | sanitizedEndpointID;
            return true;
        }

        /// <summary>
        /// Unsets a given contexts unique descriptors and ID's. The context is also enqueued back into the mamnagement
        /// context to be reused.
        /// </summary>
        /// <param name="endpointID">The if of the endpoint to release.</param>
        private void ReleaseManagementContext(uint endpointID) {
            endpointID = GetInternalEndpointID(endpointID);
            EndpointManagementContext context;
            if (!this.mEndpointIDContext.TryGetValue(endpointID, out context)) {
                CarbonDebug.Error("Failed to release endpoint context for ID {0:16X} {0}. No such endpoint registered.", endpointID);
                return;
            }
            if (context.mEndpoint != null) {
                // Removes the endpoint index before Clear nulls mEndpoint, because after Clear the
                // key would be lost.
                this.mEndpointContext.Remove(context.mEndpoint);
            }
            context.Clear();
            this.mManagementContextFreeList.Push(context.mIndex);
            this.mEndpointIDContext.Remove(endpointID);
        }

        /// <summary>
        /// Adds a datagram to a management contexts queue of messages to be propagated to its handlers. If
        /// no such context exists for the endpoint an error is logged.
        /// </summary>
        /// <param name="src">The endpoint from which the datagram originated.</param>
        /// <param name="datagram">The datagram to be sorted in a channel.</param>
        private void HandleDatagramFromTransport(IEndpoint src, Datagram datagram) {
            EndpointManagementContext context;
            // Datagrams from endpoints not registered in the store are reported as unsolicited
            // contact and go no further.
            if (!this.mEndpointContext.TryGetValue(src, out context)) {
                this.OnUnsolicitedContact(src, datagram);
                return;
            }
            context.EnqueueDatagram(datagram);
        }

    }

    internal static class EndpointCopyExtensions
    {
        /// <summary>
        /// Copies an endpoint by writing it and reading it back into a new endpoint of its type.
        /// </summary>
        public static bool Copy(this IEndpoint endpoint, out IEndpoint copy) {
            copy = (IEndpoint)Activator.CreateInstance(endpoint.GetType());
            using (var writer = new BinaryStreamWriter()) {
                endpoint.Write(writer);
                writer.Stream.Position = 0;
                copy.Read(new BinaryStreamReader(writer.Stream));
            }
            return true;
        }
    }

}
