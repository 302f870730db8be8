/*
 * Routes session traffic over UDP connections, keyed by NetworkPlayerID. Initialize takes the
 * legacy transport's connection manager and hooks its disconnect callback. It then registers a
 * channel-filtered router as a protocol suite of the network manager and listens on mGamePort, so
 * each Update pump also ticks the router. OpenConnection picks an endpoint from the peer
 * descriptor, reuses or opens a connection, and records a Context in mContexts. Sends go out
 * through that context's connection. Incoming datagrams arrive in Router_OnDatagram, which answers
 * QoS pings and forwards other channels to OnMessageReceived when the player has a context.
 */
using Carbon.Core;
using Carbon.Core.IO.Streams;
using System.Collections.Generic;
using System.Linq;

namespace Carbon.Network
{
    //
    //  This holds the connection to peers actively in a session and exposes a message based API for data routing.  It operates on NetworkPlayerIDs
    //  to abstract over a Carbon Network and Steam Networking target somewhat transparently.
    //

    /// <summary>
    /// An implementation of <see cref="ISessionConnectionManager"/> that works with UDP sockets.
    /// </summary>
    public sealed class UDPSessionConnectionManager : ISessionConnectionManager
    {
        /// <summary>
        /// Starting value of mNetworkTickMS.
        /// </summary>
        private const int kDefaultNetworkTickMS = 10;
        /// <summary>
        /// Sent as an unreliable payload once, on each connection that InternalOpenConnection has
        /// to open itself.
        /// </summary>
        private const int kConnectionCookie = 12586003;
        /// <summary>
        /// Used both as the simulated link MTU in mNetSimSettings and as the MTU in the UDP
        /// options.
        /// </summary>
        private const int kDefaultMTU = 1500;

        /// <summary>
        /// Shim datagram type to handle asking peers to send us QoS information.
        /// </summary>
        private sealed class ShimQoSResult : ConcreteDatagram<ShimQoSResult>
        {
            /// <summary>
            /// -1 marks a value not yet received; the Context properties treat values at or below
            /// zero the same way.
            /// </summary>
            public double mRTT = -1; // Value from remote end.
            public double mLoss = -1; // Value from remote end.

            /// <summary>
            /// Unreliable on the PlayerToPlayer channel, and PerformQoS also passes Unreliable
            /// explicitly. A lost probe is simply not answered.
            /// </summary>
            public override DatagramDeliveryRequirement Requirement
            {
                get { return DatagramDeliveryRequirement.Unreliable; }
            }

            public override DataChannel Channel
            {
                get { return DataChannel.PlayerToPlayer; }
            }

            /// <summary>
            /// Writes two doubles (16 bytes) in the order RTT then loss; Read must consume them in
            /// the same order.
            /// </summary>
            public override void Write(BinaryStreamWriter writer)
            {
                writer.Write(mRTT);
                writer.Write(mLoss);
            }

            public override void Read(BinaryStreamReader reader)
            {
                mRTT = reader.ReadDouble();
                mLoss = reader.ReadDouble();
            }
        }

        /// <summary>
        /// Per-player connection state, stored in mContexts under the ID built from the peer
        /// descriptor.
        /// </summary>
        private class Context
        {
            public CarbonPeerDescriptor mDescriptor;
            /// <summary>
            /// InternalOpenConnection stores the manager's InvalidEndpointID here, and both
            /// SendMessage overloads pass this value to Send.
            /// </summary>
            public uint mEndpointID;
            public IConnection mConnection;

            public bool mProbeComplete;
            public bool mRemoteProbeComplete;

            // These are local first
            public double mRTT;
            public double mLoss;
            // These are remote
            public double mRTTRemote;
            public double mLossRemote;
            
            /// <summary>
            /// Averages the local and remote RTT, but only once the remote value is positive;
            /// otherwise -1. Example: mRTT 40 and mRTTRemote 60 give (60 + 40) * 0.5 = 50.
            /// </summary>
            public double RTT
            {
                get
                {
                    return mRTTRemote > 0 ? (mRTTRemote + mRTT) * 0.5 : -1;
                }
            }

