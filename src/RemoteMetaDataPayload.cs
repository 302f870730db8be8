#if CARBON

using System.Collections.Generic;

namespace Carbon.Network
{
	public class RemoteMetaDataPayload
	{
		NetworkPlayerID mPlayerID;

		ulong mDestinationGroupID;

		PlayerGroupMetaDataType mType;

		List<PlayerGroupMetaDataItem> mDataPayload;

		public NetworkPlayerID PlayerID
		{
			get
			{
				return mPlayerID;
			}
			private set
			{
				mPlayerID = value;
			}
		}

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

		public PlayerGroupMetaDataType Type
		{
			get
			{
				return mType;
			}
			private set
			{
				mType = value;
			}
		}

		public List<PlayerGroupMetaDataItem> DataPayload
		{
			get
			{
				return mDataPayload;
			}
			private set
			{
				mDataPayload = value;
			}
		}
	}
}

#endif
