using System;
using System.Collections.Generic;
using System.IO;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.IO.Streams;
using Carbon.Diagnostics;

namespace Carbon.Network
{
    /// <summary>
    /// The user-side interface is defined below, responsible for update/lifecycle of connections.
    /// Messages can be sent via the SendMessage() function and are provided updates through NetworkEventSystem.
    /// </summary>
    public abstract class ConnectionManagerBase : IConnectionManager
    {
        public abstract bool IsMatchMakingConnected { get; }
        public abstract bool IsNetworkingEnabled { get; }
        public abstract void ShutdownConnectionListener();
        public abstract void RestartConnectionListener();
        public abstract bool IsConnectedToPlayers(List<NetworkPlayerID> connectedPlayers);
        public abstract bool IsDisconnectedFromAllPlayers(List<NetworkPlayerID> players);

        public event NetworkConnectionOpenHandler NetworkConnectionOpen
        {
            add { mEventSystem.NetworkConnectionOpen += value; }
            remove { mEventSystem.NetworkConnectionOpen -= value; }
        }

        public event NetworkConnectionCloseHandler NetworkConnectionClose
        {
            add { mEventSystem.NetworkConnectionClose += value; }
            remove { mEventSystem.NetworkConnectionClose -= value; }
        }

        public event NetworkConnectionDisconnectHandler NetworkConnectionDisconnect
        {
            add { mEventSystem.NetworkConnectionDisconnect += value; }
            remove { mEventSystem.NetworkConnectionDisconnect -= value; }
        }

        public event NetworkConnectionMessageReceiveHandler NetworkConnectionMessageReceive
        {
            add { mEventSystem.NetworkConnectionMessageReceive += value; }
            remove { mEventSystem.NetworkConnectionMessageReceive -= value; }
        }

        public event NetworkConnectivityChangeHandler NetworkMatchMakingConnectivityChange
        {
            add { mEventSystem.NetworkMatchMakingConnectivityChange += value; }
            remove { mEventSystem.NetworkMatchMakingConnectivityChange -= value; }
        }

        protected TimeoutStatus TimeoutStatus { get; set; }

        public NetworkPlayerID LocalPlayerID { get; private set; }
        public string LocalPlayerPrivacyLogName => mTransportLayer?.LocalEndpoint?.ToString();
        public long HighestLatencyMS { get; private set; }
        public List<NetworkPlayerID> ConnectedPlayerIDs { get; private set; }
        public int ConnectedPlayerCount => ConnectedPlayerIDs.Count;
        public NetworkMessageFactory MessageFactory => mMessageFactory;

        // Writers used to serialize heartbeat, connection establishment, and user-defined messages
        private readonly BinaryStreamWriter mOutgoingDataCachedWriter = new BinaryStreamWriter(new MemoryStream());
        private readonly BinaryStreamReader mIncomingDataCachedReader = new BinaryStreamReader(new MemoryStream());

        // Used for serializing outgoing application messages
        private int mOutgoingMessageNumBytesToSend;
        private byte[] mOutgoingMessageBuffer;

        // Used for asynchronous population of connections for heartbeat processing
        private List<KeyValuePair<NetworkPlayerID, ConnectionData>> mHeartbeatConnectionData;
        private readonly Dictionary<NetworkPlayerID, KeyValuePair<NetworkPlayerID, ConnectionData>[]> mCachedConnectionViewData =
            new Dictionary<NetworkPlayerID, KeyValuePair<NetworkPlayerID, ConnectionData>[]>();

        private Guid mLocalUniquePlayerGUID = Guid.Empty;
        protected TransportLayerBase mTransportLayer;
        protected Collection<Connection> mConnectionsScratchPad = new Collection<Connection>();
        protected Collection<Connection> mConnections = new Collection<Connection>();
        protected NetworkEventSystem mEventSystem;
        protected IClock mClock;

        // Internal state of cross-network matchmaking service connectivity status
        private NetworkConnectivityState mMatchMakingConnectivityState = NetworkConnectivityState.kDisconnected;
        private NetworkMessageFactory mMessageFactory;
        protected readonly object mLockObject = new object();