            /// <summary>
            /// Same rule as RTT. Example: local 0.02 and remote 0.04 give 0.03, while a remote loss
            /// of exactly 0 reports -1.
            /// </summary>
            public double Loss
            {
                get
                {
                    return mLossRemote > 0 ? (mLossRemote + mLoss) * 0.5 : -1;
                }
            }
        }

        // Defines OSI Model simulation settings mapping to common network conditions.
        private enum SimulationPresets
        {
            Disabled,
            Internet,
            LAN
        }

        /// <summary>
        /// Copied into the UDP options, so the datagram transport starts with simulation off.
        /// </summary>
        private const bool kDefaultApplySimulation = false;

        // Tick handling
        private NetworkManager mCarbonNetworkManager;
        /// <summary>
        /// The transport handed to Initialize; its ConnectionManager is kept separately below.
        /// </summary>
        private TransportLayerBase mLegacyTransport;
        /// <summary>
        /// Used to look up, open and stage connections for disconnect.
        /// </summary>
        private IConnectionManager mLegacyConnectionManager; // Gets Steam or Carbon connections.
        private IDebugNetworkInfoStore mDebugInfoService;
        /// <summary>
        /// Created in Initialize; the disconnection queue below is filled by
        /// Legacy_NetworkConnectionDisconnectHandler.
        /// </summary>
        private Queue<KeyValuePair<CarbonPeerDescriptor, CarbonEndpoint>> mConnectionQueue;
        private Queue<IConnection> mDisconnectionQueue;
        /// <summary>
        /// Shared with the DebugNetworkInfoAggregator built in Initialize.
        /// </summary>
        private Dictionary<string, DebugPeerInfo> mDebugInfo;
        private CarbonPeerDescriptor mLocalPeerDescriptor;
        private int mNetworkTickMS = kDefaultNetworkTickMS;

        // OSI Model Simulation
        private bool mApplyNetworkSim;
        /// <summary>
        /// 50 ms mean latency with a 20 ms deviation, 0.05 bit error rate and a 1500-byte MTU.
        /// These are handed to the UDP options as mSimInternetConditions even though their apply
        /// flag is false.
        /// </summary>
        private OSIModelSimulation.Settings mNetSimSettings = new OSIModelSimulation.Settings()
        {
            mLinkLatencyMilliseconds = 50,
            mLatencyStdDev = 20,
            mLinkBitBER = 0.05,
            mMTUBytes = kDefaultMTU
        };

        /// <inheritdoc/>
        public INetworkManager NetworkManager
        {
            // Exposes the concrete Carbon manager through the interface.
            get { return mCarbonNetworkManager; }
        }

        /// <inheritdoc/>
        public bool Enabled { get; set; } = true;
        /// <inheritdoc/>
        public int HighestLatencyMS { get { return 0; } }
        /// <inheritdoc/>
        public IPeerDescriptor LocalPeerDescriptor { get { return mLocalPeerDescriptor; } }

        /// <summary>
        /// Each event starts with an empty delegate, so raising it with no subscribers does
        /// nothing; the ?. calls are a second guard.
        /// </summary>
        public event SessionConnectionHandler OnConnectionFailed = delegate (NetworkPlayerID a) { };
        public event SessionConnectionHandler OnConnectionOpened = delegate (NetworkPlayerID a) { };
        public event SessionConnectionHandler OnConnectionClosed = delegate (NetworkPlayerID a) { };
        public event SessionConnectionMessageHandler OnMessageReceived = delegate (NetworkPlayerID a, Message b) { };
        public event SessionConnectionQoSProbeHandler OnQoSProbeStarted = delegate (NetworkPlayerID a) { };
        public event SessionConnectionQoSFinishHandler OnQoSProbeFinished = delegate (NetworkPlayerID a, double b, double d) { };
        public event SesssionPeerDescriptorChangeHandler OnPeerDescriptorChanged = delegate (IPeerDescriptor a) { };

