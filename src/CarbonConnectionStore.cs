/*
 * Keeps a fixed pool of UDP connection slots, one per remote endpoint, and drives each connection
 * through its open handshake, heartbeats, stall and timeout detection, and close. A slot is taken
 * by OpenConnection or by an unsolicited Open request through AcquireContext. That call attaches a
 * Connections-channel router to the endpoint, so request, heartbeat and close datagrams reach
 * OnConnectionDatagram. On each suite update, OnUpdateSuite first releases connections the remote
 * side closed, then calls Update on every live UDPConnection and turns the result into a stall
 * log, a slot release, or an opened, failed or dropped event. The pending-open map, keyed by each
 * connection's local GUID, matches Acknowledgements to their Open and separates a failed open from
 * a timeout. OnBindSuite must run before any open, because it supplies the endpoint store.
 */
using System;
using Carbon.Core;
using Carbon.Core.IO.Streams;
using System.Collections.Generic;

namespace Carbon.Network
{
    public sealed partial class CarbonConnectionStore : ProtocolSuiteAspect, IConnectionStore
    {
        /// <summary>
        /// Builds every slot up front and pushes the indices from the last down to 0, so slot 0 is
        /// on top of the free list and is taken first. A MaxConcurrentConnections of 0 leaves the
        /// pool empty, and every open then fails. A negative value makes the array allocation
        /// throw. The default timeouts are applied here and can be replaced later through
        /// SetConnectionTimeoutValues.
        /// </summary>
        public CarbonConnectionStore(CarbonConnectionStore.Settings settings)
        {
            mConnectionContexts = new ConnectionContext[settings.MaxConcurrentConnections];
            mConnectionContextsFreeList = new Stack<int>(settings.MaxConcurrentConnections);
            for (int i = mConnectionContexts.Length - 1; i >= 0; --i)
            {
                mConnectionContexts[i] = new ConnectionContext(i);
                mConnectionContextsFreeList.Push(i);
            }
            mConnectionContextByEndpointID = new Dictionary<uint, ConnectionContext>();
            mConnectionContextByIConnection = new Dictionary<IConnection, ConnectionContext>();
            mPendingOpenConnections = new Dictionary<Guid, UDPConnection>();
            mRemoteClosedConnections = new List<UDPConnection>();
            SetConnectionTimeoutValues(kConnectionTimeoutS, kHeartbeatPeriodMS, kNumHeartbeatsForStall, kNumStallPeriodsForTimeout);
        }

        public event ConnectionOpenedDelegate OnConnectionOpened;
        public event ConnectionFailedDelegate OnConnectionFailed;
        public event ConnectionDroppedDelegate OnConnectionDropped;

        /// <summary>
        /// One pooled slot. mIndex never changes and serves as both the free-list entry and the
        /// connection ID given to UDPConnection. AcquireContext fills the other fields and
        /// ReleaseContext clears them; a null mConnection is what the update loops treat as a free
        /// slot.
        /// </summary>
        private class ConnectionContext
        {
            public readonly int mIndex;
            /// <summary>
            /// Number of OpenConnection calls not yet matched by CloseConnection. It is zero while
            /// a closed connection waits out its grace.
            /// </summary>
            public int mRefCount;
            public CarbonEndpoint mEndpoint;
            public UDPConnection mConnection;
            /// <summary>
            /// Records that this stall was already logged, so a connection that stays stalled
            /// across many updates is logged once.
            /// </summary>
            public bool mStalled;

            public ConnectionContext(int index) { mIndex = index; }
        }

        /// <summary>
        /// Defaults passed by the constructor. With them an Open gets 10000 ms, a stall is declared
        /// at 500 * 4 = 2000 ms of unanswered heartbeats, and a timeout at 500 * 4 * 10 = 20000 ms.
        /// </summary>
        private const double kConnectionTimeoutS = 10.0;
        private const double kHeartbeatPeriodMS = 500;
        private const int kNumHeartbeatsForStall = 4;
        private const int kNumStallPeriodsForTimeout = 10;
        /// <summary>
        /// How long a Closed connection keeps its slot before Update reports CleanUp. During this
        /// time the router stays attached, and a repeated Open from the remote side is ignored
        /// rather than accepted again.
        /// </summary>
        private const double kConnectionCloseGraceMS = 1000.0;

        private ConnectionContext[] mConnectionContexts;
        private Stack<int> mConnectionContextsFreeList;
        /// <summary>
        /// OpenConnection looks here to share a connection. An entry lives from AcquireContext to
        /// ReleaseContext, close grace included.
        /// </summary>
        private Dictionary<uint, ConnectionContext> mConnectionContextByEndpointID;
        /// <summary>
        /// Maps the connection handed to callers back to its slot, for CloseConnection and the
        /// remote-close pass.
        /// </summary>
        private Dictionary<IConnection, ConnectionContext> mConnectionContextByIConnection;
        /// <summary>
        /// Connections whose Open has not been answered, keyed by local GUID. An entry is removed
        /// on accept, local close or release, so when Update reports DisconnectConnection, a
        /// present entry means the open never completed.
        /// </summary>
        private Dictionary<Guid, UDPConnection> mPendingOpenConnections;
        /// <summary>
        /// Connections closed by a Closed datagram. Their slots are released and the Hangup events
        /// raised from the next OnUpdateSuite, not from the datagram callback.
        /// </summary>
        private List<UDPConnection> mRemoteClosedConnections;
        private IEndpointStore mEndpointStore;
        private int mNumHeartbeatsForStall;
        private int mNumStallPeriodsForTimeout;
        /// <summary>
        /// Copied by value into each new UDPConnection, so a change affects only connections opened
        /// afterwards.
        /// </summary>
        private UDPConnection.ConnectionTimeoutValues mConnectionTimeoutValues;

        public struct Settings
        {
            public int MaxConcurrentConnections;
        }
    }

    public sealed partial class CarbonConnectionStore
    {
        /// <summary>
        /// Name under which each connection's datagram handler is attached to its endpoint.
        /// </summary>
        private const string kDatagramHandlerName = "CarbonConnectionStore";

        public double ConnectionTimeoutS
        {
            get { return mConnectionTimeoutValues.ConnectionTimeoutS; }
        }

        public double HeartbeatPeriodMS
        {
            get { return mConnectionTimeoutValues.HeartbeatPeriodMS; }
        }

        /// <summary>
        /// Kept apart from the derived thresholds so the multipliers passed to
        /// SetConnectionTimeoutValues can be read back.
        /// </summary>
        public int NumHeartbeatsForStall
        {
            get { return mNumHeartbeatsForStall; }
        }

        public int NumStallPeriodsForTimeout
        {
            get { return mNumStallPeriodsForTimeout; }
        }

