/*
 * Tracks one peer's connection as a state machine, with a fixed receive buffer. Received bytes
 * enter through AppendIncomingData, which refreshes the heartbeat fields in the shared
 * ConnectionData. Each tick, Update compares those timestamps with the timeouts and returns a
 * status that the manager turns into a close, disconnect or cleanup. The manager can replace the
 * ConnectionData object from outside, so every state query reads through it instead of caching.
 */
using System;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.IO.Streams;
using Carbon.Diagnostics;

namespace Carbon.Network
{
    public class Connection
    {
        /// <summary>
        /// Backdates the last update time to one past the stall timeout, so the connection starts
        /// out looking silent for longer than the stall limit. For example, with a current time of
        /// 10000 and a stall timeout of 3000, it starts at 6999. The receive buffer is fixed at
        /// 2048 bytes and never grows.
        /// </summary>
        internal static Connection CreateConnection(NetworkPlayerID playerID, long currentTime)
        {
            return new Connection()
            {
                mIncomingDataBuffer = new byte[2048],
                mIncomingDataSize = 0,
                ConnectionData = new ConnectionData(),
                mLastUpdateTime = currentTime - Constants.kStallConnectionTimeoutMS - 1,
                PlayerID = playerID
            };
        }

        /// <summary>
        /// Time of the most recent received data, or of the last switch to open; latency and the
        /// stall reset are measured from it.
        /// </summary>
        private long mLastUpdateTime;
        /// <summary>
        /// Time of the latest SetState call; the stall-to-disconnect and close-requested timeouts
        /// count from here.
        /// </summary>
        private long mStateEnterTimeMS;
        private byte[] mIncomingDataBuffer;
        private int mIncomingDataSize;

        internal ConnectionData ConnectionData { get; set; }
        public NetworkPlayerID PlayerID { get; private set; }

        /// <summary>
        /// Returns the round tripping latency between this player and the destination player
        /// </summary>
        internal long RoundTripLatencyMS => ConnectionData.RoundTripLatencyMS;

        public bool IsOpen => ConnectionData.ConnectionState == ConnectionState.kOpen;
        public bool IsConnectionRequested => 
            ConnectionData.ConnectionState == ConnectionState.kOpenRequested || 
            ConnectionData.ConnectionState == ConnectionState.kOpen;
        public bool IsStalled => ConnectionData.ConnectionState == ConnectionState.kStalled;
        public bool IsDisconnected => ConnectionData.ConnectionState == ConnectionState.kDisconnected;

        public byte[] IncomingDataBuffer => mIncomingDataBuffer;
        public int IncomingDataSize => mIncomingDataSize;

        /// <summary>
        /// Records the entry time first. For open, it refreshes the last-update time before the
        /// reset, because the reset copies that time into the heartbeat timestamp, so a reopened
        /// connection doesn't look stale at once. The state itself is written last.
        /// </summary>
        public void SetState(ConnectionState state, long currentTimeMS)
        {
            mStateEnterTimeMS = currentTimeMS;
            if (state == ConnectionState.kOpen)
            {
                mLastUpdateTime = currentTimeMS;
                ResetToDefaultOpenedState();
            }

            // Closing swaps the stall timeout for the close timeout and leaves the other fields as
            // they were.
            if (state == ConnectionState.kClosed)
            {
                ResetToDefaultClosedState();
            }

            ConnectionData.ConnectionState = state;
        }

        public ConnectionState GetState()
        {
            return ConnectionData.ConnectionState;
        }

        /// <summary>
        /// Restarts the stall clock from the last received data rather than from now, which pushes
        /// back the point where a stalled connection reports a disconnect.
        /// </summary>
        public void ResetStallTimeout()
        {
            mStateEnterTimeMS = mLastUpdateTime;
        }