        /// <summary>
        /// Guards ConnectionStore_OnConnectionOpened and DisconnectFromAllPlayers so they do not
        /// interleave on mContexts.
        /// </summary>
        object mLock = new object();

        // Connection events
        private void ConnectionStore_OnConnectionOpened(IConnection connection)
        {
            // Serialises opening against disconnect-all, which takes the same lock.
            lock(this.mLock)
            {
                // The cast to UDPConnection throws InvalidCastException for any other IConnection.
                IPeerDescriptor descriptor = ((UDPConnection)connection).PeerDescriptor;
                if(descriptor != null)
                {
                    CarbonPeerDescriptor desc = descriptor as CarbonPeerDescriptor;
                    // The player ID comes from the descriptor through IPlayerIDFactory, and
                    // OpenConnection then resolves the preferred endpoint.
                    OpenConnection(((IPlayerIDFactory)((IPeerDescriptor)desc)).CreateFromPeerDescriptor(), desc);
                }
            }
        }

        private void ConnectionStore_OnConnectionDropped(IConnection connection, ConnectionDroppedReason reason)
        {
            // The drop reason is ignored; CloseConnection removes both the player's context and
            // the pending entry.
            CloseConnection(connection);    // REVIEW: this isn't thread safe.  The delegate calls are invoked by us on the network thread during pump when operating on the peer pool.
        }

        private void ConnectionStore_OnConnectionFailed(IConnection connection)
        {
            // Only reports the failure with the player ID; no context or pending entry is removed
            // here.
            OnConnectionFailed?.Invoke(((IPlayerIDFactory)((UDPConnection)connection).PeerDescriptor).CreateFromPeerDescriptor());
        }

        // Connectivity state
        /// <inheritdoc/>
        public void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer)
        {
            // This object operates on connections that originate from a common source (either P2P or Game Server)
            mLegacyTransport = transportLayer;
            // Every later open, lookup and disconnect goes through this manager.
            mLegacyConnectionManager = transportLayer.ConnectionManager;
            // Routes the transport's disconnects into mDisconnectionQueue.
            transportLayer.AddOnNetworkConnectionDisconnectHandler(this.Legacy_NetworkConnectionDisconnectHandler);

            // Both queues exist only after Initialize, so the disconnect handler must not fire
            // earlier.
            mConnectionQueue = new Queue<KeyValuePair<CarbonPeerDescriptor, CarbonEndpoint>>();
            mDisconnectionQueue = new Queue<IConnection>();

            mDebugInfo = new Dictionary<string, DebugPeerInfo>();
            // The aggregator receives this manager and the same dictionary instance, so entries
            // added later are visible to it.
            mDebugInfoService = new DebugNetworkInfoAggregator(this, mDebugInfo);

            // Apply the simulation of network conditions.
            ApplySimulationConfiguration();
            // Runs after the simulation flag is reset; it creates mRouter, registers it as a suite
            // and starts listening.
            ApplyUDPConfiguration();

            // Shutdown removes this same handler.
            mCarbonNetworkManager.OnNetworkPeerDescriptorChanged += this.CarbonNetworkManager_OnNetworkPeerDescriptorChanged;
        }

        /// <inheritdoc/>
        public void Shutdown()
        {
            // Mirrors the subscription made in Initialize.
            mCarbonNetworkManager.OnNetworkPeerDescriptorChanged -= this.CarbonNetworkManager_OnNetworkPeerDescriptorChanged;
        }

        /// <summary>
        /// Passes the descriptor on to session listeners unchanged.
        /// </summary>
        private void CarbonNetworkManager_OnNetworkPeerDescriptorChanged(IPeerDescriptor descriptor)
        {
            this.OnPeerDescriptorChanged?.Invoke(descriptor);
        }

        /// <inheritdoc/>
        public bool EvaluatePeerDescriptor()
        {
            return false;
        }

