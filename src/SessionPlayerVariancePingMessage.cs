using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
    /// <summary>
    /// Sends new Variance ping value for a player.
    /// </summary>
    public class SessionPlayerVariancePingMessage : SessionMessageBase
    {
        /// <summary>
        /// used by the NetworkMessageFactory to construct a new message instance during message deserialization
        /// </summary>
        public static Message ConstructMessage(BinaryStreamReader reader)
        {
            // The zero values are placeholders until Read fills them in.
            return new SessionPlayerVariancePingMessage(0, 0);
        }

        public override MessageType UniqueType
        {
            get { return MessageType.SessionPlayerVariancePing; }
        }

        /// <summary>
        /// Player's Variance ping value.
        /// </summary>
        public int VariancePing { get; private set; }

        public SessionPlayerVariancePingMessage(int variance, ulong groupID)
            : base(groupID)
        {
            this.VariancePing = variance;
        }

        /// <summary>
        /// Writes the base fields and then the variance as an Int32. Read must match this order.
        /// </summary>
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);

            writer.WriteInt32(this.VariancePing);
        }

        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);

            this.VariancePing = reader.ReadInt32();
        }
    }
}
