#if CARBON

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public abstract class PlayerGroupMessageBase : Message
	{
		ulong mDestinationGroupID;

		public ulong DestinationGroupID
		{
			get
			{
				return mDestinationGroupID;
			}
			private set
			{
				mDestinationGroupID = value;
			}
		}

		public override DataChannel DeliveryChannel
		{
			get
			{
				return DataChannel.Topology;
			}
		}

		protected PlayerGroupMessageBase()
		{
		}

		protected PlayerGroupMessageBase(ulong destinationGroupID)
		{
			mDestinationGroupID = destinationGroupID;
		}

		public override void Write(BinaryStreamWriter writer)
		{
			writer.WriteUInt64(mDestinationGroupID);
		}

		public override void Read(BinaryStreamReader reader)
		{
			mDestinationGroupID = reader.ReadUInt64();
		}

		public override string ToString()
		{
			return "DestinationGroupID: " + mDestinationGroupID.ToString();
		}
	}
}

#endif