        /// <summary>
        /// Takes the endpoint store from the bound suite and hooks the update, stop and
        /// unsolicited-contact callbacks. mEndpointStore is null until this runs, and
        /// OpenConnection and AcquireContext rely on it.
        /// </summary>
        protected override void OnBindSuite(IProtocolSuiteAspectHooks hooks, INetworkStatusNotifier notifier)
        {
            mEndpointStore = Suite.EndpointStore;
            hooks.OnUpdateSuite += OnUpdateSuite;
            hooks.OnStopSuite += OnStopSuite;
            mEndpointStore.OnUnsolicitedContact += OnUnsolicitedContact;
        }

        /// <summary>
        /// Registers the four datagram types this code sends, each with the factory's default
        /// builder.
        /// </summary>
        protected override void OnRegisterDatagramBuilders()
        {
            ConcreteDatagram<UDPConnectionRequest>.RegisterBuilders(Suite.Factory, DatagramFactory.DefaultBuilder<UDPConnectionRequest>);
            ConcreteDatagram<UDPConnectionHeartbeat>.RegisterBuilders(Suite.Factory, DatagramFactory.DefaultBuilder<UDPConnectionHeartbeat>);
            ConcreteDatagram<UDPConnectionClosed>.RegisterBuilders(Suite.Factory, DatagramFactory.DefaultBuilder<UDPConnectionClosed>);
            ConcreteDatagram<UDPConnectionHeartbeatResponse>.RegisterBuilders(Suite.Factory, DatagramFactory.DefaultBuilder<UDPConnectionHeartbeatResponse>);
        }

        /// <summary>
        /// Returns at once: the shared connection, or null for an unknown endpoint or a full pool.
        /// A new connection comes back still Opening. Callers learn the outcome through
        /// OnConnectionOpened, or through OnConnectionFailed if no answer arrives within
        /// ConnectionTimeoutS.
        /// </summary>
        public IConnection OpenConnection(uint endpointID, long cookie, IPeerDescriptor remoteIdentity, IPeerDescriptor localIdentity)
        {
            ConnectionContext context;
            // An endpoint has at most one connection; further opens share it.
            if (mConnectionContextByEndpointID.TryGetValue(endpointID, out context))
            {
                ++context.mRefCount;
                return context.mConnection;
            }
            IEndpoint endpoint;
            if (!mEndpointStore.TryGetEndpoint(endpointID, out endpoint))
            {
                CarbonDebug.Error("Cannot open a connection to unknown endpoint ID {0}.", endpointID);
                return null;
            }
            // Sets the reference count to 1 and attaches the datagram handler before BeginOpen
            // sends anything, so the remote answer already has a route.
            context = AcquireContext(endpointID, endpoint, cookie, remoteIdentity, localIdentity);
            if (context == null)
            {
                return null;
            }
            // The Open request is sent now and again each heartbeat period until the remote side
            // acknowledges it, which it does with this GUID.
            mPendingOpenConnections.Add(context.mConnection.LocalGuid, context.mConnection);
            context.mConnection.BeginOpen();
            return context.mConnection;
        }

        /// <summary>
        /// Counts references down, and only the last one closes. A call is ignored when the
        /// connection is null, is not held by this store, or is already at zero references, so
        /// extra calls have no effect.
        /// </summary>
        public void CloseConnection(IConnection connection)
        {
            ConnectionContext context;
            if (connection == null || !mConnectionContextByIConnection.TryGetValue(connection, out context) || context.mRefCount == 0)
            {
                return;
            }
            if (--context.mRefCount > 0)
            {
                return;
            }
            // The last reference is gone: tell the remote side, then keep the slot until the close
            // grace has passed.
            mPendingOpenConnections.Remove(context.mConnection.LocalGuid);
            context.mConnection.SendClosed();
            // Close only marks the connection Closed. The slot stays until Update reports CleanUp
            // after kConnectionCloseGraceMS, and OnConnectionDropped then fires with Normal.
            // Because the GUID was taken out of the pending map first, a late Acknowledgement
            // finds nothing to accept.
            context.mConnection.Close();
        }

        public void SetConnectionTimeoutValues(double connectionTimeoutS, double heartbeatPeriodMS, int numHeartbeatsForStall, int numStallsForTimeout)
        {
            mNumHeartbeatsForStall = numHeartbeatsForStall;
            mNumStallPeriodsForTimeout = numStallsForTimeout;
            mConnectionTimeoutValues.ConnectionTimeoutS = connectionTimeoutS;
            mConnectionTimeoutValues.HeartbeatPeriodMS = heartbeatPeriodMS;
            // Thresholds are in milliseconds of unanswered heartbeats. Example: a 250 ms period, 2
            // heartbeats per stall and 8 stalls per timeout give a stall at 500 ms and a timeout
            // at 4000 ms. ConnectionTimeoutS applies only to opening.
            mConnectionTimeoutValues.HeartbeatStallThresholdMS = heartbeatPeriodMS * numHeartbeatsForStall;
            mConnectionTimeoutValues.HeartbeatTimeoutThresholdMS = heartbeatPeriodMS * numHeartbeatsForStall * numStallsForTimeout;
        }

        /// <summary>
        /// Takes a free slot for a new connection to the endpoint and attaches the connection's
        /// datagram handler to it; returns null when every slot is in use.
        /// </summary>
        private ConnectionContext AcquireContext(uint endpointID, IEndpoint endpoint, long cookie, IPeerDescriptor remoteIdentity, IPeerDescriptor localIdentity)
        {
            if (mConnectionContextsFreeList.Count == 0)
            {
                CarbonDebug.Error("Cannot open a connection: all {0} connection slots are in use.", mConnectionContexts.Length);
                return null;
            }
            ConnectionContext context = mConnectionContexts[mConnectionContextsFreeList.Pop()];
            // The slot index becomes the connection ID carried in this connection's request and
            // close datagrams, and the current timeout values are copied in.
            UDPConnection connection = new UDPConnection(context.mIndex, endpointID, endpoint, mEndpointStore, Suite.Factory, cookie, remoteIdentity, localIdentity, mConnectionTimeoutValues);
            context.mRefCount = 1;
            context.mEndpoint = endpoint as CarbonEndpoint;
            context.mConnection = connection;
            context.mStalled = false;
            // Dictionary.Add throws on a duplicate key, so the endpoint must not already hold a
            // slot; OpenConnection checks this before calling.
            mConnectionContextByEndpointID.Add(endpointID, context);
            mConnectionContextByIConnection.Add(connection, context);
            // The lambda captures this connection, so every datagram the router passes is handled
            // as belonging to it. The sending-endpoint argument is not used.
            connection.DatagramRouter.OnDatagramReceived += (IEndpoint from, Datagram datagram) => OnConnectionDatagram(connection, datagram);
            // Because the handler name is fixed, ReleaseContext can remove the handler with the
            // endpoint ID alone.
            mEndpointStore.AddDatagramHandler(endpointID, connection.DatagramRouter, kDatagramHandlerName);
            return context;
        }

