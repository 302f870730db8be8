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

        public void Write(BinaryStreamWriter writer)
        {
            var bytes = PlayerGUID.ToByteArray();
            writer.Stream.Write(bytes, 0, bytes.Length);
            writer.Stream.Write(OpenedRemotely);
            writer.Stream.Write(StallTimeoutMS);
            writer.Stream.Write(LastHeartbeatTimeMS);
            writer.Stream.Write(RoundTripLatencyMS);
            writer.Stream.Write(MissedHeartbeatIntervals);
            writer.Stream.Write((int)ConnectionState);
            writer.Stream.Write((int)HeartbeatStatus);
        }

        public void Read(BinaryStreamReader reader)
        {
            reader.ReadGuid(out PlayerGUID);
            reader.Stream.Read(out OpenedRemotely);
            reader.Stream.Read(out StallTimeoutMS);
            reader.Stream.Read(out LastHeartbeatTimeMS);
            reader.Stream.Read(out RoundTripLatencyMS);
            reader.Stream.Read(out MissedHeartbeatIntervals);
            reader.Stream.Read(out int connectionState);
            reader.Stream.Read(out int heartbeatStatus);
            ConnectionState = (ConnectionState)connectionState;
            HeartbeatStatus = (ConnectionHeartbeatStatus)heartbeatStatus;
        }
    }
}