        /// <summary>
        /// One Context per player, added in InternalOpenConnection and removed in CloseConnection.
        /// Dictionary.Add throws ArgumentException on a duplicate player ID.
        /// </summary>
        private Dictionary<NetworkPlayerID, Context> mContexts;
        /// <summary>
        /// Holds each connection opened or reused by InternalOpenConnection until CloseConnection
        /// removes it; the disconnect handler searches it for players without a context.
        /// </summary>
        private List<IConnection> mPendingConnections;

        /// <inheritdoc/>
        public bool IsConnected(NetworkPlayerID playerID)
        {
            return false;
        }

        public bool IsProbeComplete(NetworkPlayerID playerID)
        {
            return false;
        }

        private void ApplyUDPConfiguration()
        {
            // One channel, 1500-byte MTU, a ping every 30000 ms, and read/write buffers of 6 *
            // 1024 * 1024 = 6291456 bytes each.
            UDPTransport.UDPOptions lOptions = new UDPTransport.UDPOptions()
            {
                mChannels = (UIntPtr)1,
                mMTU = kDefaultMTU,
                mPingIntervalMilliseconds = 30000,
                mApplyNetworkSim = kDefaultApplySimulation,
                mSimInternetConditions = mNetSimSettings,
                mBufferWriteSize = 6 * (1024 * 1024),
                mBufferReadSize = 6 * (1024 * 1024)
            };

            // The transport is initialised with its options before the router wraps it.
            DatagramTransportLayer lUDP = new DatagramTransportLayer();
            lUDP.Initialize(lOptions);

            // Hook up the 'router' layer with the protocol suite boundary (instead of connection manager as this manager will handle connection active/passive/etc)
            mRouter = new ChannelFilteredDatagramRouter(lUDP);
            // Datagrams the router raises land in Router_OnDatagram; the list names the four
            // channels it is told to allow.
            mRouter.OnDatagramFiltered += this.Router_OnDatagram;
            mRouter.AllowChannels(new List<DataChannel>() { DataChannel.PlayerToPlayer, 
                DataChannel.Authentication, 
                DataChannel.PingQOS,
                DataChannel.SessionManager });   // HACK: These are the channels needed for the game to function.

            // As a non-Carbon suite it is bound with its ID shifted into bits 20 to 23. For
            // example, ID 1 gives 0x00100000, which ExtractProtocolSuiteID maps back to 1. The ID
            // itself is discarded here.
            mCarbonNetworkManager.AddProtocolSuite(mRouter, out int _);

            // Listening starts only after the router is registered, so the suite is in place
            // before traffic arrives.
            lUDP.Listen(mGamePort);
        }

        private void ApplySimulationConfiguration()
        {
            // Turns the simulation flag off, so every call resets it.
            mApplyNetworkSim = false;
        }

        // Message events
        private ChannelFilteredDatagramRouter mRouter;

        /// <inheritdoc/>
        public void Update()
        {
            // PumpNetwork calls Update on each registered suite, the router included, in
            // dictionary enumeration order.
            mCarbonNetworkManager.PumpNetwork();
        }

        // Connectivity
        private ushort mGamePort;

        /// <inheritdoc/>
        public void OpenConnection(NetworkPlayerID playerID, CarbonPeerDescriptor peerDescriptor)
        {
            // A null descriptor is ignored without any event or log.
            if(peerDescriptor != null)
            {
                CarbonEndpoint lResolvedEndpoint = GetPreferredAddress(peerDescriptor);
                InternalOpenConnection(lResolvedEndpoint, peerDescriptor);
            }
        }

        private CarbonEndpoint GetPreferredAddress(CarbonPeerDescriptor descriptor)
        {
            // Starts from the first endpoint and takes the first PRIVATE one if any exists. For
            // [PUBLIC A, PRIVATE B, PRIVATE C] the result is B; an empty list gives null.
            IPeerEndpoint lBestEndpoint = descriptor.PeerEndpoints.FirstOrDefault();
            foreach (IPeerEndpoint lEndpoint in descriptor.PeerEndpoints)
            {
                // Opportunistically find any endpoint marked as private.
                if (lEndpoint.Type == EndpointType.PRIVATE)
                {
                    lBestEndpoint = lEndpoint;
                    break;
                }
            }

            // The cast throws InvalidCastException if the chosen endpoint is not a CarbonEndpoint.
            return lBestEndpoint != null ? (CarbonEndpoint)lBestEndpoint : null;
        }