        /// <summary>
        /// Provide a deterministic order of player IDs that we process connection state on
        /// </summary>
        private static void EnsurePlayerOrderForHeartbeatProcessing(List<KeyValuePair<NetworkPlayerID, ConnectionData>> heartbeatConnectionData)
        {
            heartbeatConnectionData.Sort((x, y) => x.Key.Value.CompareTo(y.Key.Value));
        }

        ///<inheritdoc/>
        public virtual void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer)
        {
            mClock = clock;
            mMessageFactory = messageFactory;
            mTransportLayer = transportLayer;

            mEventSystem = new NetworkEventSystem();
            ConnectedPlayerIDs = new List<NetworkPlayerID>();
            LocalPlayerID = NetworkPlayerID.kInvalidID;
            HighestLatencyMS = 0;

            int maxPlayers = mTransportLayer.NumberOfClientConnectionsAllowed();
            mOutgoingMessageBuffer = new byte[mTransportLayer.MaxSendSinglePacketBufferSize(maxPlayers) - MessageFactory.FrameworkHeaderSize()];

            mHeartbeatConnectionData = new List<KeyValuePair<NetworkPlayerID, ConnectionData>> { new KeyValuePair<NetworkPlayerID, ConnectionData>(LocalPlayerID, null) };
            EnsurePlayerOrderForHeartbeatProcessing(mHeartbeatConnectionData);

            NetworkLog.Debug($"{LocalPlayerPrivacyLogName}: Initialized ConnectionManager");
        }

