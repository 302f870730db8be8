/*
 * Wraps one Message as a datagram that is always sent guaranteed, on the session channel, with the
 * NoDupes tenancy. It serializes the datagram header followed by the message. Writing needs only
 * Message, but reading needs MessageFactory set beforehand, because the message is rebuilt through
 * that instance.
 */
namespace Carbon.Network
{
    using Carbon.Core.IO.Streams;
    using Carbon.Core;
    using System.Collections.Concurrent;
    using System.IO.Compression;
    using System.Runtime.CompilerServices;

    public class MessageEnvelopeDatagram : ConcreteDatagram<MessageEnvelopeDatagram>
    {
        private NetworkMessageFactory mMessageFactory;
        private Message               mMessage;

        /// <summary>
        /// Fixed per type, so every envelope gets the same delivery settings whatever message it
        /// carries.
        /// </summary>
        public override DatagramDeliveryRequirement Requirement
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return DatagramDeliveryRequirement.Guaranteed;
            }
        }

        public override DataChannel Channel
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return DataChannel.Session;
            }
        }

        public override DatagramTenancyAttribute TenancyAttribute
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return DatagramTenancyAttribute.NoDupes;
            }
        }

        public NetworkMessageFactory MessageFactory
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.mMessageFactory;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.mMessageFactory = value;
            }
        }

        public Message Message
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.mMessage;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            set
            {
                this.mMessage = value;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);
            // The message follows the base header, the same order Read consumes them in; changing
            // one side breaks the other.
            NetworkMessageFactory.WriteMessageToStream(writer, this.Message);
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);
            // MessageFactory must be assigned before Read runs; if it is null this throws a
            // NullReferenceException before Message is assigned.
            this.Message = this.MessageFactory
                               .ConstructMessageFromStream(reader);
            return;
        }
    }
}
