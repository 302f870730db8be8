using System;
using Carbon.Core;
using System.Collections.Generic;

namespace Carbon.Network
{
    public sealed partial class CarbonConnectionStore : ProtocolSuiteAspect, IConnectionStore
    {
        public CarbonConnectionStore(CarbonConnectionStore.Settings settings) { }

        public event ConnectionOpenedDelegate OnConnectionOpened;
        public event ConnectionFailedDelegate OnConnectionFailed;
        public event ConnectionDroppedDelegate OnConnectionDropped;

        /// <summary>
        /// Per-slot record for one pooled connection, found by endpoint ID or by its IConnection.
        /// </summary>
        private class ConnectionContext
        {
            /// <summary>
            /// Fixed slot position in mConnectionContexts, so the slot can go back on the free list
            /// once released.
            /// </summary>
            public readonly int mIndex;
            /// <summary>
            /// Number of open requests that share this endpoint's connection; the slot is released
            /// only when this reaches zero.
            /// </summary>
            public int mRefCount;
            public CarbonEndpoint mEndpoint;
            public UDPConnection mConnection;
            /// <summary>
            /// Set while the connection is stalled, so the stall is acted on once rather than on
            /// every update.
            /// </summary>
            public bool mStalled;
        }

        /// <summary>
        /// Time in seconds allowed for an open request to complete before the connection counts as
        /// failed.
        /// </summary>
        private const double kConnectionTimeoutS = 10.0;
        /// <summary>
        /// Interval between outgoing heartbeats, in milliseconds, unlike the seconds-based timeout
        /// above.
        /// </summary>
        private const double kHeartbeatPeriodMS = 500;
        /// <summary>
        /// Consecutive heartbeat periods without a reply before a connection is marked stalled;
        /// with the 500 ms period that is about 2 seconds.
        /// </summary>
        private const int kNumHeartbeatsForStall = 4;
        /// <summary>
        /// Stalled heartbeat periods that may pass before a stalled connection is reported as timed
        /// out; with the defaults, 10 stalls of 4 heartbeats at 500 ms each, about 20 seconds.
        /// </summary>
        private const int kNumStallPeriodsForTimeout = 10;
        /// <summary>
        /// Grace period in milliseconds between a close request and final teardown of the
        /// connection.
        /// </summary>
        private const double kConnectionCloseGraceMS = 1000.0;

        /// <summary>
        /// Preallocated slot array, sized by Settings.MaxConcurrentConnections.
        /// </summary>
        private ConnectionContext[] mConnectionContexts;
        /// <summary>
        /// Indices of unused slots in mConnectionContexts; when it is empty, no further connection
        /// can be opened.
        /// </summary>
        private Stack<int> mConnectionContextsFreeList;
        private Dictionary<uint, ConnectionContext> mConnectionContextByEndpointID;
        private Dictionary<IConnection, ConnectionContext> mConnectionContextByIConnection;
        /// <summary>
        /// Connections awaiting an acknowledgement, keyed by connection GUID, so a reply can be
        /// matched to its open request.
        /// </summary>
        private Dictionary<Guid, UDPConnection> mPendingOpenConnections;
        /// <summary>
        /// Connections the remote side has closed, kept in a list so they are handled outside the
        /// receive path.
        /// </summary>
        private List<UDPConnection> mRemoteClosedConnections;
        private IEndpointStore mEndpointStore;
        /// <summary>
        /// Working copies of the stall and timeout counts, which start from the constants above and
        /// can be replaced through SetConnectionTimeoutValues.
        /// </summary>
        private int mNumHeartbeatsForStall;
        private int mNumStallPeriodsForTimeout;
        private UDPConnection.ConnectionTimeoutValues mConnectionTimeoutValues;

        public struct Settings
        {
            /// <summary>
            /// Upper bound on live connections, which fixes the size of the slot array.
            /// </summary>
            public int MaxConcurrentConnections;
        }
    }

    internal sealed partial class UDPConnectionClosed : ConcreteDatagram<UDPConnectionClosed>
    {
        /// <summary>
        /// Identifies which connection the remote side is closing.
        /// </summary>
        public int mConnectionId;
    }

    internal sealed partial class UDPConnectionHeartbeat : ConcreteDatagram<UDPConnectionHeartbeat>
    {
        /// <summary>
        /// Sequence number that lets a reply be matched to the heartbeat that caused it and losses
        /// be counted.
        /// </summary>
        public UInt32 HeartbeatID { get; set; }
        /// <summary>
        /// Send time carried with the heartbeat so round-trip latency can be measured from its
        /// reply.
        /// </summary>
        public Int64 HeartbeatTimestamp { get; set; }
    }

    internal sealed partial class UDPConnectionRequest : ConcreteDatagram<UDPConnectionRequest>
    {
        /// <summary>
        /// Values go over the wire, so existing numbers must not change.
        /// </summary>
        public enum ConnectionRequestType
        {
            Open = 0,
            Reopen = 1,
            Acknowledgement = 2,
        };

        public ConnectionRequestType mRequestType;
        public int mConnectionId;
        public Guid mConnectionGuid;
        /// <summary>
        /// Cookie supplied by the caller of OpenConnection, so both sides can check the request
        /// belongs to the same session.
        /// </summary>
        public long mConnectionCookie;
        public IPeerDescriptor mPeerIdentity;
    }

    internal sealed partial class UDPConnection : IConnection, IEquatable<IConnection>
    {
        public static readonly Guid kInvalidConnectionGUID;