        ///<inheritdoc/>
        public virtual void Update()
        {
            long curTime = mClock.Now().GetTicks();

            // Poll transport mechanism to receive any incoming network data
            mTransportLayer.Update();

            // Check to see if a new network being/end event needs to be fired off
            UpdateConnectionStatuses();
            UpdateMatchMakingServiceConnectivity();

            // Generate and send heartbeat message if it's time
            HeartbeatMessage heartbeatMessage = GenerateHeartbeatMessage();
            if (heartbeatMessage != null)
            {
                // Generate the safe set of closed/disconnected message recipients and send heartbeats
                mHeartbeatConnectionData.Clear();
                foreach (KeyValuePair<NetworkPlayerID, Connection> c in mConnections)
                {
                    if (c.Value.GetState() != ConnectionState.kDisconnected && c.Value.GetState() != ConnectionState.kClosed)
                    {
                        mHeartbeatConnectionData.Add(new KeyValuePair<NetworkPlayerID, ConnectionData>(c.Key, c.Value.ConnectionData));
                    }
                }

                EnsurePlayerOrderForHeartbeatProcessing(mHeartbeatConnectionData);

                for (int i = 0; i < mHeartbeatConnectionData.Count; ++i)
                {
                    NetworkPlayerID toPlayer = mHeartbeatConnectionData[i].Key;

                    if (!mCachedConnectionViewData.TryGetValue(toPlayer, out KeyValuePair<NetworkPlayerID, ConnectionData>[] cachedConnectionData) ||
                        cachedConnectionData.Length != mHeartbeatConnectionData.Count)
                    {
                        cachedConnectionData = new KeyValuePair<NetworkPlayerID, ConnectionData>[mHeartbeatConnectionData.Count];
                        mCachedConnectionViewData[toPlayer] = cachedConnectionData;
                    }

                    // Index 0 is the sender's own entry, as the receiver reads it
                    cachedConnectionData[0] = heartbeatMessage.ConnectionData[0];

                    int toSkip = i;
                    int numSkipped = 0;
                    for (int j = 0; j < mHeartbeatConnectionData.Count; ++j)
                    {
                        if (j == toSkip)
                        {
                            ++numSkipped;
                            continue;
                        }

                        cachedConnectionData[j - numSkipped + 1] = mHeartbeatConnectionData[j];
                    }

                    heartbeatMessage.ConnectionData = cachedConnectionData;
                    InternalSendMessage(heartbeatMessage, toPlayer);
                }
            }

            // Allow custom timeouts to be disabled per connection and then turn off for all connections
            TimeoutStatus = TimeoutStatus.kEnabled;

            // Receive and process all new messages for each connection, updating state from heartbeats
            // This must be done after sending heartbeats because updates based on received heartbeat ack
            // messages are not processed on this update loop but will be on the next due to internal
            // connection state ordering
            var connectionIterator = mConnectionsScratchPad;
            connectionIterator.Clear();
            connectionIterator.AddRange(mConnections.Values);
            foreach (Connection connection in connectionIterator)
            {
                int numBytesReceived = mTransportLayer.Receive(connection.IncomingDataBuffer, connection.IncomingDataSize, connection.PlayerID);
                if (numBytesReceived > 0 || connection.GetState() == ConnectionState.kOpenRequested)
                {
                    connection.AppendIncomingData(connection.IncomingDataBuffer, numBytesReceived);
                    OnDataReceived(connection.IncomingDataBuffer, connection.IncomingDataSize, connection.PlayerID);
                }
            }

            for (int i = (int)mTransportLayer.GetConnectionStatusChangeCount() - 1; i >= 0; --i)
            {
                uint connectionStatusChangeCount = mTransportLayer.GetConnectionStatusChangeCount();
                if (connectionStatusChangeCount > 0)
                {
                    NetworkLog.Debug($"Processing {connectionStatusChangeCount} messages from transport layer...");
                    connectionStatusChangeCount--;
                    // reserialize
                    byte data = (byte)connectionStatusChangeCount;
                    mIncomingDataCachedReader.Stream.Rewind();
                    mIncomingDataCachedReader.Stream.Write(new ArraySegment<byte>(new byte[] { data }), 1);

                    // Process connecting / connected / disconnected data from transport layer
                    ProcessConnectionRequestAck(mIncomingDataCachedReader, LocalPlayerID);
                    NetworkLog.Debug($"Connection status count: {connectionStatusChangeCount}.");
                }
                else
                {
                    break;
                }
            }

            connectionIterator.Clear();

            // Update the network-processing-affecting state of connections based on data being sent/received
            foreach (Connection connection in mConnections.Values)
            {
                ConnectionUpdateStatus updateStatus = connection.Update(curTime);
                if (updateStatus == ConnectionUpdateStatus.kCloseConnection)
                {
                    CloseConnection(connection);
                }
                else if (updateStatus == ConnectionUpdateStatus.kDisconnect)
                {
                    DisconnectConnection(connection);
                }
                else if (updateStatus == ConnectionUpdateStatus.kCleanupConnection)
                {
                    CleanupConnection(connection);
                }
            }
        }

        ///<inheritdoc/>
        public virtual void Shutdown()
        {
            RequestCloseAllConnections();

            mTransportLayer.Shutdown();

            NetworkLog.Debug($"{LocalPlayerPrivacyLogName}: Shutdown ConnectionManager");
        }

        ///<inheritdoc/>
        public bool OpenConnection(NetworkPlayerID playerID)
        {
            Guid playerGUID = Guid.NewGuid();
            if (mTransportLayer.OpenClientConnection(playerID, playerGUID))
            {
                InternalOpenConnection(playerID, playerGUID, false);
                return true;
            }

            return false;
        }

        ///<inheritdoc/>
        public void ResetTimeout(NetworkPlayerID playerID)
        {
            Connection connection = InternalGetConnectionForPlayerID(playerID);
            if (connection != null)
            {
                connection.ResetStallTimeout();
            }
        }

        /// <summary>
        /// Issues a request to close attempting to connect or fully connected connections
        /// </summary>
        public void RequestCloseAllConnections()
        {
            mConnectionsScratchPad.Clear();
            mConnectionsScratchPad.AddRange(mConnections.Values);
            foreach (Connection connection in mConnectionsScratchPad)
            {
                if (connection.GetState() == ConnectionState.kOpenRequested ||
                    connection.GetState() == ConnectionState.kOpen ||
                    connection.GetState() == ConnectionState.kStalled)
                {
                    RequestCloseConnection(connection.PlayerID);
                }
            }

            mConnectionsScratchPad.Clear();
        }