        /// <summary>
        /// Detaches the connection from its endpoint and puts its slot back on the free list.
        /// </summary>
        private void ReleaseContext(ConnectionContext context)
        {
            UDPConnection connection = context.mConnection;
            mEndpointStore.RemoveDatagramHandler(connection.EndpointID, kDatagramHandlerName);
            mConnectionContextByEndpointID.Remove(connection.EndpointID);
            mConnectionContextByIConnection.Remove(connection);
            // This also drops a still-pending Open. Any caller that must know whether the open
            // completed has to read the pending map before calling here, as OnUpdateSuite does.
            mPendingOpenConnections.Remove(connection.LocalGuid);
            context.mRefCount = 0;
            context.mEndpoint = null;
            context.mConnection = null;
            context.mStalled = false;
            // The store raises its events only after this returns, so a handler that opens a new
            // connection can get this slot back at once.
            mConnectionContextsFreeList.Push(context.mIndex);
        }

        /// <summary>
        /// An Open request from an endpoint the endpoint store doesn't know: register the endpoint
        /// and accept the connection.
        /// </summary>
        private void OnUnsolicitedContact(IEndpoint from, Datagram datagram)
        {
            UDPConnectionRequest request = datagram as UDPConnectionRequest;
            if (request == null || request.mRequestType != UDPConnectionRequest.ConnectionRequestType.Open)
            {
                return;
            }
            uint endpointID;
            // RegisterPeer gives the unknown endpoint an ID. If no slot is free, the registration
            // is undone below.
            if (!mEndpointStore.RegisterPeer(from, out endpointID))
            {
                return;
            }
            // The cookie and remote identity come from the request, so the Acknowledgement sent
            // back carries the cookie the opener checks. No local identity is given, so that
            // Acknowledgement carries no identity.
            ConnectionContext context = AcquireContext(endpointID, from, request.mConnectionCookie, request.mPeerIdentity, null);
            if (context == null)
            {
                mEndpointStore.UnregisterPeer(endpointID);
                return;
            }
            // The new connection is Inactive, so HandleRequest acknowledges it, accepts it and
            // raises OnConnectionOpened.
            HandleRequest(context.mConnection, request);
        }

        private void OnConnectionDatagram(UDPConnection connection, Datagram datagram)
        {
            if (datagram is UDPConnectionHeartbeat heartbeat)
            {
                // Heartbeats are answered in any status, including before this side has accepted.
                connection.HandleHeartbeat(heartbeat);
            }
            else if (datagram is UDPConnectionHeartbeatResponse response)
            {
                connection.HandleHeartbeatResponse(response);
            }
            else if (datagram is UDPConnectionRequest request)
            {
                HandleRequest(connection, request);
            }
            else if (datagram is UDPConnectionClosed && connection.Status != UDPConnectionStatus.Closed)
            {
                // A Closed from the remote side only marks the connection here; the release and
                // the Hangup event follow on the next OnUpdateSuite. A Closed that arrives after a
                // local close is ignored, so that slot waits out its grace and ends as Normal.
                connection.Close();
                mRemoteClosedConnections.Add(connection);
            }
        }

        private void HandleRequest(UDPConnection connection, UDPConnectionRequest request)
        {
            switch (request.mRequestType)
            {
                case UDPConnectionRequest.ConnectionRequestType.Open:
                    // A repeated Open means our acknowledgement went missing, one crossing our own
                    // Open means both sides opened at once; both are answered.
                    if (connection.Status == UDPConnectionStatus.Closed)
                    {
                        return;
                    }
                    // The Acknowledgement echoes the opener's GUID, which is the key of the
                    // opener's pending-open entry.
                    connection.SendRequest(UDPConnectionRequest.ConnectionRequestType.Acknowledgement, request.mConnectionGuid);
                    // Inactive means a freshly accepted unsolicited connection, and Opening means
                    // a crossed open. In the crossed case this side's own pending entry is
                    // removed, so the other side's later Acknowledgement is ignored and
                    // OnConnectionOpened fires once. An already Open connection only
                    // re-acknowledges.
                    if (connection.Status == UDPConnectionStatus.Inactive || connection.Status == UDPConnectionStatus.Opening)
                    {
                        mPendingOpenConnections.Remove(connection.LocalGuid);
                        // The opener's GUID is stored as the remote GUID.
                        connection.Accept(request.mConnectionGuid, request.mPeerIdentity);
                        OnConnectionOpened?.Invoke(connection);
                    }
                    break;
                case UDPConnectionRequest.ConnectionRequestType.Acknowledgement:
                    UDPConnection pending;
                    // Accepted only if the echoed GUID is still pending, belongs to this same
                    // connection, and carries the cookie given to OpenConnection. A repeated
                    // Acknowledgement finds the entry already removed.
                    if (mPendingOpenConnections.TryGetValue(request.mConnectionGuid, out pending) && pending == connection && request.mConnectionCookie == connection.Cookie)
                    {
                        mPendingOpenConnections.Remove(request.mConnectionGuid);
                        // The GUID in an Acknowledgement is this side's own, so no remote GUID is
                        // recorded.
                        connection.Accept(UDPConnection.kInvalidConnectionGUID, request.mPeerIdentity);
                        OnConnectionOpened?.Invoke(connection);
                    }
                    break;
            }
        }

        /// <summary>
        /// Runs in two passes on every suite update. Remote hangups collected since the last update
        /// are released first, so the second pass no longer sees them. Then every occupied slot's
        /// connection is updated, and its result is acted on.
        /// </summary>
        private void OnUpdateSuite()
        {
            for (int i = 0; i < mRemoteClosedConnections.Count; ++i)
            {
                ConnectionContext context;
                // Only connections that still hold a slot are released and reported.
                if (mConnectionContextByIConnection.TryGetValue(mRemoteClosedConnections[i], out context))
                {
                    ReleaseContext(context);
                    // Raised after the release, using the connection object kept in the list.
                    OnConnectionDropped?.Invoke(mRemoteClosedConnections[i], ConnectionDroppedReason.Hangup);
                }
            }
            mRemoteClosedConnections.Clear();

            for (int i = 0; i < mConnectionContexts.Length; ++i)
            {
                ConnectionContext context = mConnectionContexts[i];
                UDPConnection connection = context.mConnection;
                if (connection == null)
                {
                    continue;
                }
                // The close grace matters only to connections that are already Closed.
                switch (connection.Update(kConnectionCloseGraceMS))
                {
                    case ConnectionUpdateStatus.Stalled:
                        if (!context.mStalled)
                        {
                            context.mStalled = true;
                            NetLog.Info("[Connections] connection to endpoint {0:X8} stalled", connection.EndpointID);
                        }
                        break;
                    case ConnectionUpdateStatus.DisconnectConnection:
                        // Still pending means it never opened: the open failed rather than timed out.
                        bool opening = mPendingOpenConnections.ContainsKey(connection.LocalGuid);
                        // The pending check above was read before this call because ReleaseContext
                        // removes the GUID.
                        ReleaseContext(context);
                        if (opening)
                        {
                            OnConnectionFailed?.Invoke(connection);
                        }
                        else
                        {
                            OnConnectionDropped?.Invoke(connection, ConnectionDroppedReason.TimedOut);
                        }
                        break;
                    case ConnectionUpdateStatus.CleanUp:
                        // CleanUp comes only from a connection closed through CloseConnection
                        // whose grace has passed. Every other path to Closed has already released
                        // its slot.
                        ReleaseContext(context);
                        OnConnectionDropped?.Invoke(connection, ConnectionDroppedReason.Normal);
                        break;
                    default:
                        // Any other result means the connection is not stalled, which re-arms the
                        // stall log for its next stall.
                        context.mStalled = false;
                        break;
                }
            }
        }