        private void InternalOpenConnection(CarbonEndpoint endPoint, CarbonPeerDescriptor peerIdentity)
        {
            // The invalid ID (uint.MaxValue) is stored in the context and set on the connection.
            uint lEndpointID = mCarbonNetworkManager.InvalidEndpointID;

            // An existing connection for the endpoint is reused; only when none exists is a new
            // one opened.
            IConnection lConnection = mLegacyConnectionManager.GetConnectionForEndpoint(endPoint.Endpoint, 1);
            if(lConnection == null)
            {
                // REVIEW: What thread does our network driver application poll the delivered datagrams in AND the connection manager?
                var lCloseResult = (CloseResult)mLegacyConnectionManager.OpenConnection(endPoint.Endpoint, null, out lConnection);
                // Any result other than SUCCESS logs a warning and returns before a context is
                // created.
                if(lCloseResult != CloseResult.SUCCESS)
                {
                    CarbonLog.Warning($"Failed to open connection to endpoint {endPoint}");
                    return;
                }
                // Only newly opened connections receive the cookie; reused ones skip it.
                lConnection.Send((uint)0, kConnectionCookie, DatagramDeliveryRequirement.Unreliable);   // Legacy: Non-Carbon clients require this for some reason UDPConnection gets flipped back to the same connection and we close it as if the other side failed to ACK it.
            }
            
            // The connection is listed before the context is added, so a throwing Add leaves it in
            // the list.
            mPendingConnections.Add(lConnection);           // <- Enqueue for removal.
            // Keyed by the player ID derived from the descriptor; every QoS and probe field starts
            // at false or -1.
            mContexts.Add(peerIdentity.CreateFromPeerDescriptor(), new Context()
            {
                mDescriptor = peerIdentity,
                mEndpointID = lEndpointID,
                mConnection = lConnection,
                mProbeComplete = false,
                mRemoteProbeComplete = false,
                mRTT = -1,
                mLoss = -1,
                mRTTRemote = -1,
                mLossRemote = -1
            });
            // Tags the connection with the same ID stored in the context.
            lConnection.SetNetworkEndpointID(lEndpointID);
        }

        private void CloseConnection(IConnection connection)
        {
            // With a non-Carbon descriptor the context step is skipped, but the pending entry is
            // still removed below.
            CarbonPeerDescriptor lPeerDescriptor = ((UDPConnection)connection).PeerDescriptor as CarbonPeerDescriptor;
            if(lPeerDescriptor != null)
            {
                NetworkPlayerID lPlayerID = lPeerDescriptor.CreateFromPeerDescriptor();
                if (mContexts.TryGetValue(lPlayerID, out Context value) == true)
                {
                    mContexts.Remove(lPlayerID);
                    // Removing a context also clears the simulation flag.
                    mApplyNetworkSim = false;
                    ApplySimulationConfiguration();  // Make sure any disconnect will clear the simulation as short circuit may be removed because a client connected due to a timed out disconnect event.
                }
            }
            // Removes every occurrence of this connection, including one with no matching context.
            mPendingConnections.RemoveAll(i => i == connection);
        }

        /// <inheritdoc/>
        public void PerformQoS(NetworkPlayerID playerID)
        {
            // A player without a context only gets a warning.
            if (mContexts.TryGetValue(playerID, out Context requestContext) == true)
            {
                // Request that the remote client sends us a matching "Hello" so we can compute our RTT/Loss.
                var lDatagram = new ShimQoSResult();
                // The cast throws if the factory is not a NetworkMessageFactory<IMessage>, and the
                // instance built above is replaced by the out value.
                if (((NetworkMessageFactory<IMessage>)mCarbonNetworkManager.DatagramFactory).TryCreateConcreteDatagram<ShimQoSResult>(out lDatagram) == true)
                {
                    requestContext.mConnection.Send((uint)0, lDatagram, DatagramDeliveryRequirement.Unreliable);
                }

                // Request QoS result from peer.
                if (mRouter.AllowChannels(new List<DataChannel>() { DataChannel.PingQOS }) == true)
                {
                    requestContext.mConnection.Send((uint)0, new Datagram() { Channel = DataChannel.PingQOS }, DatagramDeliveryRequirement.Reliable);
                }
            }
            else
            {
                CarbonLog.Warning($"Cannot perform QoS for player {playerID} because no such context exists.");
            }
        }

