using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.Extensions;
using Carbon.Core.IO;
using Carbon.Core.IO.Streams;
using Carbon.Core.Pooling;
using static Carbon.Core.TraceLogger;

namespace Carbon.Network
{
    /// <summary>
    /// An extremely lightweight protocol designed to progressively write a list of <see cref="Datagram"/> objects in a series of <see cref="Packet"/> objects,
    /// serializing any missing datagrams from the list and acknowledging packets once received.
    /// </summary>
    public sealed partial class ReliableUDPWireProtocol : IWireProtocol
    {
        #region Static Constructor
        [MethodImpl(MethodImplOptions.NoInlining)]
        static ReliableUDPWireProtocol()
        {
#if ENABLE_TRACING || DEBUG
            sTrace = CreateLog(nameof(ReliableUDPWireProtocol));
            sTrace.AddProbe(Probe.Debug1);
            sTrace.AddProbe(Probe.Debug2);
#endif
        }
        #endregion

        #region Constructor
        [MethodImpl(MethodImplOptions.NoInlining)]
        public ReliableUDPWireProtocol(Settings settings)
        {
            mSettings = settings;
        }
        #endregion

        #region Public
        public byte ProtocolID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get => kProtoID;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void CreateSerializationContext(object contextKey)
        {
            if (mContextStore.TryGetValue(contextKey, out var existingContext) == true)
            {
                if (existingContext.State != ContextState.Idle)
                    return;
            }
            else
            {
                existingContext = mContextPool.Checkout();
                mContextStore.Add(contextKey, existingContext);
            }

            existingContext.Prepare(mSettings.ReliableRetransmitThresholdMs.ToMilliseconds());
            existingContext.State = ContextState.Syn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void DestroySerializationContext(object contextKey)
        {
            if (mContextStore.TryGetValue(contextKey, out var context) == false)
                return;

            mContextStore.Remove(contextKey);
            mContextPool.Release(context);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsContextActive(object contextKey) => mContextStore.TryGetValue(contextKey, out var context) && context.State == ContextState.Active;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void QueueForSerialization(object contextKey, Datagram msg)
        {
            const int kMaximumSegmentDatagramCount = ushort.MaxValue;
            var context = mContextStore[contextKey];

            var lastSegment = context.PendingReliable.LastOrDefault();
            if (lastSegment == null || LowlevelDatagramPayloader.GetSegmentCount(lastSegment) >= kMaximumSegmentDatagramCount ||
                lastSegment.Size + LowlevelDatagramPayloader.MeasureDatagram(msg) > mSettings.MaximumSegmentedPayloadSize)
            {
                context.PendingReliable.Enqueue(lastSegment = LowlevelDatagramPayloader.CreateSegment());
            }

            LowlevelDatagramPayloader.AddDatagram(lastSegment, msg);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool IsDataQueuedForSerialization(object contextKey) => mContextStore[contextKey].IsDataQueuedForSerialization();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SerializePacket(object contextKey, BinaryStreamWriter packetWriter, uint packetBudget)
        {
#if ENABLE_TRACING || DEBUG
            var payloadWriteStart = packetWriter.ByteOffset;
            Trace.OutProbe(Probe.Debug1, "in serializepacket::top payloadWriteStart={0}, packetBudget={1}", payloadWriteStart, packetBudget);
#endif

            var context = mContextStore[contextKey];
            if (context.State == ContextState.Ready)
            {
                context.State = ContextState.Active;
            }

            switch (context.State)
            {
                case ContextState.Syn:
                case ContextState.SynAck:
                case ContextState.Ack:
                    SerializeSyncPacket(context, packetWriter);
                    break;

                case ContextState.Active:
                    SerializeActivePacket(context, packetWriter, packetBudget);
                    break;

                default:
                    throw new ProtocolSerializationException($"Context #{context.Nonce} received data in an unexpected state '{context.State}'.");
            }

#if ENABLE_TRACING || DEBUG
            Trace.OutProbe(Probe.Debug1, "out serializepacket::bottom payloadBlockSize={0}", packetWriter.ByteOffset - payloadWriteStart);
#endif
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool DeserializePacket(object contextKey, BinaryStreamReader packetReader)
        {
#if ENABLE_TRACING || DEBUG
            var payloadReadStart = packetReader.ByteOffset;
            Trace.OutProbe(Probe.Debug1, "in deserializepacket::top payloadReadStart={0}", payloadReadStart);
#endif
            var descriptor = new PacketDescriptorFields();

            var context = mContextStore[contextKey];
            if (context.State == ContextState.Ready)
            {
                context.State = ContextState.Active;
            }

            // An active packet in the ack state: the peer has ended the handshake. A handshake
            // packet in the active state: the peer still waits for a packet that ends its own.
            if (context.State == ContextState.Ack && packetReader.BytesAvailable > kMaxHandshakePacketSize)
            {
                context.State = ContextState.Active;
            }
            else if (context.State == ContextState.Active && packetReader.BytesAvailable <= kMaxHandshakePacketSize)
            {
                context.ForceSendRemoteSequenceNo = true;
                return false;
            }

            switch (context.State)
            {
                case ContextState.Idle:
                case ContextState.Syn:
                case ContextState.SynAck:
                case ContextState.Ack:
                    DeserializeSyncPacket(context, descriptor, packetReader);
                    break;

                case ContextState.Active:
                    DeserializeActivePacket(context, descriptor, packetReader);
                    break;

                default:
                    throw new ProtocolSerializationException($"Context #{context.Nonce} received data in an unexpected state '{context.State}'.");
            }

#if ENABLE_TRACING || DEBUG
            Trace.OutProbe(Probe.Debug1, "out deserializepacket::bottom payloadBlockSize={0}", packetReader.ByteOffset - payloadReadStart);
#endif
            return true;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int EnumerateExtractableDatagrams(object contextKey) => EnumerateReliableRecords(mContextStore[contextKey]);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExtractDatagrams(object contextKey, DatagramFactory factory, ICollection<Datagram> outDatagrams) => ProcessReliableRecords(mContextStore[contextKey], factory, outDatagrams);
        #endregion

        #region Private
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SerializeSyncPacket(Context context, BinaryStreamWriter packetWriter)
        {
            // In handshake mode, bit packing is disabled and the protocol will
            // serialize all handshake packets using a byte aligned protocol

            // Write payload
            SerializeHandshakePayload(context, packetWriter);

            context.HandshakeSentState = context.State;
            context.HandshakeSentTime = GetTimestamp();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void SerializeActivePacket(Context context, BinaryStreamWriter packetWriter, uint packetBudget)
        {
            var metadata = new PacketDescriptorFields();

            // Allocate a temporary buffer to write to
            const int kTemporaryBufferSize = kMaxPacketSize;
            var tempPacketBuf = new byte[kTemporaryBufferSize];
            using (var writer = new BinaryStreamWriter(tempPacketBuf, 0, kTemporaryBufferSize, bitPacked: true))
            {
                var reliableBudget = CalculatePayloadBudget(context, (ushort)Math.Min(packetBudget, kTemporaryBufferSize));

                var profile = PreparePacketTransmitProfile(context, (ushort)Math.Min(packetBudget, kTemporaryBufferSize), reliableBudget);

                // Placeholder for packet header & controlblock
                DummyHeaderWriter.Write(writer, context.Nonce, profile.PendingPayloadSpan > 0);

                TraceTxProfile(profile);

                var controlBlock = profile.ControlBlock;

                // Certain configurationss of the control structure will make 
                // the other logic not make sense, so assert both combinations
                // that will never be allowed from arriving to the rest of the
                // serialization logic
                Debug1.Assert(!controlBlock.Contains(ReliableControlBlockFields.NonSeqViewLong) || !controlBlock.Contains(ReliableControlBlockFields.NonSeqViewShort),
                    "ControlBlockInvariant : NonSeqViewLong && NonSeqViewShort");
                Debug1.Assert(!(controlBlock.Contains(ReliableControlBlockFields.SendViewLong) && controlBlock.Contains(ReliableControlBlockFields.SendViewShort)),
                    "ControlBlockInvariant : SendViewLong && SendViewShort");

                // Control block
                SerializeReliableControlBlock(profile, writer);

                // Reliable datagrams if any
                if (profile.PendingPayloadSpan > 0)
                {
                    SerializeReliablePayload(profile, writer);
                }

                // Unreliable state, if enabled will serialize as many unreliable datagrams as possible
                SerializeUnreliablePayload(profile, writer, out var unreliableCount);

                // We need to know how many unreliable datagrams went into the packet

                // Add payload size in bytes to the mostly completed header, patch
                // it now that we know how much the answers were.
                var finalPayloadSize = LowlevelDatagramPayloader.Finish(writer, metadata, (ushort)(writer.ByteOffset - LowlevelDatagramPayloader.HeaderSize), unreliableCount);
                Debug1.Assert(finalPayloadSize > 0, "Payload size must be greater than 0.");
                Debug1.Assert(finalPayloadSize <= kTemporaryBufferSize, $"Payload header 'kPayloadSize' corruption. Serialized header size: {finalPayloadSize} >= {kTemporaryBufferSize}.");

                // Copy temporary buffer to packet
                packetWriter.WriteByteRange(tempPacketBuf, 0, (int)finalPayloadSize);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SerializeHandshakePayload(Context context, BinaryStreamWriter writer)
        {
            switch (context.State)
            {
                case ContextState.Idle:
                    writer.WriteUInt8(unchecked((byte)801));
                    break;

                case ContextState.Syn:
                case ContextState.SynAck:
                    writer.WriteUInt32(context.Nonce);
                    writer.WriteUInt16(context.SynSequenceNo);
                    break;

                case ContextState.Ack:
                    // Write initial acknowledgement for syn ack
                    writer.WriteUInt16(context.RemoteSynSequenceNo);

                    // Nonce is written AFTER the SYN SeqNo
                    writer.WriteUInt32(context.Nonce);

                    writer.WriteUInt32(1); // view
                    break;

                default:
                    throw new ProtocolSerializationException();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SerializeReliableControlBlock(PacketSerializationProfile txProfile, BinaryStreamWriter writer)
        {
            var controlBlock = txProfile.ControlBlock;

            // boolean HasSendSequenceNo
            writer.WriteBoolean(controlBlock.Contains(ReliableControlBlockFields.SequenceNo));
            if (controlBlock.Contains(ReliableControlBlockFields.SequenceNo))
            {
                // 16B SendSequenceNo
                writer.WriteUInt16(txProfile.SequenceNo);

                // boolean HasSendViewShort
                writer.WriteBoolean(controlBlock.Contains(ReliableControlBlockFields.SendViewShort));
                if (controlBlock.Contains(ReliableControlBlockFields.SendViewShort))
                {
                    Assert(txProfile.NonSeqView16b == 1, "SendViewShort mask must be only 0x0001 at this time.");
                    writer.WriteUInt16(txProfile.PayloadView16b);
                }

                // boolean HasSendViewLong
                writer.WriteBoolean(controlBlock.Contains(ReliableControlBlockFields.SendViewLong));
                if (controlBlock.Contains(ReliableControlBlockFields.SendViewLong))
                {
                    // byte Length
                    writer.WriteByte(EliasGammaWriter.GetBitLength(txProfile.PayloadView32b));
                    // var SendViewHexString
                    writer.WriteBits(txProfile.PayloadView32b);
                }
            }

            // boolean HasAckSequenceNo
            writer.WriteBoolean(controlBlock.Contains(ReliableControlBlockFields.SequenceNoAck));
            if (controlBlock.Contains(ReliableControlBlockFields.SequenceNoAck))
            {
                // then Write 16B AckSequenceNo
                writer.WriteUInt16(txProfile.AckSequenceNo);

                // boolean HasNonSeqViewShort
                writer.WriteBoolean(controlBlock.Contains(ReliableControlBlockFields.NonSeqViewShort));
                if (controlBlock.Contains(ReliableControlBlockFields.NonSeqViewShort))
                {
                    writer.WriteUInt16(txProfile.NonSeqView16b);
                }

                // boolean HasAckViewLong
                writer.WriteBoolean(controlBlock.Contains(ReliableControlBlockFields.NonSeqViewLong));
                if (controlBlock.Contains(ReliableControlBlockFields.NonSeqViewLong))
                {
                    // byte Length
                    writer.WriteByte(EliasGammaWriter.GetBitLength(txProfile.NonSeqView32b));
                    // var NonSeqView
                    writer.WriteBits(txProfile.NonSeqView32b);
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SerializeReliablePayload(PacketSerializationProfile txProfile, BinaryStreamWriter writer)
        {
            var now = txProfile.Now;
            var ctx = txProfile.Context;

            const bool isSparse = true;

            for (int i = 0; i < txProfile.ReliableRecords.Count; i++)
            {
                var reliableRecord = txProfile.ReliableRecords[i];

                if ((reliableRecord.SendCount > ctx.ReliableDatagramsReady * 3 && reliableRecord.SentLastTime + ctx.AutoRetransmitInterval.Ticks > now) ||
                    reliableRecord.SendCount == ushort.MaxValue)
                {
                    continue;
                }

                reliableRecord.SentLastTime = now;
                reliableRecord.SendCount++;

                var hammingWeight = CalculateHammingWeight((uint)(reliableRecord.SequenceNo - txProfile.SequenceNo), isSparse);
                writer.WriteBits((uint)hammingWeight, 4);

                txProfile.CalculateAckPayloadView(reliableRecord, isSparse);

                var write = true;
                if (writer.ByteOffset + reliableRecord.SerializedDataSize > txProfile.PacketBudget)
                {
                    write = ((-writer.ByteOffset) + reliableRecord.SerializedDataSize <= 0) && i + 1 == txProfile.ReliableRecords.Count;
                }

                if (!write)
                    continue;

                writer.WriteUInt16(reliableRecord.SequenceNo);
                writer.WriteUInt16(reliableRecord.SerializedDataSize);

                if ((txProfile.ControlBlock & ReliableControlBlockFields.NonSeqViewLong) == 0)
                {
                    writer.WriteUInt16(reliableRecord.DatagramCount);
                }

                if (writer.ByteOffset + reliableRecord.SerializedDataSize <= txProfile.PacketBudget)
                {
                    writer.WriteByteRange(reliableRecord.SerializedData, 0, reliableRecord.SerializedDataSize);
                }
            }

            txProfile.NonSeqView32b += txProfile.PayloadView16b;
            if (IsPowerOfTwo(txProfile.NonSeqView32b))
            {
                txProfile.PayloadView16b = 0;
                txProfile.NonSeqView32b = 0;
            }
            else
            {
                txProfile.NonSeqView32b = 1;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void SerializeUnreliablePayload(PacketSerializationProfile txProfile, BinaryStreamWriter writer, out ushort count)
        {
            count = 0;
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeserializeSyncPacket(Context context, PacketDescriptorFields descriptor, BinaryStreamReader packetReader) => DeserializeHandshakePayload(context, packetReader);

        [MethodImpl(MethodImplOptions.NoInlining)]
        private void DeserializeActivePacket(Context context, PacketDescriptorFields descriptor, BinaryStreamReader packetReader)
        {
#if ENABLE_TRACING || DEBUG
            Trace.OutProbe(Probe.Debug1, "in deserializactivepacket::top sn={0}", context.State);
#endif

            // Allocate buffer with reasonable max size
            var tempPacketBuf = new byte[kMaxPacketSize];

            // Read header
            {
                context.Nonce = packetReader.ReadUInt32();
            }

            var rxProfile = new PacketDeserializationProfile();
            {
                rxProfile.Configure(context);

                rxProfile.PayloadSize = packetReader.ReadUInt16();
                descriptor = (PacketDescriptorFields)packetReader.ReadUInt16();

                if (rxProfile.PayloadSize > tempPacketBuf.Length)
                    throw new ProtocolDeserializationException($"Context #{context.Nonce} received a payload of {rxProfile.PayloadSize} bytes, exceeding {tempPacketBuf.Length} bytes.");

                packetReader.Read(tempPacketBuf, 0, rxProfile.PayloadSize);

                using (var reader = new BinaryStreamReader(tempPacketBuf, 0, rxProfile.PayloadSize, bitPacked: true))
                {
                    // Read control block
                    DeserializeReliableControlBlock(rxProfile, reader);

                    Trace.OutProbe(Probe.Debug1, "start=@list.Count/{0}", reader.ByteOffset);

                    Debug1.Assert(rxProfile.PayloadSpan <= kMaxReliableSeqNoSpan, "window invariant violated > 2048");

                    // Read reliable datagrams and acknowledgements
                    {
                        DeserializeReliablePayload(rxProfile, reader);
                    }

                    // Read unreliable datagrams
                    // Reading running through the span is a strong indicator that we can
                    // trust the internal state of the message well enough.
                    {
                        DeserializeUnreliablePayload(rxProfile, reader);
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DeserializeHandshakePayload(Context context, BinaryStreamReader reader)
        {
            switch (context.State)
            {
                case ContextState.Idle:
                case ContextState.Syn:
                case ContextState.SynAck:
                    // The peer's syn, or its ack when it already has our syn; both sides keep
                    // the smaller nonce
                    if (reader.BytesAvailable > kSynPacketSize)
                    {
                        context.RemoteSynSequenceNo = reader.ReadUInt16();
                        context.Nonce = Math.Min(context.Nonce, reader.ReadUInt32());
                    }
                    else
                    {
                        context.Nonce = Math.Min(context.Nonce, reader.ReadUInt32());
                        context.RemoteSynSequenceNo = reader.ReadUInt16();
                    }

                    context.RemoteSequenceNo = context.RemoteSynSequenceNo;
                    context.State = ContextState.Ack;
                    break;

                case ContextState.Ack:
                    // A late syn changes nothing
                    if (reader.BytesAvailable <= kSynPacketSize)
                        break;

                    var synSequenceNo = reader.ReadUInt16();
                    var nonce = reader.ReadUInt32();
                    Debug1.Assert(context.Nonce == nonce);

                    context.RemoteSynSequenceNo = synSequenceNo;
                    context.RemoteSequenceNo = synSequenceNo;
                    context.State = ContextState.Ready;
                    break;

                default:
                    throw new ProtocolDeserializationException();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DeserializeReliableControlBlock(PacketDeserializationProfile rxProfile, BinaryStreamReader reader)
        {
            var context = rxProfile.Context;
            {
                var hasSequenceNo = reader.ReadBoolean();
                if (hasSequenceNo)
                {
                    var sequenceNo = reader.ReadUInt16();
                    rxProfile.SequenceNo = sequenceNo;

                    var hasSendViewShort = reader.ReadBoolean();
                    if (hasSendViewShort)
                    {
                        // mask
                        rxProfile.PayloadView = reader.ReadUInt16();
                    }

                    var hasSendViewLong = reader.ReadBoolean();
                    if (hasSendViewLong)
                    {
                        rxProfile.PayloadView = reader.ReadByte();
                        rxProfile.PayloadView = reader.ReadBits32(rxProfile.PayloadView);
                    }
                }
            }

            {
                var hasAckSequenceNo = reader.ReadBoolean();
                if (hasAckSequenceNo)
                {
                    var remoteAckSequenceNo = reader.ReadUInt16();
                    context.LocalAckedSequenceNo = remoteAckSequenceNo;
                    rxProfile.AckSequenceNo = remoteAckSequenceNo;

                    var hasNonSeqViewShort = reader.ReadBoolean();
                    if (hasNonSeqViewShort)
                    {
                        rxProfile.AckView = reader.ReadUInt16();
                    }

                    var hasNonSeqViewLong = reader.ReadBoolean();
                    if (hasNonSeqViewLong)
                    {
                        rxProfile.AckView = reader.ReadByte();
                        rxProfile.AckView = reader.ReadBits32(rxProfile.AckView);
                    }
                }
            }

            UnpackCompressedReliableSequenceView(rxProfile.SequenceNo, rxProfile.PayloadView, false, rxProfile.PayloadSeqnos);
            UnpackCompressedReliableSequenceView((ushort)(rxProfile.AckSequenceNo + kAckViewSpan), rxProfile.AckView, false, rxProfile.AckSeqnos);

            rxProfile.PayloadSpan = rxProfile.PayloadSeqnos.Count;
            rxProfile.NonSeqAckSpan = rxProfile.AckSeqnos.Count;

            Trace.OutProbe(Probe.Debug1, "{0}", rxProfile.ToString());
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DeserializeReliablePayload(PacketDeserializationProfile rxProfile, BinaryStreamReader reader)
        {
            var context = rxProfile.Context;

            var descriptors = new byte[rxProfile.PayloadSpan];

            for (var i = 0; i < rxProfile.PayloadSpan; i++)
            {
                descriptors[i] = (byte)reader.ReadBits32(4);
                var seqNo = reader.ReadUInt16();

                var recordSize = reader.ReadUInt16();
                var datagramCount = (rxProfile.ControlBlock & ReliableControlBlockFields.NonSeqViewLong) == 0 ? reader.ReadUInt16() : (ushort)1;

                rxProfile.PayloadSize = (ushort)(recordSize + sizeof(short) + sizeof(ushort));

                // Every record received, even a duplicate, is acknowledged
                context.ForceSendRemoteSequenceNo = true;

                // Drop duplicates: records up to the cumulative acknowledgement or already held
                if ((short)(seqNo - context.RemoteSequenceNo) <= 0 || context.RecvCache.ContainsKey(seqNo))
                {
                    reader.ByteOffset += recordSize;
                    continue;
                }

                rxProfile.PayloadSeqnos.Add(seqNo);

                // We have to buffer an entire datagram before it can be serialized
                using (var helper = ReservePayloadConsumer(includeTypes: false, reader.Stream.GetBuffer(), (int)reader.ByteOffset + recordSize))
                {
                    var datagramReader = helper.Helper.Reader;
                    datagramReader.ByteOffset = reader.ByteOffset;
                    var recvCacheIndex = (ushort)(seqNo - context.RemoteSequenceNo - 1);
                    if (recvCacheIndex >= kInitialContextReservation)
                        throw new ProtocolDeserializationException($"@{context.Nonce}:Sequence number {seqNo} is outside of the receive window.");
                    var recvCacheSlot = context.RecordPool.Checkout();
                    recvCacheSlot.Configure(seqNo);
                    context.RecvCache[seqNo] = recvCacheSlot;
                    recvCacheSlot.DatagramCount += datagramCount;
                    while (datagramCount-- > 0)
                    {
                        var datagramSize = datagramReader.ReadUInt16() - sizeof(int);
#if DEBUG || ENABLE_TRACING
                        var readHeader = datagramReader.ReadUInt32();
                        Debug1.Assert(readHeader == 0x810F, $"@{context.Nonce}:Expected datagram header 'DATAGRAM' but got '{readHeader:X2}' at offset {datagramReader.ByteOffset} with datagram span {recordSize}.");
#else
                        datagramReader.ReadUInt32();
#endif
                        var serializeBufferOffset = recvCacheSlot.SerializedDataSize;
                        if (datagramSize < 0 || serializeBufferOffset + datagramSize > ushort.MaxValue)
                            throw new ProtocolDeserializationException($"@{context.Nonce}:Invalid datagram size {datagramSize} at offset {datagramReader.ByteOffset}.");
                        GreasedArray.Resize(ref recvCacheSlot.SerializedData, serializeBufferOffset + datagramSize);
                        var data = recvCacheSlot.SerializedData;
                        for (var j = 0; j < datagramSize; j++)
                            data[serializeBufferOffset++] = datagramReader.ReadByte();

                        recvCacheSlot.SerializedDataSize = (ushort)(datagramSize + recvCacheSlot.SerializedDataSize);
                    }
                }

                reader.ByteOffset += recordSize;
            }

            // Advance the cumulative acknowledgement over the records now held in order
            while (context.RecvCache.ContainsKey((ushort)(context.RemoteSequenceNo + 1)))
            {
                context.RemoteSequenceNo = (ushort)(context.RemoteSequenceNo + 1);
            }

            // Drop any records that have been acknowledged
            while (context.SendCache.Count > 0)
            {
                var sendCacheSlot = context.SendCache.Peek();

                var distance = (short)(rxProfile.AckSequenceNo - sendCacheSlot.SequenceNo);
                if (distance < 0)
                    break;

                // Handle acknowledge update for this datagram
                context.RecordPool.Release(context.SendCache.Dequeue());
            }

            // Records acknowledged beyond the cumulative acknowledgement are not resent
            foreach (var sendCacheSlot in context.SendCache)
            {
                if (rxProfile.AckSeqnos.Contains(sendCacheSlot.SequenceNo))
                    sendCacheSlot.SendCount = ushort.MaxValue;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void DeserializeUnreliablePayload(PacketDeserializationProfile rxProfile, BinaryStreamReader reader)
        {
#if ENABLE_TRACING
            Trace.OutProbe(Probe.Debug1, "in deserializeunreliablepayload::top stream={0}", reader.ByteOffset);
#endif
        }
        #endregion

        #region Statics
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PooledMeter ReserveMeter(bool includeType)
        {
            return new PooledMeter(sMeterPool.Checkout(), includeType);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PooledPayloadHelper<PayloadProducer> ReservePayloadProducer(bool includeTypes)
        {
            return new PooledPayloadHelper<PayloadProducer>(sPayloadProducerPool.Checkout(), null, 0, includeTypes: includeTypes);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PooledPayloadHelper<PayloadConsumer> ReservePayloadConsumer(bool includeTypes, byte[] data, int dataSize)
        {
            return new PooledPayloadHelper<PayloadConsumer>(sPayloadConsumerPool.Checkout(), data, dataSize, includeTypes: includeTypes);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PacketDescriptorFields PrepareDescriptor(Context context)
        {
            PacketDescriptorFields descriptor = PacketDescriptorFields.None;

            // Detect if this packet is building the contexts initial seq at the cost of overhead
            if (context.State == ContextState.SynAck || context.ForceSendRemoteSequenceNo)
            {
                descriptor |= PacketDescriptorFields.SyncSequence;
            }

            return descriptor;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static ushort CalculatePayloadBudget(Context context, ushort packetBudget)
        {
            long payloadBudget = packetBudget;
            payloadBudget -= 0x10; // 0x08: Encode & write stream state. 0x08 Encode & write ack state.

            var packetMods = LowlevelDatagramPayloader.HeaderSize;

            payloadBudget -= packetMods;
            return (ushort)Math.Max(0, Math.Min(ushort.MaxValue, payloadBudget));
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool AnyResends(Context context, long now)
        {
            using (IEnumerator<ReliablePayloadRecord> sendEnumerator = context.SendCache.GetEnumerator())
            {
                if (!sendEnumerator.MoveNext())
                    return false;

                for (int count = 0, head = Math.Min(count + 4, context.SendCache.Count); count < head; count++)
                {
                    if (RequiresResend(context, now, sendEnumerator.Current))
                        return true;

                    if (!sendEnumerator.MoveNext())
                        break;
                }
            }

            return false;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool RequiresResend(Context context, long now, ReliablePayloadRecord record)
        {
            var elapsed = (uint)TimeSpan.FromTicks(now - record.SentLastTime).TotalMilliseconds;

            var threshold = (record.SendCount * 3) > context.ReliableDatagramsReady;

            // ? = timeout expired && !abandon
            // : = false
            return threshold && record.SendCount != ushort.MaxValue && elapsed > context.AutoRetransmitInterval.TotalMilliseconds;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int CalculateHammingWeight(uint val, bool isSparse)
        {
            if (isSparse && (val & (val - 1)) == 0)
                return -1;

            const uint mask55 = 0x55555555;
            val = (val & mask55) + ((val >> 1) & mask55);

            const uint mask33 = 0x33333333;
            val = (val & mask33) + ((val >> 2) & mask33);

            const uint mask0F = 0x0F0F0F0F;
            val = (val & mask0F) + ((val >> 4) & mask0F);

            const uint mask00FF = 0x00FF00FF;
            val = (val & mask00FF) + ((val >> 8) & mask00FF);

            const uint mask0000FFFF = 0x0000FFFF;
            val = (val & mask0000FFFF) + ((val >> 16) & mask0000FFFF);

            return ((int)val & 3) - 1;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static PacketSerializationProfile PreparePacketTransmitProfile(Context context, ushort payloadBudget, ushort reliableBudget)
        {
            var profile = new PacketSerializationProfile();
            profile.Configure(context, payloadBudget, reliableBudget);

            profile.PendingSend = context.IsDataQueuedForSerialization();
            profile.PendingResend = AnyResends(context, profile.Now);

            profile.CalculateReliable();

            return profile;
        }

        // assumes a sorted sequence
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void PackCompressedReliableSequenceView(SeqNo sequenceOrigin, IEnumerable<ReliablePayloadRecord> sequence, bool isConvergent, out ushort view16b, out uint view32b)
        {
            view32b = 0;
            view16b = 0;
            foreach (var element in sequence)
            {
                switch (sequenceOrigin - element.SequenceNo)
                {
                    case 0:
                        view16b = 1;
                        view32b += 1;
                        break;

                    case 1 when view16b > 0:
                        view16b <<= 1;
                        view32b += 1;
                        if (isConvergent)
                            break;

                        view16b |= 1;
                        break;

                    case 1:
                        view16b |= 1;
                        view32b += 1;
                        break;

                    default:
                    {
                        view16b <<= 1;
                        view16b |= 1;
                        view32b <<= (sequenceOrigin - element.SequenceNo);
                        view32b += 1;
                        break;
                    }
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UnpackCompressedReliableSequenceView(ushort sequenceOrigin, uint packedSequence, bool isConvergent, IList<SeqNo> unpackedSequence)
        {
            var initialValue = sequenceOrigin;
            for (int i = 0; packedSequence != 0; packedSequence >>= 1, --initialValue)
            {
                if ((packedSequence & 1) == 0)
                    continue;

                unpackedSequence.Insert(i++, initialValue);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        [Conditional("DEBUG")]
        private static void TestCompressedReliableSequenceView(ushort sequenceOrigin, uint packedSequence, bool isConvergent)
        {
            const int kCount = 16 + 16 + 1;

            var iter = new List<SeqNo>(kCount);
            UnpackCompressedReliableSequenceView(sequenceOrigin, packedSequence, isConvergent, iter);

            var records = new List<ReliablePayloadRecord>(iter.Count);
            foreach (var seqNo in iter)
            {
                var record = new ReliablePayloadRecord();
                record.Configure(seqNo);
                records.Add(record);
            }

            ushort view16b; uint view32b;

            PackCompressedReliableSequenceView(sequenceOrigin, records, isConvergent, out view16b, out view32b);
            Assert(view16b == (ushort)packedSequence, $"Binary packing of payloads was broken.");
            Assert(view32b == packedSequence, $"Binary packing of payloads was broken.");
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProcessPendingReliable(Context context, ushort reliableBudget)
        {
            if (reliableBudget == 0)
                return;

            while (context.PendingReliable.Count > 0)
            {
                // Segments go in order: one that does not fit waits for a larger budget
                var segment = context.PendingReliable.Peek();
                if (segment.Size + kRecordOverhead > reliableBudget)
                    break;

                // The peer's receive window spans this many records from the oldest unacknowledged
                var writable = context.SendCache.Count < kInitialContextReservation;
                if (!writable)
                    break;

                using (var producer = ReservePayloadProducer(includeTypes: true))
                {
                    var producerHelper = producer.Helper;

                    var stream = producerHelper.Stream;
                    stream.Position = 0;
                    segment.SerializedData.Seek(0, System.IO.SeekOrigin.Begin);
                    segment.SerializedData.CopyTo(stream);
                    // Serialization should normally result in a noop seek
                    stream.Seek(stream.Position, System.IO.SeekOrigin.Begin);

                    var nextRecord = context.RecordPool.Checkout();

                    nextRecord.Configure((ushort)(context.LocalSequenceNo + 1), LowlevelDatagramPayloader.GetSegmentCount(segment), stream, (ushort)stream.Length);

                    context.LocalSequenceNo = (ushort)(context.LocalSequenceNo + 1);

                    var customPayloadLength = nextRecord.SerializedDataSize;
                    var payloadReservation = LowlevelDatagramPayloader.HeaderSize;

                    context.SendCache.Enqueue(nextRecord);
                    context.PendingReliable.Dequeue();

                    if (customPayloadLength + payloadReservation > reliableBudget)
                        break;
                }
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static int EnumerateReliableRecords(Context context)
        {
            // Only the records up to the cumulative acknowledgement are held in order
            var ready = 0;
            foreach (var entry in context.RecvCache)
            {
                if ((short)(entry.Key - context.RemoteSequenceNo) > 0)
                    break;

                ready += entry.Value.DatagramCount;
            }

            context.ReliableDatagramsReady = ready;
            return ready;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ProcessReliableRecords(Context context, DatagramFactory factory, ICollection<Datagram> datagrams)
        {
            EnumerateReliableRecords(context);
            while (context.ReliableDatagramsReady > 0)
            {
                if (!context.RecvCache.TryPeek(out var recvCacheSlot))
                    throw new ProtocolDeserializationException("Iterator set too big?");

                using (var consumer = ReservePayloadConsumer(includeTypes: false, recvCacheSlot.SerializedData, recvCacheSlot.SerializedDataSize))
                {
                    var reader = consumer.Helper.Reader;
                    while (recvCacheSlot.DatagramCount > 0)
                    {
                        recvCacheSlot.DatagramCount--;

                        if (!factory.DisambiguateDatagram(reader, false, out var typeID, out var deserializer))
                        {
                            // The rest of the record cannot be read without the type's size
                            Trace.Error($"Context #{context.Nonce} dropped {recvCacheSlot.DatagramCount + 1} datagrams from unknown type {typeID}.");
                            context.ReliableDatagramsReady -= recvCacheSlot.DatagramCount + 1;
                            recvCacheSlot.DatagramCount = 0;
                            break;
                        }

                        var datagram = deserializer(reader);
                        datagrams.Add(datagram);

                        context.ReliableDatagramsReady--;
                    }
                }

                context.RecvCache.Remove(recvCacheSlot.SequenceNo);

                SeqNo seq = recvCacheSlot.SequenceNo;
                TraceEvent($"#{context.Nonce}<: read #{seq} dataready {context.ReliableDatagramsReady}d h{context.SerializationCount}");
                context.RecordPool.Release(recvCacheSlot);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void UnpackDatagramStream(BinaryStreamReader reader, DatagramFactory factory, ICollection<Datagram> datagrams, int numDatagrams)
        {
            ushort lastSerializedSize = 0;
            ushort headerSize = 0;
            ushort datagramSize = 0;
            for (var i = 0; i < numDatagrams; i++)
            {
                datagramSize = (ushort)(reader.ReadUInt16() - sizeof(int));
                lastSerializedSize += datagramSize;

#if DEBUG || ENABLE_TRACING
                var readHeader = reader.ReadUInt32();
                Debug1.Assert(readHeader == 0x810F, $"Expected datagram header 'DATAGRAM' but got '{readHeader:X2}' at offset {reader.ByteOffset} with datagram span {datagramSize}.");
                headerSize = (ushort)(sizeof(ushort) * 2);
#else
                reader.ReadUInt32();
#endif

                if (!factory.DisambiguateDatagram(reader, false, out var typeID, out var deserializer))
                {
                    throw new ProtocolDeserializationException();
                }

                var datagram = deserializer(reader);
                datagram.DatagramID = datagramSize;

                Trace.OutProbe(Probe.Debug1, $"did deserialize datagram #{typeID} with {datagramSize}b (@>{reader.ByteOffset})");
                datagrams.Add(datagram);
            }
        }

        [Conditional("DEBUG")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TraceTxProfile(PacketSerializationProfile txProfile)
        {
#if ENABLE_TRACING
            Trace.EventDescription =
                $"SND CTX {txProfile.SequenceNo:4}/{txProfile.AckSequenceNo:4}, S:{txProfile.PayloadView16b}"
                + $", ACK:{txProfile.NonSeqView16b:8B}";
#endif
        }

        [Conditional("DEBUG")]
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void TraceRxProfile_ControlBlock(PacketDeserializationProfile rxProfile)
        {
#if ENABLE_TRACING
            Trace.EventDescription =
                $"RCV CTX {rxProfile.AckSequenceNo:4}/{rxProfile.SequenceNo:4}, S:{rxProfile.PayloadView:#.00000000}"
                + $", ACK:{rxProfile.AckView:#.00000000}";
#endif
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static string BuildReliableSequenceRepresentation(IEnumerable<SeqNo> sequence)
        {
            var builder = new System.Text.StringBuilder();
            foreach (var seqNo in sequence)
            {
                builder.Append(seqNo.ToString() + ", ");
            }

            if (builder.Length >= 2)
                builder.Remove(builder.Length - 2, 2);
            return builder.ToString();
        }
        #endregion

        #region Constants
        private const byte kProtoID = 0xCC;
        private const int kMaxReliableSeqNoSpan = 32;
        private const int kMaxPacketSize = 1500;
        private const int kInitialContextReservation = 16;
        private const int kInitialAdjacencyTypeCount = 32;
        private const int kInitialPendingUnreliableCapacity = 32;
        #endregion

        #region Static Data
        private static Carbon.Core.TraceLogger sTrace;
        private static readonly Dictionary<Type, bool> sUniqueAdjacencyTable = new Dictionary<Type, bool>(kInitialAdjacencyTypeCount);
        private static readonly HashSet<uint> sUniqueDataSet = new HashSet<uint>();

        private static readonly PacketSerializationProfile sPacketSerializationProfile = new PacketSerializationProfile();
        private static readonly PacketDeserializationProfile sPacketDeserializationProfile = new PacketDeserializationProfile();

        private static readonly ObjectPool<BinaryStreamWriter> sMeterPool = new ObjectPool<BinaryStreamWriter>(() => new BinaryStreamWriter(default(BinaryStreamWriterConfiguration)));
        private static readonly ObjectPool<PayloadProducer> sPayloadProducerPool = new ObjectPool<PayloadProducer>(() => new PayloadProducer());
        private static readonly ObjectPool<PayloadConsumer> sPayloadConsumerPool = new ObjectPool<PayloadConsumer>(() => new PayloadConsumer());
        #endregion

        #region Data
        private readonly ObjectPool<Context> mContextPool = new ObjectPool<Context>(() => new Context());
        private readonly Settings mSettings;
        /// <summary>
        /// Used to bulk enumerate all non-tombstone contextes in use, and exists in a 1-1 
        /// cardinality with <see cref="mContextPool"/>
        /// </summary>
        private readonly Dictionary<object, Context> mContextStore = new Dictionary<object, Context>();
        private readonly byte[] mPacketBuffer;
        private readonly BinaryStreamWriter mPacketWriter;
        private readonly IPacketLogger mPacketLogger;
        #endregion

        #region Types
        private static class DummyHeaderWriter
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void Write(BinaryStreamWriter writer, uint nonce, bool hasReliable)
            {
                writer.WriteUInt32(nonce);
                writer.WriteUInt16(0);

                // dynamically place layout cookies for offsets 
                writer.WriteUInt16((ushort)(hasReliable ? 0x010 : 0x0));
            }
        }

        private enum ContextState
        {
            /// <summary>
            /// No action should take place for this context.
            /// </summary>
            Idle,
            Syn,
            SynAck,
            Ack,
            Ready,
            Active,
        }

        [Flags]
        private enum PacketDescriptorFields
        {
            None = 0x00,
            Checksum = 1 << 0,
            Signed = 1 << 1,
            Encrypted = 1 << 2,
            ReliablePayload = 1 << 3,
            SyncSequence = 1 << 7,
        }

        [Flags]
        private enum ReliableControlBlockFields
        {
            None = 0x00,
            SequenceNo = 1 << 0,
            SendViewShort = 1 << 1,
            SendViewLong = 1 << 2,
            SequenceNoAck = 1 << 3,
            NonSeqViewShort = 1 << 4,
            NonSeqViewLong = 1 << 5,
            Mod = 1 << 7,
            Ready = SequenceNo | SequenceNoAck | Mod,
        }

        private struct SeqNo : IComparable<SeqNo>, IEquatable<SeqNo>
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private SeqNo(ushort value)
            {
                mValue = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool Equals(SeqNo other)
            {
                return mValue == other.mValue;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public int CompareTo(SeqNo other)
            {
                var difference = ushort.MaxValue >> 1;

                // Wrapped comparisons => smaller more recent is greater
                if (mValue < other.mValue && (other.mValue - mValue) > difference)
                    return 1;
                if (mValue > other.mValue && (mValue - other.mValue) > difference)
                    return -1;
                return mValue.CompareTo(other);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public override string ToString()
            {
                return mValue.ToString();
            }

            #region Conversion Operators
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static implicit operator SeqNo(ushort value) => new SeqNo(value);

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static implicit operator ushort(SeqNo s) => s.mValue;
            #endregion

            #region Comparison Operators
            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool operator < (SeqNo a, SeqNo b) => a.mValue < b.mValue;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool operator <= (SeqNo a, SeqNo b) => a.mValue <= b.mValue;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool operator > (SeqNo a, SeqNo b) => a.mValue > b.mValue;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static bool operator >= (SeqNo a, SeqNo b) => a.mValue >= b.mValue;
            #endregion

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static ushort CalculateSpan(SeqNo low, SeqNo high)
            {
                if (!IsSpanWrapped(low, high))
                    return (ushort)(high.mValue - low.mValue);

                // Unwind then advance for the - 1 in subtraction
                return (ushort)(ushort.MaxValue - low.mValue + high.mValue + 1);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static SeqNo CreateFromSpan(SeqNo origin, int span)
            {
                SeqNo result = default(ushort);
                result.mValue = (ushort)(origin.mValue + span);
                return result;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            private static bool IsSpanWrapped(SeqNo low, SeqNo high)
            {
                Assert(low != high);
                return low.mValue > high.mValue;
            }

            public const ushort MinValue = 0x0000;
            public const ushort MaxValue = ushort.MaxValue;

            private ushort mValue;
        }

        private class ReliablePayloadRecord : IBinaryStreamSerializable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            private void EnsureSerializedDataCapacity(int dataSize)
            {
                GreasedArray.Resize(ref SerializedData, dataSize);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Configure(SeqNo sequenceNo, ushort datagramCount, byte[] serializedData, ushort serializedDataSize)
            {
                SequenceNo = sequenceNo;
                DatagramCount = datagramCount;

                EnsureSerializedDataCapacity(serializedDataSize);

                SerializedDataSize = serializedDataSize;
                var data = SerializedData;

                for (ushort i = 0; i < serializedDataSize; ++i)
                    data[i] = serializedData[i];

                SendCount = 0;
                SentLastTime = 0;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Configure(SeqNo sequenceNo, ushort datagramCount, Stream serializedData, ushort serializedDataSize)
            {
                SequenceNo = sequenceNo;
                DatagramCount = datagramCount;

                EnsureSerializedDataCapacity(serializedDataSize);

                SerializedDataSize = serializedDataSize;

                if (serializedData is MemoryStream memStream)
                {
                    var data = memStream.GetBuffer();
                    for (ushort i = 0; i < serializedDataSize; ++i)
                        SerializedData[i] = data[i];
                }
                else
                {
                    var data = SerializedData;
                    for (ushort i = 0; i < serializedDataSize; ++i)
                        data[i] = (byte)serializedData.ReadByte();
                }

                SendCount = 0;
                SentLastTime = 0;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Configure(SeqNo sequenceNo)
            {
                SequenceNo = sequenceNo;
                DatagramCount = 0;
                SerializedDataSize = 0;
                SendCount = 0;
                SentLastTime = 0;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Write(BinaryStreamWriter writer)
            {

            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Read(BinaryStreamReader reader)
            {

            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public static void ReadDiscard(BinaryStreamReader reader)
            {

            }

            public SeqNo SequenceNo;
            public ushort DatagramCount;
            public ushort SerializedDataSize;
            public byte[] SerializedData;

            public ushort SendCount;
            public long SentLastTime;
        }

        private partial class Context
        {
            private const int kInitialPendingReliableQueueSize = 16;
            private const int kInitialPendingUnreliableQueueSize = 16;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Prepare(TimeSpan autoRetransmitInterval)
            {
                var nonceBytes = new byte[sizeof(uint)];
                using (var random = RandomNumberGenerator.Create())
                    random.GetBytes(nonceBytes);
                Nonce = BitConverter.ToUInt32(nonceBytes, 0);

                State = ContextState.Idle;
                HandshakeSentState = ContextState.Idle;

                SerializationCount = 0;
                DeserializationCount = 0;

                SynSequenceNo = SeqNo.MinValue;
                LocalSequenceNo = SeqNo.MinValue;
                LocalAckedSequenceNo = SeqNo.MinValue;

                RemoteSynSequenceNo = SeqNo.MinValue;
                RemoteSequenceNo = SeqNo.MinValue;
                ForceSendRemoteSequenceNo = false;
                SigningKey = null;
                EncryptionKey = null;
                DecryptionKey = null;

                AutoRetransmitInterval = autoRetransmitInterval;
                PendingReliable.Clear();
                PendingUnreliable.Clear();

                SendCache.Clear();

                RecvCache.Clear();
                RecvCache.Capacity = kInitialContextReservation;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Activate()
            {
                Debug.Assert(State == ContextState.Ready);
                State = ContextState.Active;
            }

            public readonly Queue<DatagramSegment> PendingReliable = new Queue<DatagramSegment>(kInitialPendingReliableQueueSize);
            public readonly Queue<Datagram> PendingUnreliable = new Queue<Datagram>(kInitialPendingUnreliableQueueSize);
            public readonly Queue<ReliablePayloadRecord> SendCache = new Queue<ReliablePayloadRecord>(kInitialContextReservation);
            public readonly SortedCollection<SeqNo, ReliablePayloadRecord> RecvCache = new SortedCollection<SeqNo, ReliablePayloadRecord>();
            public readonly ObjectPool<ReliablePayloadRecord> RecordPool = new ObjectPool<ReliablePayloadRecord>(() => new ReliablePayloadRecord());

            public Guid ContextGUID;
            public string ContextGUIDStr;

            public uint Nonce;
            public ContextState State;
            public ulong SerializationCount;
            public ulong DeserializationCount;

            public SeqNo SynSequenceNo;
            public SeqNo LocalSequenceNo;
            public SeqNo LocalAckedSequenceNo;

            public SeqNo RemoteSynSequenceNo;
            public SeqNo RemoteSequenceNo;

            public bool ForceSendRemoteSequenceNo;

            public object SigningKey;
            public object EncryptionKey;
            public object DecryptionKey;

            public TimeSpan AutoRetransmitInterval;

            // Reliable-state
            public int ReliableDatagramsReady;
            public int UnreliableDatagramsReady;

            public readonly byte[] UnreliableRecvCache;
            public int UnreliableRecvCacheSize;
        }

        private partial class PacketSerializationProfile
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Configure(Context context, ushort packetBudget, ushort reliableBudget)
            {
                Context = context;
                PacketBudget = packetBudget;
                ReliableBudget = reliableBudget;
                Now = GetTimestamp();
                PendingSend = false;
                PendingResend = false;
                PendingAck = false;
                PendingPayloadSpan = 0;
                PendingOoOSpan = 0;
                ReliableRecords.Clear();
                OutOfOrderSequence.Clear();
            }

            public Context Context;

            public ushort PacketBudget;
            public ushort ReliableBudget;
            public long Now;

            public bool PendingSend;
            public bool PendingResend;
            public bool PendingAck;
            public int PendingPayloadSpan;
            public int PendingOoOSpan;

            public SeqNo SequenceNo;
            public ushort PayloadView16b;
            public uint PayloadView32b;

            public SeqNo AckSequenceNo;
            public ushort NonSeqView16b;
            public uint NonSeqView32b;

            public ReliableControlBlockFields ControlBlock;

            public List<ReliablePayloadRecord> ReliableRecords = new List<ReliablePayloadRecord>();
            public List<ReliablePayloadRecord> OutOfOrderSequence = new List<ReliablePayloadRecord>();

            public List<Datagram> UnreliableDatagrams = new List<Datagram>();
        }

        private class PacketDeserializationProfile
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Configure(Context context)
            {
                Context = context;
                ControlBlock = ReliableControlBlockFields.None;

                SequenceNo = SeqNo.MinValue;
                AckSequenceNo = SeqNo.MinValue;

                PayloadView = 0;
                AckView = 0;

                PayloadSpan = 0;
                NonSeqAckSpan = 0;

                PayloadSeqnos.Clear();
                AckSeqnos.Clear();
            }

            public ReliableControlBlockFields ControlBlock;

            public Context Context;
            public SeqNo SequenceNo;
            public uint PayloadView;

            public SeqNo AckSequenceNo;
            public uint AckView;

            public int PayloadSpan;
            public int NonSeqAckSpan;

            public ushort PayloadSize;

            public List<SeqNo> PayloadSeqnos = new List<SeqNo>();
            public List<SeqNo> AckSeqnos = new List<SeqNo>();
        }

        private struct PooledMeter : IDisposable
        {
            private BinaryStreamWriter mMeter;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public PooledMeter(BinaryStreamWriter writer, bool includeTypes)
            {
                mMeter = writer;
            }

            public BinaryStreamWriter Meter
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => mMeter;

                [MethodImpl(MethodImplOptions.NoInlining)]
                private set => mMeter = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Dispose() => sMeterPool.Release(mMeter);
        }

        private partial class PayloadProducer : IPayloaderHelper
        {
            private MemoryStream mStream;
            private BinaryStreamWriter mWriter;

            public MemoryStream Stream
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => mStream;

                [MethodImpl(MethodImplOptions.NoInlining)]
                private set => mStream = value;
            }

            public BinaryStreamWriter Writer
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => mWriter;

                [MethodImpl(MethodImplOptions.NoInlining)]
                private set => mWriter = value;
            }
        }

        private partial class PayloadConsumer : IPayloaderHelper
        {
            private MemoryStream mStream;
            private BinaryStreamReader mReader;

            public MemoryStream Stream
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => mStream;

                [MethodImpl(MethodImplOptions.NoInlining)]
                private set => mStream = value;
            }

            public BinaryStreamReader Reader
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => mReader;

                [MethodImpl(MethodImplOptions.NoInlining)]
                private set => mReader = value;
            }
        }

        private interface IPayloaderHelper
        {
            void Prepare(byte[] payloadData, int payloadSize, bool includeTypes);
            void Reset();
        }

        private struct PooledPayloadHelper<T> : IDisposable
            where T : IPayloaderHelper
        {
            private T mHelper;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public PooledPayloadHelper(T producer, byte[] payloadData, int payloadSize, bool includeTypes)
            {
                mHelper = producer;

                mHelper.Prepare(payloadData, payloadSize, includeTypes);
            }

            public T Helper
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                get => mHelper;

                [MethodImpl(MethodImplOptions.NoInlining)]
                private set => mHelper = value;
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void Dispose() => Helper.Reset();
        }

        private interface IPacketLogger
        {
            void LogPacket(byte[] data, int length);
        }

        private class OodlePacketLogger : IPacketLogger, IDisposable
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            public OodlePacketLogger(string packetLogFile)
            {
                mPacketLogFile = File.Create(packetLogFile);
                OodleHelpers.WriteFileHeader(mPacketLogFile);
            }

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void LogPacket(byte[] data, int length) => OodleHelpers.WritePacket(mPacketLogFile, data, length);

            [MethodImpl(MethodImplOptions.NoInlining)]
            void IDisposable.Dispose()
            {
                mPacketLogFile.Flush();
                mPacketLogFile.Close();
            }

            private static class OodleHelpers
            {
                [MethodImpl(MethodImplOptions.NoInlining)]
                public static void WriteFileHeader(Stream logFile)
                {
                    WriteUInt32(logFile, 0);
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                public static void WritePacket(Stream logFile, byte[] packet, int length)
                {
                    WriteUInt32(logFile, (uint)length);
                    logFile.Write(packet, 0, length);
                }

                [MethodImpl(MethodImplOptions.NoInlining)]
                private static void WriteUInt32(Stream logFile, uint value)
                {
                    logFile.WriteByte((byte)value);
                    logFile.WriteByte((byte)(value >> 8));
                    logFile.WriteByte((byte)(value >> 16));
                    logFile.WriteByte((byte)(value >> 24));
                }
            }

            private System.IO.Stream mPacketLogFile;
        }

        public struct Settings
        {
            public int MaximumSegmentedPayloadSize;
            public int MaximumExpectedContexts;
            public float ReliableRetransmitThresholdMs;
            public bool Encrypted;
            public bool BitPacked;
            public string NetworkPacketLogFile;
        }
        #endregion
    }
}