        /// <summary>
        /// Any received chunk counts as a heartbeat. If the chunk doesn't fit, only the part that
        /// does is kept: with 2000 bytes buffered and 100 arriving, 48 are stored and 48 are
        /// returned.
        /// </summary>
        public int AppendIncomingData(byte[] bytes, int byteCount)
        {
            NetworkLog.Debug($"Message recv. {byteCount} bytes, state: {ConnectionData.ConnectionState}");
            mLastUpdateTime = BackoffStateMachineSystem.Clock.Now().GetTicks();
            ConnectionData.StallTimeoutMS = Constants.kStallConnectionTimeoutMS;
            ConnectionData.LastHeartbeatTimeMS = mLastUpdateTime;
            ConnectionData.MissedHeartbeatIntervals = 0;

            if (IncomingDataSize + byteCount > IncomingDataBuffer.Length)
            {
                NetworkLog.Warning(
                    $"Recv buffer provided {byteCount} bytes for asynchronous data parsing but incoming buffer size was only {IncomingDataBuffer.Length}");
                byteCount = IncomingDataBuffer.Length - IncomingDataSize;
            }

            NetworkLog.Debug($"Processing incoming data, {byteCount} bytes...");

            MemoryStreamHelpers.ReadFromArrayToArray(bytes, offset => IncomingDataBuffer[mIncomingDataSize + offset], byteCount);
            mIncomingDataSize += byteCount;
            return byteCount;
        }

        /// <summary>
        /// Shifts the unread tail to the front of the buffer and shrinks the size by the consumed
        /// count; it returns 0 whatever was consumed.
        /// </summary>
        public int ConsumeIncomingData(int bytesConsumed)
        {
            MemoryStreamHelpers.MemcpyArrayOffsetToArray(IncomingDataBuffer, bytesConsumed, 0, IncomingDataSize);
            mIncomingDataSize -= bytesConsumed;
            return 0;
        }

        /// <summary>
        /// Latency is the time since the last received data, minus the ack delay and leeway,
        /// floored at zero. For example, now 1500, last update 1000, delay 100 and leeway 50 give
        /// 350.
        /// </summary>
        internal void UpdateRoundTripLatency(long currentTime)
        {
            // Update latency if heartbeat-ack is ready to be sent
            ConnectionData.LastHeartbeatTimeMS = currentTime;
            ConnectionData.RoundTripLatencyMS = Math.Max(
                0,
                currentTime - mLastUpdateTime - Constants.kHeartbeatAckDelayMS - Constants.kHeartbeatleeway);
        }

        /// <summary>
        /// The requested and opening states wait unchanged, and an unknown state throws. The caller
        /// acts on the returned status.
        /// </summary>
        internal ConnectionUpdateStatus Update(long currentTimeMS)
        {
            switch (ConnectionData.ConnectionState)
            {
                case ConnectionState.kOpen: return HandleOpenState(currentTimeMS);
                case ConnectionState.kStalled: return HandleStalledState(currentTimeMS);
                case ConnectionState.kDisconnected: return HandleDisconnectedState(currentTimeMS);
                case ConnectionState.kCloseRequested: return HandleCloseRequestedState(currentTimeMS);
                case ConnectionState.kClosed: return HandleClosedState(currentTimeMS);
                case ConnectionState.kOpenRequested: return ConnectionUpdateStatus.kNone;
                case ConnectionState.kOpening: return ConnectionUpdateStatus.kNone;
                default: throw new InvalidProgramException("Unsupported connection state update call");
            }
        }

        private ConnectionUpdateStatus HandleOpenState(long currentTimeMS)
        {
            return HandleHeartbeatStatusUpdate(currentTimeMS);
        }

        /// <summary>
        /// A stall timeout of zero or less turns stall detection off. With the last heartbeat at
        /// 1000 and a timeout of 3000, time 4001 stalls the connection, but 4000 does not.
        /// </summary>
        private ConnectionUpdateStatus HandleHeartbeatStatusUpdate(long currentTimeMS)
        {
            // Check if we're disconnected from a player and should transition based on heartbeat
            if (ConnectionData.StallTimeoutMS > 0 && currentTimeMS - ConnectionData.LastHeartbeatTimeMS > ConnectionData.StallTimeoutMS)
            {
                SetState(ConnectionState.kStalled, currentTimeMS);
                NetworkLog.Info($"Connection stalled from lack of heartbeat to {PrivacyLogHelpers.GetPrivacyNamePlayerID(PlayerID)}");
            }

            return ConnectionUpdateStatus.kNone;
        }