        /// <summary>
        /// Issues a close request to the transport layer and updates connection state
        /// to closed
        /// </summary>
        public void RequestCloseConnection(NetworkPlayerID playerID)
        {
            mTransportLayer.CloseClientConnection(playerID);

            Connection connection = InternalGetConnectionForPlayerID(playerID);
            if (connection != null)
            {
                connection.SetState(ConnectionState.kCloseRequested, mClock.Now().GetTicks());
                mTransportLayer.ForceTriggerConnectionUpdate(connection.PlayerID);
            }
        }

        /// <summary>
        /// Gets the connection data for the specified local connection
        /// </summary>
        public ConnectionData GetConnectionDataForPlayerID(NetworkPlayerID playerID)
        {
            Connection connection = InternalGetConnectionForPlayerID(playerID);
            return connection == null ? null : connection.ConnectionData;
        }

        /// <summary>
        /// Checks whether the connection state for the specified player ID is open for reliable messaging
        /// </summary>
        /// <param name="playerID"></param>
        /// <param name="canBeOpening">Specifies whether true is returned for in-progress connections</param>
        /// <returns></returns>
        public bool IsPlayerConnectionOpen(NetworkPlayerID playerID, bool canBeOpening = false)
        {
            const ConnectionState kOpenState = ConnectionState.kOpen;
            const ConnectionState kOpeningState = ConnectionState.kOpening;
            ConnectionState connectionState =
                mTransportLayer.GetConnectionState(playerID);

            return connectionState == kOpenState || (canBeOpening && kOpeningState == connectionState);
        }

        /// <summary>
        /// Gets the view of network connection data for the specified player ID
        /// </summary>
        public KeyValuePair<NetworkPlayerID, ConnectionData>[] GetNetworkViewForPlayerID(NetworkPlayerID playerID)
        {
            if (mCachedConnectionViewData.TryGetValue(playerID, out var networkView))
            {
                return networkView;
            }

            return new KeyValuePair<NetworkPlayerID, ConnectionData>[0];
        }

        /// <summary>
        /// Sends a message over the network to another connected player
        /// </summary>
        public bool SendMessage(NetworkPlayerID playerID, Message message)
        {
            bool sentMessage = InternalSendMessage(message, playerID);
            if (sentMessage)
            {
                message.OnSendComplete();
            }

            return sentMessage;
        }

        /// <summary>
        /// Sends a message to a set of player IDs.  Compared to SendMessage, this will generate
        /// the serialized message once and avoid de/serialization overhead.
        /// </summary>
        public void SendMessageToPlayers(IEnumerable<NetworkPlayerID> receipientPlayerIDs, Message message)
        {
            InternalSerializeMessageToBuffer(message, out var numBytesToSend);
            var messageData = new ArraySegment<byte>(mOutgoingMessageBuffer, 0, numBytesToSend);
            foreach (NetworkPlayerID toPlayerID in receipientPlayerIDs)
            {
                if (toPlayerID == LocalPlayerID) // Assumed to not support networking
                {
                    continue;
                }

                mTransportLayer.Send(messageData, toPlayerID);
            }

            message.OnSendComplete();
        }
        private void OnNetworkConnectionOpen(ConnectionOpenEvent e)
        {
            if (!ConnectedPlayerIDs.Contains(e.From))
            {
                ConnectedPlayerIDs.Add(e.From);
            }
            mEventSystem.OnNetworkConnectionOpen(e);
        }

        private void OnNetworkConnectionClose(ConnectionCloseEvent e)
        {
            ConnectedPlayerIDs.Remove(e.From);
            mEventSystem.OnNetworkConnectionClose(e);
        }

        private void OnNetworkConnectionDisconnect(ConnectionDisconnectEvent e)
        {
            ConnectedPlayerIDs.Remove(e.From);
            mEventSystem.OnNetworkConnectionDisconnect(e);
        }

