/*
 * Network message naming the player who should become host of a lobby. The factory creates a blank
 * instance through ConstructMessage, and Read then fills it: first the base fields, then the
 * target player ID, in the order Write emits them.
 */
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    public class LobbyHostMigrateMessage : PlayerGroupMessageBase, ILobbyMessage
    {
        public override MessageType UniqueType
        {
            get { return MessageType.LobbyHostMigrate; }
        }

        public NetworkPlayerID TargetPlayerID { get; private set; }

        /// <summary>
        /// used by the NetworkMessageFactory to construct a new message instance during message deserialization
        /// </summary>
        public static Message ConstructMessage(BinaryStreamReader reader)
        {
            // Placeholder values; the reader is not used here, and Read sets TargetPlayerID
            // afterwards.
            return new LobbyHostMigrateMessage(NetworkPlayerID.kInvalidID, 0);
        }

        public LobbyHostMigrateMessage(NetworkPlayerID targetPlayerID, ulong lobbyID)
            : base(lobbyID)
        {
            this.TargetPlayerID = targetPlayerID;
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);

            this.TargetPlayerID = reader.ReadPlayerID();
        }

        /// <summary>
        /// The field order must match Read, or the target ID would be decoded from the wrong bytes.
        /// </summary>
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);

            writer.WritePlayerID(this.TargetPlayerID);
        }
    }
}
