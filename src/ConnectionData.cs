/*
 * Holds one connection's heartbeat and state fields, which are exchanged between peers inside
 * heartbeat messages. Write and Read form a fixed field-by-field layout, so the two must change
 * together.
 */
using System;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Holds all data for a connection between players including locally and remote provided data
    /// </summary>
    public class ConnectionData : IBinaryStreamSerializable
    {
        public static readonly Guid kInvalidPlayerGUID = Guid.Empty;

        public Guid PlayerGUID;
        public bool OpenedRemotely;
        public long StallTimeoutMS;
        public long LastHeartbeatTimeMS;
        public long RoundTripLatencyMS;
        public long MissedHeartbeatIntervals;

        public ConnectionState ConnectionState;
        public ConnectionHeartbeatStatus HeartbeatStatus;
        public IEndpoint ActiveEndpoint;

        /// <summary>
        /// The field order here is the wire format: GUID, flag, four 64-bit values, then both enums
        /// as 32-bit integers. ActiveEndpoint is not sent.
        /// </summary>
        public void Write(BinaryStreamWriter writer)
        {
            writer.WriteGuid(PlayerGUID);
            writer.WriteBoolean(OpenedRemotely);
            writer.Write(StallTimeoutMS);
            writer.Write(LastHeartbeatTimeMS);
            writer.Write(RoundTripLatencyMS);
            writer.Write(MissedHeartbeatIntervals);
            writer.WriteInt32((int)ConnectionState);
            writer.WriteInt32((int)HeartbeatStatus);
        }

        /// <summary>
        /// This must consume exactly the order Write produced, or every later heartbeat entry in
        /// the same message is read from the wrong offset.
        /// </summary>
        public void Read(BinaryStreamReader reader)
        {
            PlayerGUID = reader.ReadGuid();
            OpenedRemotely = reader.ReadBoolean();
            StallTimeoutMS = reader.ReadInt64();
            LastHeartbeatTimeMS = reader.ReadInt64();
            RoundTripLatencyMS = reader.ReadInt64();
            MissedHeartbeatIntervals = reader.ReadInt64();
            ConnectionState = (ConnectionState)reader.ReadInt32();
            HeartbeatStatus = (ConnectionHeartbeatStatus)reader.ReadInt32();
        }
    }
}