        private void OnNetworkMatchMakingConnectivityChange(NetworkMatchMakingConnectivityEvent e)
        {
            mEventSystem.OnNetworkMatchMakingConnectivityChange(e);
        }

        private void OnNetworkMessageReceive(ConnectionMessageEvent e)
        {
            mEventSystem.OnNetworkMessageReceive(e);
        }

        private void OnDataReceived(byte[] data, int numBytesReceived, NetworkPlayerID fromPlayer)
        {
#if UNITY_EDITOR
            NetworkSystemSampler.BeginSample();
#endif
            int numBytesConsumed = numBytesReceived;
            while (numBytesConsumed > 0)
            {
                try
                {
                    mIncomingDataCachedReader.Stream.Rewind();
                    mIncomingDataCachedReader.Stream.Write(new ArraySegment<byte>(data, numBytesReceived - numBytesConsumed, numBytesConsumed), numBytesConsumed);
                    int start = (int)mIncomingDataCachedReader.StreamPosition;

                    if (!mMessageFactory.Deserialize(mIncomingDataCachedReader, out var message))
                    {
                        return;
                    }

                    // Switch based on message type. Specific propagations are Unity-facing messages that invoke
                    // networking event and proceed to the custom message handling phase
                    switch (message.Type)
                    {
                        case MessageType.kHeartbeat:         { ProcessHeartbeatMessage(mIncomingDataCachedReader, fromPlayer); break; }
                        case MessageType.kHeartbeatAck:      { ProcessHeartbeatAckMessage(mIncomingDataCachedReader, fromPlayer); break; }
                        case MessageType.kConnectionRequest: { ProcessConnectionRequest(mIncomingDataCachedReader, fromPlayer); break; }
                        case MessageType.kConnectionRequestAck: { ProcessConnectionRequestAck(mIncomingDataCachedReader, fromPlayer); break; }
                        case MessageType.kConnectionClose:      { ProcessConnectionClose(mIncomingDataCachedReader, fromPlayer); break; }
                        case MessageType.kTimeoutDisable:       { ProcessTimeoutDisableMessage(mIncomingDataCachedReader, fromPlayer); break; }
                        default:                                { ProcessCustomMessage(message.Type, mIncomingDataCachedReader, fromPlayer); break; }
                    }

                    int readBytes = (int)Math.Max(message.Size, 0) + (int)(mIncomingDataCachedReader.StreamPosition - start);
                    numBytesConsumed -= readBytes;

                    if (readBytes == 0)
                    {
                        throw new Exception("Encountered error reading return value for network message prefix");
                    }
                }
                catch (Exception e)
                {
                    NetworkLog.Exception(e);
                    break;
                }
            }
#if UNITY_EDITOR
            NetworkSystemSampler.EndSample();
#endif
        }

        
        private void ProcessHeartbeatMessage(BinaryStreamReader reader, NetworkPlayerID fromPlayer)
        {
            var message = MessageFactory.Create<HeartbeatMessage>();
            message.Read(reader);

            // Populate heartbeat data into our local variants
            Connection sourceConnection = InternalGetConnectionForPlayerID(fromPlayer);
            if (sourceConnection.PlayerID != fromPlayer)
            {
                throw new Exception("Connection map improperly contains connection for a different player than specified");
            }

            sourceConnection.ConnectionData = message.ConnectionData[0].Value;
            foreach (var dataForPlayer in message.ConnectionData)
            {
                NetworkPlayerID playerID = dataForPlayer.Key;
                if (!mConnections.TryGetValue(playerID, out var connection))
                {
                    if (dataForPlayer.Value.OpenedRemotely ||
                        playerID == LocalPlayerID)
                    {
                        connection = InternalGetOrCreateConnection(playerID, ConnectionState.kOpen);
                    }
                }

                if (connection == null)
                {
                    continue;
                }

                if (connection.ConnectionData.LastHeartbeatTimeMS < dataForPlayer.Value.LastHeartbeatTimeMS)
                {
                    connection.ConnectionData = dataForPlayer.Value;
                }

                if (dataForPlayer.Value.MissedHeartbeatIntervals == 0)
                {
                    connection.ConnectionData.RoundTripLatencyMS = dataForPlayer.Value.RoundTripLatencyMS;
                    HighestLatencyMS = Math.Max(HighestLatencyMS, dataForPlayer.Value.RoundTripLatencyMS);
                }
            }

            // Send back an acknowledgement so heartbeat message pairs provide measurements
            InternalSendMessage(new HeartbeatAckMessage(), fromPlayer);
        }