        // Connection Control
        public bool SendMessage(NetworkPlayerID playerID, Message message)
        {
            // A message is sent only when there is a context, a connection that reports it can
            // send, and a datagram built from it. Otherwise the message is dropped and false is
            // returned.
            if (mContexts.TryGetValue(playerID, out Context context) == true && context.mConnection != null && context.mConnection.CanSend() == true)
            {
                // Returns false when the datagram cannot be built or Send reports failure.
                Datagram datagram = BuildDatagramFromMessage(message);

                // REVIEW: Can the platforms gurantee ordering?
                return datagram != null && context.mConnection.Send(context.mEndpointID, datagram, DatagramDeliveryRequirement.PartialReliability);
            }
            else
            {
                CarbonLog.Warning($"Cannot send message to player {playerID} because not contexts exists.");
            }
            return false;
        }

        /// <summary>
        /// Returns null with a warning for a null message or a message type the factory has no
        /// creator for.
        /// </summary>
        protected Datagram BuildDatagramFromMessage(Message message)
        {
            if(message != null)
            {
                Datagram dataPacket = mCarbonNetworkManager.DatagramFactory.CreateConcreteDatagram(message.MessageType);
                
                if(dataPacket != null)
                {
                    // The message is written into the datagram created for its MessageType.
                    dataPacket.Write(message);
                    return dataPacket;
                }
                else
                {
                    CarbonLog.Warning($"Unable to build datagram message because no factory creator is registered with type: {message.MessageType}");
                }
            }
            else
            {
                CarbonLog.Warning("Cannot build datagram message because no message was provided.");
            }
            return null;
        }

        /// <summary>
        /// Takes an already built datagram and sends it with the same checks, but only logs
        /// failures instead of returning a result.
        /// </summary>
        public void SendMessage(NetworkPlayerID playerID, Datagram datagram)
        {
            if (mContexts.TryGetValue(playerID, out Context context) == true && context.mConnection != null && context.mConnection.CanSend() == true)
            {
                bool lSent = context.mConnection.Send(context.mEndpointID, datagram, DatagramDeliveryRequirement.PartialReliability);
                if (lSent == false)
                {
                    CarbonLog.Warning($"Failed to send datagram of type {datagram.GetType().Name} to {playerID}.");
                }
            }
            else
            {
                CarbonLog.Warning($"Cannot send datagram of type {datagram.GetType().Name} because player {playerID} has no context.");
            }
        }

        /// <inheritdoc/>
        public void DisconnectFromAllPlayers()
        {
            if(mContexts != null)
            {
                // ToArray iterates a snapshot, so mContexts may change during the loop without
                // breaking enumeration.
                using (var lLock = new SynchronisationLock(mLock))
                {
                    foreach (var player in mContexts.ToArray())
                    {
                        DisconnectFromPlayer(player.Key);
                    }
                }
            }
        }

        /// <inheritdoc/>
        public void DisconnectFromPlayer(NetworkPlayerID playerID)
        {
            if(mContexts != null && mContexts.TryGetValue(playerID, out Context context) == true)
            {
                // Only stages the connection with the legacy manager; the context stays until
                // CloseConnection removes it.
                mLegacyConnectionManager.StageConnectionForDisconnect(context.mConnection);
            }
        }