        /// <summary>
        /// Recovery needs a heartbeat stamped with this exact update time. This method never sets
        /// the disconnected state itself; it returns kDisconnect and leaves the state change to the
        /// manager.
        /// </summary>
        private ConnectionUpdateStatus HandleStalledState(long currentTimeMS)
        {
            // Return to open state if the player is back
            if (ConnectionData.LastHeartbeatTimeMS == currentTimeMS)
            {
                SetState(ConnectionState.kOpen, currentTimeMS);
                NetworkLog.Info($"Connection restored from stalled to {PrivacyLogHelpers.GetPrivacyNamePlayerID(PlayerID)}");
                return ConnectionUpdateStatus.kNone;
            }

            // Transition out of stall based on missed heartbeats
            if (currentTimeMS - mStateEnterTimeMS > Constants.kDisconnectConnectionTimeoutMS)
            {
                NetworkLog.Info($"Connection trying to transition from stalled to disconnected to {PrivacyLogHelpers.GetPrivacyNamePlayerID(PlayerID)}...");
                return ConnectionUpdateStatus.kDisconnect;
            }

            return ConnectionUpdateStatus.kNone;
        }

        private ConnectionUpdateStatus HandleDisconnectedState(long currentTimeMS)
        {
            return ConnectionUpdateStatus.kNone;
        }

        /// <summary>
        /// AppendIncomingData and the open reset both set the missed count to zero, and a zero
        /// count reopens the connection on the next update. Otherwise, a close is reported only
        /// once the close timeout has passed since the request.
        /// </summary>
        private ConnectionUpdateStatus HandleCloseRequestedState(long currentTimeMS)
        {
            // Return to normal state if nothing else has closed connection yet
            if (ConnectionData.MissedHeartbeatIntervals == 0)
            {
                SetState(ConnectionState.kOpen, currentTimeMS);
                NetworkLog.Info($"Connection restored from wanting to close to {PrivacyLogHelpers.GetPrivacyNamePlayerID(PlayerID)}");

                return ConnectionUpdateStatus.kNone;
            }

            // This establishes what will actually cause a network-visible connection to be cleaned up from the plugin's
            // perspective and be placed into closed state
            if (currentTimeMS - mStateEnterTimeMS > Constants.kCloseConnectionTimeoutMS)
            {
                NetworkLog.Info($"Issuing close for transition from close-requested to closed state to {PrivacyLogHelpers.GetPrivacyNamePlayerID(PlayerID)}...");

                return ConnectionUpdateStatus.kCloseConnection;
            }

            return ConnectionUpdateStatus.kNone;
        }

        private ConnectionUpdateStatus HandleClosedState(long currentTimeMS)
        {
            return ConnectionUpdateStatus.kCleanupConnection;
        }

        /// <summary>
        /// Fresh-open defaults: the heartbeat timestamp comes from the last-update time, latency
        /// and missed intervals start at zero, and heartbeats are enabled.
        /// </summary>
        private void ResetToDefaultOpenedState()
        {
            ConnectionData.OpenedRemotely = false;
            ConnectionData.StallTimeoutMS = Constants.kStallConnectionTimeoutMS;
            ConnectionData.LastHeartbeatTimeMS = mLastUpdateTime;
            ConnectionData.RoundTripLatencyMS = 0;
            ConnectionData.MissedHeartbeatIntervals = 0;
            ConnectionData.ConnectionState = ConnectionState.kOpen;
            ConnectionData.HeartbeatStatus = ConnectionHeartbeatStatus.kEnabled;
        }

        private void ResetToDefaultClosedState()
        {
            ConnectionData.StallTimeoutMS = Constants.kCloseConnectionTimeoutMS;
        }
    }
}
