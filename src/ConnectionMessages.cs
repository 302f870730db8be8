/*
 * Defines the control messages that connections use for handshaking, heartbeats, closing and
 * disabling timeouts. Each message writes its base header first and then its own payload. The
 * heartbeat message carries a list of per-player connection data, and its reader checks the
 * declared entry count against the bytes left in the stream.
 */
using System;
using System.Collections.Generic;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    // Network Being and Shutdown messages
    internal class ConnectionMessageEvent : NetworkPlayerEventBase
    {
        public Message Message { get; internal set; }
    }

    internal class ConnectionCloseMessage : ConnectionMessageBase
    {
        public override MessageType UniqueType => MessageType.kConnectionClose;

        public ConnectionCloseMessage()
        {
        }
    }

    // Used by unity to initialize network communication (handshaking)
    internal class ConnectionRequestAckMessage : ConnectionMessageBase
    {
        public Guid GUID { get; private set; }
        public override MessageType UniqueType => MessageType.kConnectionRequestAck;

        public ConnectionRequestAckMessage()
        {
        }

        public ConnectionRequestAckMessage(Guid guid)
        {
            GUID = guid;
        }

        /// <summary>
        /// The GUID's raw bytes follow the base header directly, and Read takes them back through
        /// ReadGuid in the same position.
        /// </summary>
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            var bytes = GUID.ToByteArray();
            writer.Stream.Write(bytes, 0, bytes.Length);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            reader.ReadGuid(out Guid guid);
            GUID = guid;
        }
    }

    internal class ConnectionRequestMessage : ConnectionMessageBase
    {
        public Guid GUID { get; private set; }
        public override MessageType UniqueType => MessageType.kConnectionRequest;

        public ConnectionRequestMessage()
        {
        }

        public ConnectionRequestMessage(Guid guid)
        {
            GUID = guid;
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            var bytes = GUID.ToByteArray();
            writer.Stream.Write(bytes, 0, bytes.Length);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            reader.ReadGuid(out Guid guid);
            GUID = guid;
        }
    }

    // Heartbeat Messages
    internal class HeartbeatAckMessage : ConnectionMessageBase
    {
        public override MessageType UniqueType => MessageType.kHeartbeatAck;

        public HeartbeatAckMessage()
        {
        }
    }

    internal class HeartbeatMessage : ConnectionMessageBase
    {
        /// <summary>
        /// Entry 0 is the sender's own data; the other entries describe the sender's other peers.
        /// </summary>
        public KeyValuePair<NetworkPlayerID, ConnectionData>[] ConnectionData;

        public HeartbeatMessage()
        {
        }

        /// <summary>
        /// Fills every slot with an invalid ID and fresh data, so no entry is null before the
        /// sender overwrites it.
        /// </summary>
        public HeartbeatMessage(int numConnections)
        {
            ConnectionData = new KeyValuePair<NetworkPlayerID, ConnectionData>[numConnections];
            for (int i = 0; i < numConnections; ++i)
            {
                ConnectionData[i] = new KeyValuePair<NetworkPlayerID, ConnectionData>(NetworkPlayerID.kInvalidID, new ConnectionData());
            }
        }

        public override MessageType UniqueType => MessageType.kHeartbeat;

        /// <summary>
        /// Layout: entry count, then each player ID followed by its serialized ConnectionData.
        /// </summary>
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);

            writer.Stream.Write(ConnectionData.Length);
            foreach (var c in ConnectionData)
            {
                writer.Stream.Write(c.Key.Value);
                c.Value.Write(writer);
            }
        }

        /// <summary>
        /// Each entry takes more than one byte, so a declared count above the remaining bytes can't
        /// be satisfied and is rejected before allocation. For example, 10 bytes left with a count
        /// of 50 throws, as does any negative count.
        /// </summary>
        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            reader.Stream.Read(out int length);
            long remainingBytes = (long)reader.Stream.Length() - (long)reader.StreamPosition;
            if (length < 0 || length > remainingBytes)
            {
                throw new Exception($"Heartbeat message declared {length} connection entries but only {remainingBytes} bytes remain");
            }

            ConnectionData = new KeyValuePair<NetworkPlayerID, ConnectionData>[length];
            for (int i = 0; i < ConnectionData.Length; ++i)
            {
                reader.Stream.Read(out long playerID);
                var data = new ConnectionData();
                data.Read(reader);
                ConnectionData[i] = new KeyValuePair<NetworkPlayerID, ConnectionData>(new NetworkPlayerID(playerID), data);
            }
        }
    }

    // General Purpose Messages
    internal class TimeoutDisableMessage : ConnectionMessageBase
    {
        /// <summary>
        /// The reader is ignored because the message has no payload beyond its header.
        /// </summary>
        public static Message ConstructMessage(BinaryStreamReader reader)
        {
            return new TimeoutDisableMessage();
        }

        public override MessageType UniqueType => MessageType.kTimeoutDisable;

        public TimeoutDisableMessage()
        {
        }
    }
}