        /// <summary>
        /// Same callback has two meanings based on who is running this code.
        /// aspect = connection dropped
        /// session = session ended (server left us)
        /// </summary>
        private void Legacy_NetworkConnectionDisconnectHandler(NetworkPlayerID playerID)
        {
            // A known player enqueues its context connection; otherwise the pending list is
            // searched by player ID.
            if(this.mContexts.TryGetValue(playerID, out Context context) == true)
            {
                mDisconnectionQueue.Enqueue(context.mConnection);
            }
            else
            {
                // FirstOrDefault enqueues null when no pending connection matches.
                mDisconnectionQueue.Enqueue(mPendingConnections.FirstOrDefault(i => ((IPlayerIDFactory)((UDPConnection)i).PeerDescriptor).CreateFromPeerDescriptor().Equals(playerID))); // For the Aspect
            }
        }

        void QoS_ProbeCompletion(IEndpoint endpoint)
        {

        }

        void Router_OnDatagram(IEndpoint endpoint, Datagram dataPacket)
        {
            // The cast throws for endpoints that are not UDPConnection.
            UDPConnection lConnection = (UDPConnection)endpoint;
            if(lConnection.PeerDescriptor != null)
            {
                var lPeerDescriptor = (CarbonPeerDescriptor)lConnection.PeerDescriptor;
                NetworkPlayerID lPlayerID = lPeerDescriptor.CreateFromPeerDescriptor();
                // Authentication datagrams are dropped, PingQOS gets a reliable ShimQoSResult
                // reply, and other channels are forwarded only if the player has a context.
                switch (dataPacket.Channel)
                {
                    case DataChannel.Authentication:
                        break;
                    case DataChannel.PingQOS:
                        ShimQoSResult lResponse;
                        if (((NetworkMessageFactory<IMessage>)mCarbonNetworkManager.DatagramFactory).TryCreateConcreteDatagram<ShimQoSResult>(out lResponse) == true)
                        {
                            lConnection.Send((uint)0, lResponse, DatagramDeliveryRequirement.Reliable);
                        }
                        break;
                    default:
                        if(mContexts.TryGetValue(lPlayerID, out Context context) == true)
                        {
                            // HACK: Fixup dataPackets from Carbon clients that arrive as plain datagrams.
                            if(dataPacket.GetType() == typeof(Datagram))
                            {
                                // The context is found again by connection, and conversion is
                                // skipped when none matches.
                                context = mContexts.FirstOrDefault(i => i.Value.mConnection == lConnection).Value;
                                if(context != null)
                                {
                                    Datagram lMessage = CreateMessageDatagram(dataPacket);
                                    using (BinaryStreamReader lReader = new BinaryStreamReader(dataPacket.Payload))
                                    {
                                        lMessage.Read(lReader);
                                    }
                                    dataPacket = lMessage;
                                }
                            }

                            // Forward the messages.
                            if (dataPacket is Carbon.Network.Messages.SessionState.NetObjectCreateMessage)
                            {
                                var lCreateMessage = (Carbon.Network.Messages.SessionState.NetObjectCreateMessage)dataPacket;
                                lCreateMessage.mReader = new CoreBinaryReader(new System.IO.MemoryStream(lCreateMessage.mPack));
                            }
                            // The cast to Message throws InvalidCastException for any other
                            // datagram type.
                            this.OnMessageReceived?.Invoke(lPlayerID, (Message)dataPacket);
                        }
                        break;
                }
            }
            else
            {
                // Datagrams from connections without a peer descriptor are only logged as errors.
                CarbonLog.Error("TODO Anon peers (Server message, connection probe, etc)");
            }
        }

		private Datagram CreateMessageDatagram(Datagram dataPacket)
		{
			// Only MSG_NetObjectCreate is mapped; every other type throws
			// InvalidOperationException, and a non-Message datagram fails its cast first.
			switch (((Message)dataPacket).MessageType)
			{
				case (ushort)SessionStateOpcode.MSG_NetObjectCreate:
					return new Carbon.Network.Messages.SessionState.NetObjectCreateMessage();
			}
			throw new System.InvalidOperationException($"UDPSessionConnectionManager: I detected an unregistered message type {((Message)dataPacket).MessageType}");
		}

	}
}
