/*
 * Carries a heartbeat ID and timestamp on the connections channel with best-effort delivery. It is
 * serialized as the base fields, then both values, then eight zero bytes of padding. Write and
 * Read must keep the same field order for a round trip to work.
 */
using Carbon.Core.IO.Streams;
using System;
using System.Runtime.CompilerServices;

namespace Carbon.Network
{
   internal sealed class UDPConnectionHeartbeatResponse
      : ConcreteDatagram<UDPConnectionHeartbeatResponse>
   {
      #region public properties

      public override DataChannel Channel
      {
         [MethodImpl(MethodImplOptions.NoInlining)]
         get { return DataChannel.Connections; }
      }

      public override DatagramDeliveryRequirement Requirement
      {
         [MethodImpl(MethodImplOptions.NoInlining)]
         get { return DatagramDeliveryRequirement.BestEffort; }
      }

      public UInt32 HeartbeatID
      {
         [MethodImpl(MethodImplOptions.NoInlining)]
         get { return mHeartbeatID; }
         [MethodImpl(MethodImplOptions.NoInlining)]
         set { mHeartbeatID = value; }
      }

      public Int64 HeartbeatTimestamp
      {
         [MethodImpl(MethodImplOptions.NoInlining)]
         get { return mHeartbeatTimestamp; }
         [MethodImpl(MethodImplOptions.NoInlining)]
         set { mHeartbeatTimestamp = value; }
      }

      #endregion
      #region public methods

      [MethodImpl(MethodImplOptions.NoInlining)]
      public override void Write(BinaryStreamWriter writer)
      {
         // Written after the timestamp and skipped by Read, so the padding's value never matters.
         ulong dummyValue = 0; // pad till 8-byte
         base.Write(writer);
         writer.Write(mHeartbeatID);
         writer.Write(mHeartbeatTimestamp);
         writer.Write(dummyValue);
      }

      [MethodImpl(MethodImplOptions.NoInlining)]
      public override void Read(BinaryStreamReader reader)
      {
         base.Read(reader);
         mHeartbeatID = reader.ReadUInt32();
         mHeartbeatTimestamp = reader.ReadInt64();
         // Consumes the eight padding bytes so the reader ends exactly where Write stopped.
         reader.ReadUInt64();
      }

      #endregion
      #region private fields

      private UInt32 mHeartbeatID;
      private Int64 mHeartbeatTimestamp;

      #endregion
   }
}
