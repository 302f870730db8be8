using System.Runtime.CompilerServices;
using Carbon.Core;
using static Carbon.Core.TraceLogger;

namespace Carbon.Network
{
    public sealed partial class ReliableUDPWireProtocol
    {
        #region Constants
        /// <summary>
        /// Bytes a reliable record may take besides its data: its descriptor, sequence number,
        /// size, datagram count and the alignment of its data.
        /// </summary>
        private const int kRecordOverhead = 8;

        /// <summary>
        /// Records beyond the acknowledged sequence number that an acknowledgement view covers.
        /// </summary>
        private const int kAckViewSpan = 16;

        /// <summary>
        /// A syn is the nonce and the syn sequence number; an ack adds the view.
        /// </summary>
        private const int kSynPacketSize = sizeof(uint) + sizeof(ushort);
        private const int kMaxHandshakePacketSize = kSynPacketSize + sizeof(uint);
        #endregion

        #region Statics
        /// <summary>
        /// The protocol's trace log; built on first use when the static constructor did not build it.
        /// </summary>
        private static Carbon.Core.TraceLogger Trace => sTrace ?? (sTrace = CreateLog(nameof(ReliableUDPWireProtocol)));

        /// <summary>
        /// Now, in TimeSpan ticks.
        /// </summary>
        private static long GetTimestamp() => Clock.SystemTimestampMilliseconds * System.TimeSpan.TicksPerMillisecond;

        private static bool IsPowerOfTwo(uint value) => value != 0 && (value & (value - 1)) == 0;
        #endregion

        #region Types
        private partial class Context
        {
            /// <summary>
            /// The handshake state of the last handshake packet sent, and when it was sent.
            /// </summary>
            public ContextState HandshakeSentState;
            public long HandshakeSentTime;

            /// <summary>
            /// During the handshake: when its state has a packet not yet sent, or the last one is
            /// older than the retransmit interval. Once ready: when queued datagrams fit the send
            /// window, an acknowledgement is owed, or a record awaits its first send or its resend.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public bool IsDataQueuedForSerialization()
            {
                if (State != ContextState.Active && State != ContextState.Ready)
                    return State != HandshakeSentState || GetTimestamp() - HandshakeSentTime > AutoRetransmitInterval.Ticks;

                if (State == ContextState.Ready || ForceSendRemoteSequenceNo ||
                    (PendingReliable.Count > 0 && SendCache.Count < kInitialContextReservation))
                    return true;

                foreach (var record in SendCache)
                {
                    if (record.SendCount == 0)
                        return true;
                }

                return AnyResends(this, GetTimestamp());
            }
        }

        private partial class PacketSerializationProfile
        {
            /// <summary>
            /// Numbers the queued segments that the send window allows, picks the records to send
            /// (first sends and resends that are due, in sequence order, within the reliable
            /// budget), and sets the sequence, acknowledgement and views of the control block.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void CalculateReliable()
            {
                var context = Context;

                ProcessPendingReliable(context, ReliableBudget);

                var budget = (int)ReliableBudget;
                foreach (var record in context.SendCache)
                {
                    if (record.SendCount == ushort.MaxValue || (record.SendCount > 0 && !RequiresResend(context, Now, record)))
                        continue;

                    if (record.SerializedDataSize + kRecordOverhead > budget)
                        break;

                    budget -= record.SerializedDataSize + kRecordOverhead;
                    ReliableRecords.Add(record);
                }

                PendingPayloadSpan = ReliableRecords.Count;

                ControlBlock = ReliableControlBlockFields.SequenceNoAck;
                if (PendingPayloadSpan > 0)
                {
                    SequenceNo = ReliableRecords[PendingPayloadSpan - 1].SequenceNo;
                    foreach (var record in ReliableRecords)
                        CalculateAckPayloadView(record, isSparse: true);

                    ControlBlock |= ReliableControlBlockFields.SequenceNo | ReliableControlBlockFields.SendViewLong;
                }

                // Cumulative acknowledgement, and a bit for each record received beyond it:
                // bit k stands for AckSequenceNo + kAckViewSpan - k
                AckSequenceNo = context.RemoteSequenceNo;
                foreach (var entry in context.RecvCache)
                {
                    var distance = (ushort)(entry.Key - AckSequenceNo);
                    if (distance >= 1 && distance <= kAckViewSpan)
                        NonSeqView16b |= (ushort)(1 << (kAckViewSpan - distance));
                }

                if (NonSeqView16b != 0)
                    ControlBlock |= ReliableControlBlockFields.NonSeqViewShort;

                PendingAck = context.ForceSendRemoteSequenceNo;
                context.ForceSendRemoteSequenceNo = false;
            }

            /// <summary>
            /// Adds the record to the payload view: bit k stands for SequenceNo - k.
            /// </summary>
            [MethodImpl(MethodImplOptions.NoInlining)]
            public void CalculateAckPayloadView(ReliablePayloadRecord record, bool isSparse)
            {
                PayloadView32b |= 1u << (ushort)(SequenceNo - record.SequenceNo);
            }
        }
        #endregion
    }
}