        private void ProcessHeartbeatAckMessage(BinaryStreamReader reader, NetworkPlayerID fromPlayer)
        {
            // Update heartbeat last time and propagate any fields that need to be updated elsewhere
            // (currently just in the form of latency)
            var message = MessageFactory.Create<HeartbeatAckMessage>();
            message.Read(reader);

            Connection sourceConnection = InternalGetConnectionForPlayerID(fromPlayer);
            if (sourceConnection.PlayerID != fromPlayer)
            {
                throw new Exception("Connection map improperly contains connection for a different player than specified");
            }

            sourceConnection.UpdateRoundTripLatency(mClock.Now().GetTicks());
        }

        private void ProcessConnectionRequest(BinaryStreamReader reader, NetworkPlayerID fromPlayer)
        {
            var message = MessageFactory.Create<ConnectionRequestMessage>();
            message.Read(reader);

            InternalOpenConnection(fromPlayer, message.GUID, true);
        }

        private void ProcessConnectionRequestAck(BinaryStreamReader reader, NetworkPlayerID fromPlayer)
        {
            bool connected = mTransportLayer.CheckForConnectionEvent(fromPlayer, out var guid);
            if (connected)
            {
                if (LocalPlayerID == NetworkPlayerID.kInvalidID ||
                    fromPlayer.Value < LocalPlayerID.Value ||
                    mLocalUniquePlayerGUID.CompareTo(guid) > 0)
                {
                    LocalPlayerID = fromPlayer;
                    mLocalUniquePlayerGUID = guid;
                }
            }
        }

        private void ProcessConnectionClose(BinaryStreamReader reader, NetworkPlayerID fromPlayer)
        {
            if (mConnections.TryGetValue(fromPlayer, out var connection))
            {
                connection.SetState(ConnectionState.kCloseRequested, mClock.Now().GetTicks());
                mTransportLayer.ForceTriggerConnectionUpdate(fromPlayer);
            }
        }

        private void ProcessTimeoutDisableMessage(BinaryStreamReader reader, NetworkPlayerID fromPlayer)
        {
            TimeoutStatus = TimeoutStatus.kDisabled;

            NetworkLog.Debug($"{LocalPlayerPrivacyLogName}: Received Timeout-Disable packet from '{PrivacyLogHelpers.GetPrivacyNamePlayerID(fromPlayer)}'");
        }

        private void ProcessCustomMessage(MessageType messageType, BinaryStreamReader reader, NetworkPlayerID fromPlayer)
        {
            Message message;

            // Create and notify networking event consumers
            reader.ResetPosition();
            mMessageFactory.Deserialize(reader, out message);

            mEventSystem.OnNetworkMessageReceive(new ConnectionMessageEvent
            {
                Message = message,
                From = fromPlayer
            });
        }