        private const double kTimeoutFactor = 1;

        /// <summary>
        /// Relative sample limits, below half or above twice the current average, treated as a
        /// discontinuity in latency or loss.
        /// </summary>
        private const double kQoSDiscontinuityFactorSmall = 0.5;
        private const double kQoSDiscontinuityFactorLarge = 2.0;

        /// <summary>
        /// Latency assumed before any heartbeat has been measured, so the average does not start
        /// from zero.
        /// </summary>
        private const double kInitialRTTLatencyS = 0.1;
        /// <summary>
        /// Bounds for the moving-average divisors; the minimum of 1 keeps the divisor from ever
        /// being zero.
        /// </summary>
        private const int kQoSDivisorMin = 1;
        private const int kQoSDivisorMax = 200;
        /// <summary>
        /// Applied when a sample is far outside the running average, making the average adapt
        /// faster to sudden changes.
        /// </summary>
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
        private uint mHeartbeatIDCounter;
        private uint mLastReceivedHeartbeatID;
        /// <summary>
        /// Heartbeats with no reply so far; this count drives the stall and timeout decisions.
        /// </summary>
        private int mHeartbeatsPresumedLost;
        private int mHeartbeatsFound;
        private UDPConnection.ConnectionTimeoutValues mConnectionTimeoutValues;
        private double mAverageRoundTripLatencySeconds;
        private double mLatencyAccumulatorSeconds;
        private double mAverageLossProbability;
        private int mMovingRTTDivisor;
        private int mMovingLossDivisor;
        private int mAverageRTTDivisor;
        private int mAverageLossDivisor;

        public event UDPConnectionStatusChangedDelegate OnConnectionStatusChanged;
        public event ConnectionStateChanged OnConnectionStateChanged;

        /// <summary>
        /// Thresholds used by a connection, in mixed units: the connection timeout in seconds, the
        /// heartbeat values in milliseconds.
        /// </summary>
        public struct ConnectionTimeoutValues
        {
            public double ConnectionTimeoutS;
            public double HeartbeatPeriodMS;
            public double HeartbeatStallThresholdMS;
            public double HeartbeatTimeoutThresholdMS;
        }
    }

    public delegate void ConnectionDroppedDelegate(IConnection connection, ConnectionDroppedReason reason);
    /// <summary>
    /// Values after Normal are implicit, so adding members in the middle renumbers the ones after
    /// them.
    /// </summary>
    public enum ConnectionDroppedReason
    {
        Normal = 0,
        Hangup,
        TimedOut,
    }
    public delegate void ConnectionFailedDelegate(IConnection connection);
    /// <summary>
    /// Underlying type is UInt16; keep values within that range.
    /// </summary>
    public enum ConnectionHeartbeatStatus : System.UInt16
    {
        OK = 0,
        AwaitingReply,
        Missed,
    }
    public delegate void ConnectionOpenedDelegate(IConnection connection);
    /// <summary>
    /// Underlying type is UInt16; members are ordered roughly along a connection's lifetime, from
    /// open request to closed.
    /// </summary>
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
    public delegate void ConnectionStateChanged(bool isConnected);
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
    /// Channel numbers are implicit and positional, so reordering members changes which channel a
    /// datagram uses.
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
    /// A remote connection keyed by endpoint ID; Connected together with the latency and loss
    /// averages show how healthy the link is.
    /// </summary>
    public interface IConnection : IEquatable<IConnection>
    {
        uint EndpointID { get; }
        IPeerDescriptor RemoteIdentity { get; }

        bool Connected { get; }
        double AverageLatencySeconds { get; }
        double AverageLossProbability { get; }

        /// <summary>
        /// Returns whether the datagram was accepted for sending, not whether it was delivered.
        /// </summary>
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

        void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer);
        void Shutdown();
        void Update();

        bool SendMessage(NetworkPlayerID playerID, Message message);
        void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message);

        /// <summary>
        /// canBeOpening widens the check to count connections that are still being opened.
        /// </summary>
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
        /// The returned connection may not be open yet; OnConnectionOpened or OnConnectionFailed
        /// reports the result.
        /// </summary>
        IConnection OpenConnection(uint endpointID, long cookie, IPeerDescriptor remoteIdentity, IPeerDescriptor localIdentity);
        void CloseConnection(IConnection connection);

        /// <summary>
        /// Mixed units: the connection timeout in seconds, the heartbeat period in milliseconds,
        /// and the stall and timeout limits as counts of periods.
        /// </summary>
        void SetConnectionTimeoutValues(double connectionTimeoutS, double heartbeatPeriodMS, int numHeartbeatsForStall, int numStallsForTimeout);
    }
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

        /// <summary>
        /// The mask selects which endpoint ID bits belong to this store's range.
        /// </summary>
        void ConfigureEndpointRange(uint endpointStoreID, uint endpointStoreIDMask);

        bool ImprintEndpoint(IEndpoint endpoint);

        // Add an endpoint from a remote peer
        bool RegisterPeer(IEndpoint endPoint, out uint endpointID);
        void UnregisterPeer(uint endpointID);

        bool TryGetEndpoint(uint endpointID, out IEndpoint endpoint);

        bool SendDatagram(uint dstEndpointID, Datagram datagram);

        void AddDatagramHandler(uint endpointID, IDatagramRouter handler, string handlerName);
        void RemoveDatagramHandler(uint endpointID, string handlerName);

        event PeerDescriptorUpdated OnPeerDescriptorUpdated;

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
