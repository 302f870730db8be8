/*
 * Network message carrying a team ID, a SurrenderState and an UpdateData flag for a session group.
 * The factory builds a blank instance through ConstructMessage, and Read then fills it. Read takes
 * the base fields, the state as an Int32, the team ID and the flag, in the same order Write emits
 * them.
 */
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Sends new Surrender Vote value for a player.
    /// </summary>
    public class SessionPlayerSurrenderVoteMessage : SessionMessageBase
    {
        /// <summary>
        /// A public field, unlike the private-set properties, so it can be changed after
        /// construction.
        /// </summary>
        public bool UpdateData;

        /// <summary>
        /// used by the NetworkMessageFactory to construct a new message instance during message deserialization
        /// </summary>
        public static Message ConstructMessage(BinaryStreamReader reader)
        {
            // Placeholder values; the reader is not used here, and Read replaces every field.
            return new SessionPlayerSurrenderVoteMessage(0, SurrenderState.Standby, false, 0);
        }

        public override MessageType UniqueType
        {
            get { return MessageType.SessionPlayerSurrenderVote; }
        }

        /// <summary>
        /// Player's Surrender Vote value.
        /// </summary>
        public int TeamID { get; private set; }

        public SurrenderState SurrenderState { get; private set; }

        public SessionPlayerSurrenderVoteMessage(int teamID, SurrenderState surrenderState, bool updateData, ulong groupID)
            : base(groupID)
        {
            TeamID = teamID;
            this.SurrenderState = surrenderState;
            UpdateData = updateData;
        }

        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);

            // The enum is written as its underlying int, before the team ID.
            writer.WriteInt32((int)this.SurrenderState);
            writer.WriteInt32(TeamID);
            writer.WriteBoolean(UpdateData);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);

            // The cast is direct, so a number outside the declared members still becomes a
            // SurrenderState value.
            this.SurrenderState = (SurrenderState)reader.ReadInt32();
            TeamID = reader.ReadInt32();
            UpdateData = reader.ReadBoolean();
        }
    }
}
