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
            // The message type was read with the header; Read fills the fields afterwards.
            return new LobbySessionStartMessage(0, NetworkPlayerID.kInvalidID, null, 0);
        }

        public LobbySessionStartMessage(ulong sessionID, NetworkPlayerID sessionHost, Dictionary<NetworkPlayerID, IPeerDescriptor> sessionMembers, ulong lobbyID)
            : base(lobbyID)
        {
            SessionID = sessionID;
            SessionHost = sessionHost;
            SessionMembers = sessionMembers;
        }
        public override MessageType UniqueType => MessageType.LobbySessionStart;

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
            SessionMembers = new Dictionary<NetworkPlayerID, IPeerDescriptor>();
            int numMembers = reader.ReadInt32();
            for (int member = 0; member < numMembers; member++)
            {
                NetworkPlayerID memberID = reader.ReadPlayerID();
                var memberPeer = new CarbonPeerDescriptor();
                memberPeer.Read(reader);
                SessionMembers.Add(memberID, memberPeer);
            }

            NetLog.Info("ConnectionMatchingStart sessionId = {0}", SessionID);
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);

            writer.Write(SessionID);
            writer.WritePlayerID(SessionHost);
            writer.Write(SessionMembers.Count);
            foreach (var member in SessionMembers)
            {
                writer.WritePlayerID(member.Key);
                writer.Write(member.Value);
            }

        }
    }
}