        private void UpdateConnectionStatuses()
        {
            foreach (var pair in mConnections)
            {
                NetworkPlayerID playerID = pair.Key;
                Connection connection = pair.Value;
                ConnectionState connectionState = connection.GetState();
                bool bOpenStateBeforeProcessing = connectionState == ConnectionState.kOpen;

                // If the transport layer has determined a connection is open and we haven't notified,
                // set to open state and fire off a network being event
                if (mTransportLayer.GetConnectionState(playerID) == ConnectionState.kOpen)
                {
                    // State can then switch off of 'open requested', but this will log confusingly if printed in update loop
                    if (connectionState == ConnectionState.kOpenRequested)
                    {
                        NetworkLog.Debug($"setting locally initiated connection to open due to transport initiated as open");
                    }
                    else if (connectionState == ConnectionState.kClosed)
                    {
                        NetworkLog.Debug($"setting remote initiated connection to open due to transport initiated as open");
                    }

                    // Set connection as open so messaging works
                    if (connectionState == ConnectionState.kOpenRequested ||
                        connectionState == ConnectionState.kClosed)
                    {
                        connection.SetState(ConnectionState.kOpen, mClock.Now().GetTicks());
                        connectionState = connection.GetState();
                    }
                }

                // Check for changes to the network-being state
                bool bOpenStateAfterProcessing = connectionState == ConnectionState.kOpen;
                bool bNetworkedConnectedStateHasChanged = bOpenStateBeforeProcessing != bOpenStateAfterProcessing;

                // Store away network being status and notify if needed
                connection.ConnectionData.ConnectionState = connectionState;

                if (bNetworkedConnectedStateHasChanged)
                {
                    if (bOpenStateBeforeProcessing)
                    {
                        OnNetworkConnectionDisconnect(new ConnectionDisconnectEvent
                        {
                            From = connection.PlayerID
                        });
                    }
                    else
                    {
                        OnNetworkConnectionOpen(new ConnectionOpenEvent
                        {
                            From = connection.PlayerID
                        });
                    }
                }
            }
        }

        private void UpdateMatchMakingServiceConnectivity()
        {
            bool bPreviouslyMatchMakingConnected =
                mMatchMakingConnectivityState == NetworkConnectivityState.kAvailable;
            bool bCurrentlyMatchMakingConnected = IsMatchMakingConnected;
            bool bMatchMakingConnectedStateHasChanged =
                bPreviouslyMatchMakingConnected != bCurrentlyMatchMakingConnected;

            mMatchMakingConnectivityState = bCurrentlyMatchMakingConnected
                ? NetworkConnectivityState.kAvailable
                : NetworkConnectivityState.kUnavailable;

            if (bMatchMakingConnectedStateHasChanged) { OnNetworkMatchMakingConnectivityChange(new NetworkMatchMakingConnectivityEvent()); }
        }

        private void InternalOpenConnection(NetworkPlayerID playerID, Guid playerGUID, bool openedByRemote)
        {
            Connection connection = InternalGetOrCreateConnection(playerID, openedByRemote ? ConnectionState.kOpen : ConnectionState.kOpenRequested);
            connection.ConnectionData.OpenedRemotely = openedByRemote;
            connection.ConnectionData.PlayerGUID = playerGUID;
#if !DEPLOY
            if (connection.ConnectionData.OpenedRemotely &&
                connection.ConnectionData.PlayerGUID == mTransportLayer.LocalEndpoint.UniqueID)
            {
                NetworkLog.Error(
                    $"Received critical error connecting from '{playerID}', received same GUID {mTransportLayer.LocalEndpoint.UniqueID} behavior undefined.");
            }
#endif
        }

        private HeartbeatMessage GenerateHeartbeatMessage()
        {
            // Generate outgoing heartbeat every interval
            HeartbeatMessage heartbeatMessage = null;
            if (mClock.Now().GetTicks() > 0)
            {
                heartbeatMessage = MessageFactory.Create<HeartbeatMessage>(mConnections.Count + 1);
                if (!mConnections.TryGetValue(LocalPlayerID, out var connection))
                {
                    connection = InternalCreateConnection(LocalPlayerID, mClock.Now().GetTicks());
                }

                if (connection != null)
                {
                    connection.ConnectionData.ConnectionState = connection.GetState();
                    connection.ConnectionData.HeartbeatStatus =
                        connection.GetState() == ConnectionState.kClosed ? ConnectionHeartbeatStatus.kDisabled : ConnectionHeartbeatStatus.kEnabled;
                    heartbeatMessage.ConnectionData[0] = new KeyValuePair<NetworkPlayerID, ConnectionData>(LocalPlayerID, connection.ConnectionData);
                }
            }

            return heartbeatMessage;
        }

