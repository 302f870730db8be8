using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Sends new APM value for a player.
    /// </summary>
    public class SessionPlayerAPMMessage : SessionMessageBase
    {
        /// <summary>
        /// used by the NetworkMessageFactory to construct a new message instance during message deserialization
        /// </summary>
        public static Message ConstructMessage(BinaryStreamReader reader)
        {
            // The zero values are placeholders that Read replaces.
            return new SessionPlayerAPMMessage(0, 0);
        }

        public override MessageType UniqueType
        {
            get { return MessageType.SessionPlayerAPM; }
        }

        /// <summary>
        /// Player's APM value.
        /// </summary>
        public int PlayerAPM { get; private set; }

        public SessionPlayerAPMMessage(int playerAPM, ulong groupID)
            : base(groupID)
        {
            this.PlayerAPM = playerAPM;
        }

        /// <summary>
        /// Writes the base fields and then the APM as an Int32. Read must use the same order.
        /// </summary>
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);

            writer.WriteInt32(this.PlayerAPM);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);

            this.PlayerAPM = reader.ReadInt32();
        }
    }
}
