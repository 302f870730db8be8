using System.Collections.Generic;
using Carbon.Core;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{

    /// <summary>
    /// Message type containing notification that a session has been established.
    ///
    /// This message is broadcast by the LobbyServer to all group members
    /// when all of the matched players connect and their NetAddress's
    /// are known.
    /// </summary>
    public class LobbySessionStartMessage : PlayerGroupMessageBase, ILobbyMessage
    {
        /// <summary>
        /// Constructs a unique instance of this message.
        /// </summary>
        public static Message ConstructMessage(BinaryStreamReader reader)
        {
            // The initial message type must still be read
            reader.ReadUInt16();

            // Reads the fields that follow the type ID, which ConstructMessage has already
            // consumed.
            var msg = new LobbySessionStartMessage();
            msg.Read(reader);

            NetLog.Info("ConnectionMatchingStart sessionId = {0}", msg.SessionID);

            return msg;
        }
        public override MessageType UniqueType => LobbyMessageType.SessionStartMessage;

        /// <summary>
        /// Unique identifier for the session.
        /// </summary>
        /// <value>A unique identifier for the session.</value>
        public ulong SessionID { get; private set; }

        /// <summary>
        /// <c>NetworkPlayerID</c> of the session host.
        /// </summary>
        /// <value>A <c>NetworkPlayerID</c> of the session host.</value>
        public NetworkPlayerID SessionHost { get; private set; }

        /// <summary>
        /// Dictionary of members in the session mapping <c>NetworkPlayerID</c> to <c>PeerDescriptor</c>.
        /// </summary>
        /// <value>Dictionary of members in the session mapping <c>NetworkPlayerID</c> to <c>PeerDescriptor</c>.</value>
        public Dictionary<NetworkPlayerID, IPeerDescriptor> SessionMembers { get; private set; }

        public override void Read(BinaryStreamReader reader)
        {
            // The base fields come first; Write must keep the same order as Read or the stream
            // will be misread.
            base.Read(reader);

            // The field order is session ID, then host, then member map; Write must match it.
            SessionID = reader.ReadUInt64();
            SessionHost = reader.ReadPlayerID();
            SessionMembers = reader.ReadEndpointMap<IPeerDescriptor>();
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);

            writer.Write(SessionID);
            writer.Write(SessionHost);
            writer.Write(SessionMembers);

        }
    }
}