        /// <summary>
        /// Function used by subclasses of ConnectionManagerBase to create custom connections that inherit the <see cref="Connection"/> base class
        /// </summary>
        /// <param name="playerID">the <see cref="NetworkPlayerID"/> of the remote player associated with the connection</param>
        /// <param name="curTime">the current time in ticks</param>
        /// <returns></returns>
        protected virtual Connection InternalCreateConnection(NetworkPlayerID playerID, long curTime)
        {
            return Connection.CreateConnection(playerID, curTime);
        }

        private Connection InternalGetOrCreateConnection(NetworkPlayerID playerID, ConnectionState state)
        {
            if (!mConnections.TryGetValue(playerID, out var newConnection))
            {
                newConnection = InternalCreateConnection(playerID, mClock.Now().GetTicks());
                mConnections.Add(playerID, newConnection);
            }

            if (newConnection.GetState() == ConnectionState.kClosed ||
                newConnection.GetState() == ConnectionState.kCloseRequested ||
                newConnection.GetState() == ConnectionState.kDisconnected)
            {
                newConnection.SetState(state, mClock.Now().GetTicks());
            }

            return newConnection;
        }

        protected Connection InternalGetConnectionForPlayerID(NetworkPlayerID playerID)
        {
            mConnections.TryGetValue(playerID, out var connection);
            return connection;
        }

        private bool InternalSendMessage(Message message, NetworkPlayerID playerID)
        {
            try
            {
                InternalSerializeMessageToBuffer(message, out var numBytesToSend);
                var messageData = new ArraySegment<byte>(mOutgoingMessageBuffer, 0, numBytesToSend);
                mTransportLayer.Send(messageData, playerID);
                return true;
            }
            catch (Exception e)
            {
                NetworkLog.Exception(e);
                return false;
            }
        }

        private void InternalSerializeMessageToBuffer(Message message, out int numBytesToSend)
        {
            mOutgoingDataCachedWriter.Stream.Rewind();
            message.Write(mOutgoingDataCachedWriter);

            // Copy rewound stream to the local array that will be sent over the wire. Swap write buffers on the writer
            // in order to change data that needs to be written for that batch of bytes (e.g. final size in header)
            mOutgoingMessageNumBytesToSend = (int)mOutgoingDataCachedWriter.Stream.Length();

            numBytesToSend = mOutgoingMessageNumBytesToSend;
            mOutgoingMessageNumBytesToSend -= message.HeaderSize();
            mOutgoingDataCachedWriter.Stream.Write(mOutgoingMessageNumBytesToSend);
            mOutgoingDataCachedWriter.Stream.Rewind();

            MemoryStreamHelpers.WriteFromStreamToArray(mOutgoingDataCachedWriter.Stream, mOutgoingMessageBuffer, 0, numBytesToSend);
        }

        /// <summary>
        /// Closes the connection due to user request, eithered initiated locally, or remotely
        /// </summary>
        protected virtual void CloseConnection(Connection connection)
        {
            OnNetworkConnectionClose(new ConnectionCloseEvent
            {
                From = connection.PlayerID
            });

            connection.SetState(ConnectionState.kClosed, mClock.Now().GetTicks());

            mConnections.Remove(connection.PlayerID);
        }

        /// <summary>
        /// Forceably disconnect the connection due to network failure or environmental issues
        /// </summary>
        protected virtual void DisconnectConnection(Connection connection)
        {
            OnNetworkConnectionDisconnect(new ConnectionDisconnectEvent
            {
                From = connection.PlayerID
            });

            connection.SetState(ConnectionState.kDisconnected, mClock.Now().GetTicks());
        }

        /// <summary>
        /// Cleans up a closed or disconnected connection and associated internal data
        /// </summary>
        protected virtual void CleanupConnection(Connection connection)
        {
            ConnectedPlayerIDs.Remove(connection.PlayerID);
            mConnections.Remove(connection.PlayerID);
        }
    }
}