        /// <summary>
        /// The suite is stopping: every live connection is closed towards its remote side and torn
        /// down at once.
        /// </summary>
        private void OnStopSuite()
        {
            // Remote hangups still in the list are released by the loop below like every other
            // connection, so the list is emptied first.
            mRemoteClosedConnections.Clear();
            for (int i = 0; i < mConnectionContexts.Length; ++i)
            {
                ConnectionContext context = mConnectionContexts[i];
                UDPConnection connection = context.mConnection;
                if (connection == null)
                {
                    continue;
                }
                // Connections already Closed by either side get no second Closed datagram.
                if (connection.Status != UDPConnectionStatus.Closed)
                {
                    connection.SendClosed();
                    connection.Close();
                }
                ReleaseContext(context);
                // Every released connection is reported as Normal here, including remote hangups
                // and connections still opening.
                OnConnectionDropped?.Invoke(connection, ConnectionDroppedReason.Normal);
            }
        }
    }

    internal sealed partial class UDPConnectionClosed : ConcreteDatagram<UDPConnectionClosed>
    {
        public int mConnectionId;
    }

    internal sealed partial class UDPConnectionClosed
    {
        public override DataChannel Channel
        {
            get { return DataChannel.Connections; }
        }

        /// <summary>
        /// Fields are written after the base datagram data and must be read back in the same order
        /// by Read.
        /// </summary>
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            writer.Write(mConnectionId);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            mConnectionId = reader.ReadInt32();
        }
    }

    internal sealed partial class UDPConnectionHeartbeat : ConcreteDatagram<UDPConnectionHeartbeat>
    {
        /// <summary>
        /// Taken from a per-connection counter whose first value is 1. Responses carry it back, so
        /// a gap between IDs shows how many heartbeats were skipped.
        /// </summary>
        public UInt32 HeartbeatID { get; set; }
        /// <summary>
        /// The sender's send time in milliseconds, echoed in the response so the round trip is
        /// measured on the sender's own clock.
        /// </summary>
        public Int64 HeartbeatTimestamp { get; set; }
    }

    internal sealed partial class UDPConnectionHeartbeat
    {
        public override DataChannel Channel
        {
            get { return DataChannel.Connections; }
        }

        /// <summary>
        /// Heartbeats are sent every period anyway, so a lost one is not resent.
        /// </summary>
        public override DatagramDeliveryRequirement Requirement
        {
            get { return DatagramDeliveryRequirement.BestEffort; }
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            writer.Write(HeartbeatID);
            writer.Write(HeartbeatTimestamp);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            HeartbeatID = reader.ReadUInt32();
            HeartbeatTimestamp = reader.ReadInt64();
        }
    }

    internal sealed partial class UDPConnectionRequest : ConcreteDatagram<UDPConnectionRequest>
    {
        /// <summary>
        /// Values travel as Int32, so their numbers must stay fixed for peers to agree.
        /// </summary>
        public enum ConnectionRequestType
        {
            Open = 0,
            Reopen = 1,
            Acknowledgement = 2,
        };

        public ConnectionRequestType mRequestType;
        /// <summary>
        /// The sender's slot index.
        /// </summary>
        public int mConnectionId;
        /// <summary>
        /// For Open this is the opener's local GUID; for Acknowledgement it is that same GUID
        /// echoed back.
        /// </summary>
        public Guid mConnectionGuid;
        /// <summary>
        /// Carried in both directions; an Acknowledgement is accepted only when this equals the
        /// opener's own cookie.
        /// </summary>
        public long mConnectionCookie;
        public IPeerDescriptor mPeerIdentity;
    }

    internal sealed partial class UDPConnectionRequest
    {
        public override DataChannel Channel
        {
            get { return DataChannel.Connections; }
        }

        /// <summary>
        /// An Open is resent each heartbeat period until acknowledged, and a repeated Open is
        /// acknowledged again, so neither needs the transport to resend it.
        /// </summary>
        public override DatagramDeliveryRequirement Requirement
        {
            get { return DatagramDeliveryRequirement.BestEffort; }
        }

        /// <summary>
        /// The field order here must match Read exactly, or peers will misread each other's
        /// requests.
        /// </summary>
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            writer.Write((int)mRequestType);
            writer.Write(mConnectionId);
            writer.Write(mConnectionGuid);
            writer.Write(mConnectionCookie);
            // The accepting side may not know its own identity, so the identity is optional.
            writer.Write(mPeerIdentity != null);
            if (mPeerIdentity != null)
            {
                mPeerIdentity.Write(writer);
            }
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            mRequestType = (ConnectionRequestType)reader.ReadInt32();
            mConnectionId = reader.ReadInt32();
            mConnectionGuid = reader.ReadGuid();
            mConnectionCookie = reader.ReadInt64();
            // Cleared first so that, when the flag below is false, no identity from before this
            // read remains.
            mPeerIdentity = null;
            if (reader.ReadBoolean())
            {
                // The reader always builds a CarbonPeerDescriptor, whatever descriptor type the
                // sender wrote.
                CarbonPeerDescriptor identity = CarbonPeerDescriptor.CreateEmptyDescriptor();
                identity.Read(reader);
                mPeerIdentity = identity;
            }
        }
    }

    internal sealed partial class UDPConnection : IConnection, IEquatable<IConnection>
    {
        /// <summary>
        /// Marks that no remote GUID is known; when Accept receives a value equal to it, the stored
        /// remote GUID stays unchanged.
        /// </summary>
        public static readonly Guid kInvalidConnectionGUID;

        /// <summary>
        /// Multiplier on the open timeout and on both heartbeat thresholds; at 1 the thresholds
        /// apply exactly as configured.
        /// </summary>
        private const double kTimeoutFactor = 1;

        /// <summary>
        /// In UpdateRunningAverage, a sample below half or above twice the current average counts
        /// as a discontinuity.
        /// </summary>
        private const double kQoSDiscontinuityFactorSmall = 0.5;
        private const double kQoSDiscontinuityFactorLarge = 2.0;

        /// <summary>
        /// Starting round-trip average in seconds, used before the first heartbeat response.
        /// </summary>
        private const double kInitialRTTLatencyS = 0.1;
        private const int kQoSDivisorMin = 1;
        private const int kQoSDivisorMax = 200;
        private const int kQoSDiscontinuityCorrector = 4;

        private long mConnectionCookie;
        private IPeerDescriptor mRemoteIdentity;
        private IPeerDescriptor mLocalIdentity;
        private IEndpoint mEndpoint;
        private uint mEndpointID;
        private IEndpointStore mEndpointStore;
        private DatagramFactory mDatagramFactory;
        private UDPConnectionStatus mStatus;
        private int mConnectionId;
        private Guid mRemoteGuid;
        private Guid mLocalGuid;
        private ChannelFilteredDatagramRouter mConnectionFilter;
        private long mStatusStartTime;
        private long mLastReceivedHeartbeatTime;
        private long mLastSentHeartbeatTime;
        /// <summary>
        /// Last heartbeat ID sent. It is pre-incremented, so the first heartbeat carries 1.
        /// </summary>
        private uint mHeartbeatIDCounter;
        /// <summary>
        /// Highest response ID taken so far. It starts at 0, so a first response with ID 1 counts
        /// no loss.
        /// </summary>
        private uint mLastReceivedHeartbeatID;
        /// <summary>
        /// Heartbeats sent since the last fresh response. Update multiplies this by the period to
        /// get the silence that decides stall and timeout.
        /// </summary>
        private int mHeartbeatsPresumedLost;
        private int mHeartbeatsFound;
        private UDPConnection.ConnectionTimeoutValues mConnectionTimeoutValues;
        private double mAverageRoundTripLatencySeconds;
        private double mLatencyAccumulatorSeconds;
        /// <summary>
        /// Smoothed fraction of heartbeats lost, from 0 to 1.
        /// </summary>
        private double mAverageLossProbability;
        /// <summary>
        /// Current weights of the two averages, kept between kQoSDivisorMin and kQoSDivisorMax.
        /// </summary>
        private int mMovingRTTDivisor;
        private int mMovingLossDivisor;
        private int mAverageRTTDivisor;
        private int mAverageLossDivisor;

        public event UDPConnectionStatusChangedDelegate OnConnectionStatusChanged;
        /// <summary>
        /// Raised only when Connected flips, such as Open to Stalled and back, while
        /// OnConnectionStatusChanged fires on every status change.
        /// </summary>
        public event ConnectionStateChanged OnConnectionStateChanged;

        /// <summary>
        /// Filled by CarbonConnectionStore.SetConnectionTimeoutValues. The two threshold fields are
        /// the derived milliseconds that Update compares against.
        /// </summary>
        public struct ConnectionTimeoutValues
        {
            public double ConnectionTimeoutS;
            public double HeartbeatPeriodMS;
            public double HeartbeatStallThresholdMS;
            public double HeartbeatTimeoutThresholdMS;
        }
    }

    internal sealed partial class UDPConnection
    {
        /// <summary>
        /// Starts Inactive with a fresh local GUID. The router only lets Connections-channel
        /// datagrams through. The status start time is set here because the open timeout and the
        /// close grace are both measured from it.
        /// </summary>
        public UDPConnection(int connectionId, uint endpointID, IEndpoint endpoint, IEndpointStore endpointStore, DatagramFactory datagramFactory,
                             long cookie, IPeerDescriptor remoteIdentity, IPeerDescriptor localIdentity, ConnectionTimeoutValues timeoutValues)
        {
            mConnectionId = connectionId;
            mEndpointID = endpointID;
            mEndpoint = endpoint;
            mEndpointStore = endpointStore;
            mDatagramFactory = datagramFactory;
            mConnectionCookie = cookie;
            mRemoteIdentity = remoteIdentity;
            mLocalIdentity = localIdentity;
            mConnectionTimeoutValues = timeoutValues;
            mStatus = UDPConnectionStatus.Inactive;
            mStatusStartTime = Clock.SystemTimestampMilliseconds;
            mLocalGuid = Guid.NewGuid();
            mRemoteGuid = kInvalidConnectionGUID;
            mConnectionFilter = new ChannelFilteredDatagramRouter(ChannelFilteredDatagramRouter.FilterMode.Inclusive,
                                                                  ChannelFilteredDatagramRouter.CreateFilter(new[] { DataChannel.Connections }));
            // Both averages start with weight 1, so the first response replaces them outright:
            // average += (sample - average) / 1 equals the sample.
            mAverageRoundTripLatencySeconds = kInitialRTTLatencyS;
            mAverageLossProbability = 0.0;
            mMovingRTTDivisor = kQoSDivisorMin;
            mMovingLossDivisor = kQoSDivisorMin;
        }

        public uint EndpointID
        {
            get { return mEndpointID; }
        }

        public IPeerDescriptor RemoteIdentity
        {
            get { return mRemoteIdentity; }
        }

        /// <summary>
        /// True only while Open, so a Stalled connection reports not connected and Send refuses it.
        /// </summary>
        public bool Connected
        {
            get { return mStatus == UDPConnectionStatus.Open; }
        }

        public double AverageLatencySeconds
        {
            get { return mAverageRoundTripLatencySeconds; }
        }

        public double AverageLossProbability
        {
            get { return mAverageLossProbability; }
        }

        internal UDPConnectionStatus Status
        {
            get { return mStatus; }
        }

        internal Guid LocalGuid
        {
            get { return mLocalGuid; }
        }

        internal long Cookie
        {
            get { return mConnectionCookie; }
        }

        /// <summary>
        /// Passes the Connections channel of the endpoint's traffic to this connection.
        /// </summary>
        internal ChannelFilteredDatagramRouter DatagramRouter
        {
            get { return mConnectionFilter; }
        }

        /// <summary>
        /// Returns false without sending unless Open; otherwise it returns the endpoint store's
        /// result.
        /// </summary>
        public bool Send(Datagram msg)
        {
            if (!Connected)
            {
                return false;
            }
            return mEndpointStore.SendDatagram(mEndpointID, msg);
        }

        /// <summary>
        /// Two connections are equal only if they are the same object.
        /// </summary>
        public bool Equals(IConnection other)
        {
            return ReferenceEquals(this, other);
        }

        /// <summary>
        /// Sets the status first, which restarts mStatusStartTime for the open timeout. Then it
        /// records the send time, so Update resends the Open one heartbeat period later.
        /// </summary>
        internal void BeginOpen()
        {
            SetStatus(UDPConnectionStatus.Opening);
            mLastSentHeartbeatTime = Clock.SystemTimestampMilliseconds;
            SendRequest(UDPConnectionRequest.ConnectionRequestType.Open, mLocalGuid);
        }

        /// <summary>
        /// The remote side has answered: the connection is open and heartbeats start.
        /// </summary>
        internal void Accept(Guid remoteGuid, IPeerDescriptor remoteIdentity)
        {
            if (remoteGuid != kInvalidConnectionGUID)
            {
                mRemoteGuid = remoteGuid;
            }
            // An identity given when the connection was created is kept; the one from the request
            // only fills in a missing one.
            if (mRemoteIdentity == null)
            {
                mRemoteIdentity = remoteIdentity;
            }
            // Resetting the send time and the lost count starts heartbeats one period from now,
            // with no silence carried over from opening.
            mLastSentHeartbeatTime = Clock.SystemTimestampMilliseconds;
            mHeartbeatsPresumedLost = 0;
            SetStatus(UDPConnectionStatus.Open);
        }

        /// <summary>
        /// Only changes the status; sending the Closed datagram is up to the caller, as
        /// CloseConnection and OnStopSuite do. A repeated call does not restart the grace, because
        /// SetStatus ignores an unchanged status.
        /// </summary>
        internal void Close()
        {
            SetStatus(UDPConnectionStatus.Closed);
        }

        /// <summary>
        /// Every request carries this side's slot index, cookie and local identity. connectionGuid
        /// is the local GUID for an Open and the opener's GUID for an Acknowledgement.
        /// </summary>
        internal void SendRequest(UDPConnectionRequest.ConnectionRequestType requestType, Guid connectionGuid)
        {
            UDPConnectionRequest request = mDatagramFactory.BuildDatagram<UDPConnectionRequest>();
            request.mRequestType = requestType;
            request.mConnectionId = mConnectionId;
            request.mConnectionGuid = connectionGuid;
            request.mConnectionCookie = mConnectionCookie;
            request.mPeerIdentity = mLocalIdentity;
            mEndpointStore.SendDatagram(mEndpointID, request);
        }

        internal void SendClosed()
        {
            UDPConnectionClosed closed = mDatagramFactory.BuildDatagram<UDPConnectionClosed>();
            closed.mConnectionId = mConnectionId;
            mEndpointStore.SendDatagram(mEndpointID, closed);
        }

        /// <summary>
        /// Echoes the ID and timestamp unchanged, so the sender can compute round trip and loss
        /// from its own values.
        /// </summary>
        internal void HandleHeartbeat(UDPConnectionHeartbeat heartbeat)
        {
            UDPConnectionHeartbeatResponse response = mDatagramFactory.BuildDatagram<UDPConnectionHeartbeatResponse>();
            response.HeartbeatID = heartbeat.HeartbeatID;
            response.HeartbeatTimestamp = heartbeat.HeartbeatTimestamp;
            mEndpointStore.SendDatagram(mEndpointID, response);
        }

        internal void HandleHeartbeatResponse(UDPConnectionHeartbeatResponse response)
        {
            // Replies to older heartbeats than the last one answered are late or repeated.
            if (response.HeartbeatID <= mLastReceivedHeartbeatID)
            {
                return;
            }
            // Heartbeats skipped between the last reply and this one count as lost.
            uint lost = response.HeartbeatID - mLastReceivedHeartbeatID - 1;
            mLastReceivedHeartbeatID = response.HeartbeatID;
            // This reset is what keeps Update from reaching the stall or timeout threshold while
            // responses keep arriving.
            mHeartbeatsPresumedLost = 0;
            // The echoed timestamp is this side's own send time, so the difference is a round trip
            // in milliseconds, converted to seconds.
            UpdateRunningAverage(ref mAverageRoundTripLatencySeconds, ref mMovingRTTDivisor, (Clock.SystemTimestampMilliseconds - response.HeartbeatTimestamp) / 1000.0);
            // Loss sample example: with lost = 2, the third of three heartbeats arrived, giving 2
            // / 3; with none lost the sample is 0.
            UpdateRunningAverage(ref mAverageLossProbability, ref mMovingLossDivisor, lost / (lost + 1.0));
            // Any fresh response ends a stall, which also flips Connected back to true.
            if (mStatus == UDPConnectionStatus.Stalled)
            {
                SetStatus(UDPConnectionStatus.Open);
            }
        }

        /// <summary>
        /// Resends a pending Open or sends a heartbeat when a period has passed, and judges the
        /// open timeout, stall and timeout; the result tells the store what to do.
        /// </summary>
        internal ConnectionUpdateStatus Update(double closeGraceMS)
        {
            long now = Clock.SystemTimestampMilliseconds;
            // One timer drives both the Open resend and the heartbeat, because BeginOpen and
            // Accept each reset mLastSentHeartbeatTime.
            bool periodPassed = now - mLastSentHeartbeatTime >= mConnectionTimeoutValues.HeartbeatPeriodMS;
            switch (mStatus)
            {
                case UDPConnectionStatus.Opening:
                    // With the default 10 s, this fires 10000 ms after BeginOpen and is reported
                    // as DisconnectConnection, which the store turns into a failed open.
                    if (now - mStatusStartTime >= mConnectionTimeoutValues.ConnectionTimeoutS * 1000.0 * kTimeoutFactor)
                    {
                        SetStatus(UDPConnectionStatus.Closed);
                        return ConnectionUpdateStatus.DisconnectConnection;
                    }
                    if (periodPassed)
                    {
                        mLastSentHeartbeatTime = now;
                        SendRequest(UDPConnectionRequest.ConnectionRequestType.Open, mLocalGuid);
                    }
                    return ConnectionUpdateStatus.Normal;
                case UDPConnectionStatus.Open:
                case UDPConnectionStatus.Stalled:
                    if (periodPassed)
                    {
                        // The silence is judged by the heartbeats still unanswered.
                        double silenceMS = mHeartbeatsPresumedLost * mConnectionTimeoutValues.HeartbeatPeriodMS;
                        // The timeout test comes before the stall test. With the defaults, a stall
                        // is set when 4 heartbeats are unanswered (4 * 500 = 2000 ms) and a
                        // timeout when 40 are (20000 ms). The counter rises only after the check,
                        // so each count is tested one period after that many heartbeats were sent.
                        if (silenceMS >= mConnectionTimeoutValues.HeartbeatTimeoutThresholdMS * kTimeoutFactor)
                        {
                            SetStatus(UDPConnectionStatus.Closed);
                            return ConnectionUpdateStatus.DisconnectConnection;
                        }
                        if (silenceMS >= mConnectionTimeoutValues.HeartbeatStallThresholdMS * kTimeoutFactor)
                        {
                            SetStatus(UDPConnectionStatus.Stalled);
                        }
                        mLastSentHeartbeatTime = now;
                        SendHeartbeat(now);
                        ++mHeartbeatsPresumedLost;
                    }
                    // While stalled, this returns Stalled on every call, not only at the change;
                    // the store logs the stall once.
                    if (mStatus == UDPConnectionStatus.Stalled)
                    {
                        return ConnectionUpdateStatus.Stalled;
                    }
                    // UpdateHeartbeat tells the caller that a heartbeat was just sent.
                    return periodPassed ? ConnectionUpdateStatus.UpdateHeartbeat : ConnectionUpdateStatus.Normal;
                case UDPConnectionStatus.Closed:
                    // The grace is measured from the first change to Closed.
                    return now - mStatusStartTime >= closeGraceMS ? ConnectionUpdateStatus.CleanUp : ConnectionUpdateStatus.Normal;
            }
            // Inactive connections have nothing to do and end up here.
            return ConnectionUpdateStatus.Normal;
        }

        private void SendHeartbeat(long now)
        {
            UDPConnectionHeartbeat heartbeat = mDatagramFactory.BuildDatagram<UDPConnectionHeartbeat>();
            heartbeat.HeartbeatID = ++mHeartbeatIDCounter;
            heartbeat.HeartbeatTimestamp = now;
            mEndpointStore.SendDatagram(mEndpointID, heartbeat);
        }

        private void SetStatus(UDPConnectionStatus status)
        {
            // Returning on an unchanged status keeps mStatusStartTime from being reset, so a
            // repeated Close does not extend the close grace.
            if (mStatus == status)
            {
                return;
            }
            bool wasConnected = Connected;
            mStatus = status;
            mStatusStartTime = Clock.SystemTimestampMilliseconds;
            OnConnectionStatusChanged?.Invoke(this, status);
            if (Connected != wasConnected)
            {
                OnConnectionStateChanged?.Invoke(Connected);
            }
        }

        /// <summary>
        /// Moves a running average towards a sample by 1/divisor; the divisor grows by one per
        /// sample up to kQoSDivisorMax, and a sample outside the discontinuity factors divides it by
        /// kQoSDiscontinuityCorrector (not below kQoSDivisorMin) so the average catches up quickly.
        /// </summary>
        private static void UpdateRunningAverage(ref double average, ref int divisor, double sample)
        {
            // Example: average 0.1 s, divisor 1, sample 0.5 s. Since 0.5 > 0.2, divisor = max(1, 1
            // / 4) = 1, the average jumps to 0.5 and the divisor becomes 2. A later sample of 0.6
            // is in range, giving 0.5 + 0.1 / 2 = 0.55 and divisor 3. When the average is 0, any
            // positive sample counts as a discontinuity.
            if (sample < average * kQoSDiscontinuityFactorSmall || sample > average * kQoSDiscontinuityFactorLarge)
            {
                divisor = Math.Max(kQoSDivisorMin, divisor / kQoSDiscontinuityCorrector);
            }
            average += (sample - average) / divisor;
            divisor = Math.Min(kQoSDivisorMax, divisor + 1);
        }
    }

    public delegate void ConnectionDroppedDelegate(IConnection connection, ConnectionDroppedReason reason);
    /// <summary>
    /// Normal covers a local close after its grace and a suite stop, Hangup a Closed from the
    /// remote side, and TimedOut heartbeat silence past the threshold.
    /// </summary>
    public enum ConnectionDroppedReason
    {
        Normal = 0,
        Hangup,
        TimedOut,
    }
    /// <summary>
    /// Raised when an open reaches its timeout without any Open or Acknowledgement accepted.
    /// </summary>
    public delegate void ConnectionFailedDelegate(IConnection connection);
    public enum ConnectionHeartbeatStatus : System.UInt16
    {
        OK = 0,
        AwaitingReply,
        Missed,
    }
    /// <summary>
    /// Raised on each side once an Open or a matching Acknowledgement is accepted.
    /// </summary>
    public delegate void ConnectionOpenedDelegate(IConnection connection);
    public enum ConnectionState : System.UInt16
    {
        NotSet = 0,
        OpenRequested,
        Open,
        Stalled,
        Disconnected,
        CloseRequested,
        Closed,
    }
    /// <summary>
    /// Receives the new value of Connected.
    /// </summary>
    public delegate void ConnectionStateChanged(bool isConnected);
    /// <summary>
    /// Returned by UDPConnection.Update and acted on by CarbonConnectionStore.OnUpdateSuite.
    /// </summary>
    public enum ConnectionUpdateStatus
    {
        Normal = 0,
        UpdateHeartbeat,
        CloseConnection,
        Stalled,
        DisconnectConnection,
        CleanUp,
    }
    /// <summary>
    /// Connections is the channel of all four connection datagrams and the only one each
    /// connection's router lets through.
    /// </summary>
    public enum DataChannel
    {
        OutOfBand = 0,
        QoS,
        Endpoints,
        Connections,
        Topology,
        Session,
        Game,
    }
    /// <summary>
    /// Requests and heartbeats ask for BestEffort and rely on their own resends and repeats
    /// instead.
    /// </summary>
    public enum DatagramDeliveryRequirement
    {
        BestEffort = 0,
        InOrder,
        Guaranteed,
    }
    public enum DatagramDeliveryTimescale
    {
        Normal = 0,
        Expedited,
    }
    public delegate void DatagramHandlerDelegate(IEndpoint endpoint, Datagram datagram);
    public delegate void DatagramReceivedDelegate(IEndpoint from, Datagram datagram);
    public enum DatagramTenancyAttribute
    {
        Standard = 0,
        NoDupes,
        Snowflake,
        SpecialSnowflake,
    }
    public struct DebugPeerInfo
    {
        public bool HasUDPConnection;
        public double LiveLatencyInSeconds;
        public double LiveLossProbPercent;
    }
    public delegate void EndpointTelemetryDatapointDelegate(EndpointTelemetryDatapoint datapoint);
    public delegate void GroupDisconnectionHandler();
    public delegate void GroupMessageRecieveHandler(NetworkPlayerID playerID, Message message);
    public delegate void GroupPeerDescriptorChangeHandler(IPeerDescriptor descriptor);
    public delegate void GroupPlayerJoinHandler(NetworkPlayerID playerID);
    public delegate void GroupPlayerLeftHandler(NetworkPlayerID playerID);

    public interface IChatMessage
    {
        string ChatText { get; }
        PlayerChatType ChatType { get; }
    }
    /// <summary>
    /// Implemented by UDPConnection, where Connected is true only in the Open status and Send
    /// returns false otherwise.
    /// </summary>
    public interface IConnection : IEquatable<IConnection>
    {
        uint EndpointID { get; }
        IPeerDescriptor RemoteIdentity { get; }

        bool Connected { get; }
        double AverageLatencySeconds { get; }
        double AverageLossProbability { get; }

        bool Send(Datagram msg);

        event ConnectionStateChanged OnConnectionStateChanged;
    }
    public interface IConnectionManager
    {
        event NetworkConnectionDisconnectHandler NetworkConnectionDisconnect;
        event NetworkConnectionMessageReceiveHandler NetworkConnectionMessageReceive;
        event NetworkConnectionCloseHandler NetworkConnectionClose;
        event NetworkConnectionOpenHandler NetworkConnectionOpen;

        void ResetTimeout(NetworkPlayerID playerID);

        bool IsMatchMakingConnected { get; }
        int ConnectedPlayerCount { get; }
        NetworkMessageFactory MessageFactory { get; }
        long WorstCaseLatencyMS { get; }
        IPeerDescriptor LocalPeerDescriptor { get; }

        bool EvaluatePeerDescriptor();
        void SetGroupClosed(bool isClosed);

        void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer);
        void Shutdown();
        void Update();

        bool SendMessage(NetworkPlayerID playerID, Message message);
        void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message);

        bool IsPlayerConnectionOpen(NetworkPlayerID playerID, bool canBeOpening = false);
        ConnectionData GetConnectionDataForPlayerID(NetworkPlayerID playerID);

        // Returns whether or not starting connection is successful or not.
        bool OpenConnection(NetworkPlayerID playerID);

        void RequestCloseConnection(NetworkPlayerID playerID);

        bool IsConnectedToPlayers(List<NetworkPlayerID> connectedPlayers);
        bool IsDisconnectedFromAllPlayers(List<NetworkPlayerID> players);

        void ShutdownConnectionListener();
        void RestartConnectionListener();

        void RequestCloseAllConnections();
    }
    /// <summary>
    /// Implemented by CarbonConnectionStore. Its OpenConnection may return a connection that is
    /// still opening, and the three events report how that connection ends.
    /// </summary>
    public interface IConnectionStore
    {
        event ConnectionOpenedDelegate OnConnectionOpened;
        event ConnectionFailedDelegate OnConnectionFailed;
        event ConnectionDroppedDelegate OnConnectionDropped;

        double ConnectionTimeoutS { get; }
        double HeartbeatPeriodMS { get; }
        int NumHeartbeatsForStall { get; }
        int NumStallPeriodsForTimeout { get; }

        /// <summary>
        /// In CarbonConnectionStore, calls for the same endpoint share one connection, and each
        /// must be matched by a CloseConnection.
        /// </summary>
        IConnection OpenConnection(uint endpointID, long cookie, IPeerDescriptor remoteIdentity, IPeerDescriptor localIdentity);
        void CloseConnection(IConnection connection);

        void SetConnectionTimeoutValues(double connectionTimeoutS, double heartbeatPeriodMS, int numHeartbeatsForStall, int numStallsForTimeout);
    }
    /// <summary>
    /// A connection's ChannelFilteredDatagramRouter is attached to its endpoint through
    /// AddDatagramHandler as one of these, and the connection store listens on OnDatagramReceived.
    /// </summary>
    public interface IDatagramRouter
    {
        bool RouteDatagram(IEndpoint endpoint, Datagram datagram);

        event DatagramHandlerDelegate OnDatagramReceived;
    }

    public interface IDebugLobbyInfoService
    {
        void SetCurrentLobby(ILobby lobby);
    }
    public interface IDebugNetworkInfoStore
    {
        void SetCurrentPeerInfo(Dictionary<string, DebugPeerInfo> peerInfo);
    }
    public interface IEndpoint : Carbon.Core.IO.Streams.IBinaryStreamSerializable
    {
        uint EndpointID { get; }
    }
    public interface IEndpointStore
    {
        uint InvalidEndpointID { get; }

        void ConfigureEndpointRange(uint endpointStoreID, uint endpointStoreIDMask);

        bool ImprintEndpoint(IEndpoint endpoint);

        // Add an endpoint from a remote peer
        bool RegisterPeer(IEndpoint endPoint, out uint endpointID);
        /// <summary>
        /// Undoes RegisterPeer; the connection store calls it when an unsolicited peer cannot get a
        /// slot.
        /// </summary>
        void UnregisterPeer(uint endpointID);

        bool TryGetEndpoint(uint endpointID, out IEndpoint endpoint);

        bool SendDatagram(uint dstEndpointID, Datagram datagram);

        /// <summary>
        /// The connection store attaches one handler per connection under a fixed name and removes
        /// it by that name on release.
        /// </summary>
        void AddDatagramHandler(uint endpointID, IDatagramRouter handler, string handlerName);
        void RemoveDatagramHandler(uint endpointID, string handlerName);

        event PeerDescriptorUpdated OnPeerDescriptorUpdated;

        /// <summary>
        /// The connection store subscribes here in OnBindSuite and accepts Open requests that
        /// arrive through this event.
        /// </summary>
        event UnknownUnsolicitedContactDelegate OnUnsolicitedContact;
    }
    public interface IGroupConnectionManager
    {
        event GroupPlayerJoinHandler GroupPlayerJoined;
        event GroupPlayerLeftHandler GroupPlayerLeft;
        event GroupMessageRecieveHandler GroupMessageReceive;
        event GroupDisconnectionHandler GroupDisconnection;
        event GroupPeerDescriptorChangeHandler GroupPeerDescriptorChanged;

        IPeerDescriptor LocalPeerDescriptor { get; }
        PlayerGroupBase Group { get; set; }
        long WorstCaseLatencyMS { get; }

        bool EvaluatePeerDescriptor();

        bool OpenConnection(NetworkPlayerID playerID);
        void RequestCloseConnection(NetworkPlayerID playerID);

        bool IsPlayerConnectionOpen(NetworkPlayerID playerID, bool canBeOpening = false);
        bool SendMessage(NetworkPlayerID playerID, Message message);
        void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message);
        void Shutdown();

        void SetGroupClosed(bool isClosed);
    }
    public interface ILobby : IPlayerGroupMetaData, IPlayerGroup
    {
        event LobbyCountdownHandler CountdownStart;
        event LobbyCountdownHandler CountdownFinish;
        event LobbyCountdownHandler CountdownCancel;
        event LobbyLoadingHandler LoadingStart;
        event LobbyLoadingCompleteHandler LoadingFinish;
        event LobbyPlayerKickHandler PlayerKick;
        event LobbySessionStart SessionStart;

        string LobbyName { get; set; }
        LobbyType LobbyType { get; set; }
        bool IsPerformingCountdown { get; }
        object LobbyDataObj { get; set; }

        void FinalizeLobby();

        void StartCountdown();
        void FinishCountdown();
        void CancelCountdown();
        void StartLevelLoading();
        void FinishLevelLoading(IPeerDescriptor gamePeerIdentity);
        void KickPlayer(NetworkPlayerID playerID);
        void StartSession(ISession session, Dictionary<NetworkPlayerID, IPeerDescriptor> playerPeers);
        void FinishSession(ISession session);
    }
    public interface INetworkManager
    {
        void AddProtocolSuite(IProtocolSuite suite, out int suiteId);

        IProtocolSuite GetProtocolSuite(int suiteId);

        IProtocolSuite GetProtocolSuiteForEndpoint(uint endpointId);

        uint InvalidEndpointID { get; }

        void SealProtocols();

        DatagramFactory DatagramFactory { get; }

        void StartNetwork();
        void StopNetwork();
        void PumpNetwork();

        void AttachProfilingHooks(Action<string> scopeBegin, Action<string> scopeEnd);
        void DetachProfilingHooks();
    }
    public interface INetworkMessage : Carbon.Core.IO.Streams.IBinaryStreamSerializable
    {
        MessageType UniqueType { get; }

        DatagramDeliveryRequirement DeliveryRequirement { get; }
        DataChannel DeliveryChannel { get; }
        DatagramTenancyAttribute DeliveryTenancy { get; }
    }
    public interface INetworkService : IUpdate
    {
        IConnectionManager ConnectionManager { get; }
        ISessionConnectionManager SessionConnectionManager { get; }
        TransportLayerBase TransportLayer { get; }

        void Shutdown();
    }
    public interface INetworkStatusNotifier
    {
        event NetworkInformationChangedDelegate OnNetworkInformationChanged;
        event NetworkAvailabilityChangedDelegate OnNetworkAvailabilityChanged;
        event NetworkPeerDescriptorChangedDelegate OnNetworkPeerDescriptorChanged;
    }
}
