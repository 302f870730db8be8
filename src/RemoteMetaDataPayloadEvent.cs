#if CARBON

using System.Collections.Generic;

namespace Carbon.Network
{
	public class RemoteMetaDataPayloadEvent : NetworkPlayerEventBase
	{
		PlayerGroupMetaDataType mMetaDataType;

		List<PlayerGroupMetaDataItem> mDataPayload;

		public PlayerGroupMetaDataType MetaDataType
		{
			get
			{
				return mMetaDataType;
			}
			private set
			{
				mMetaDataType = value;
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

		public RemoteMetaDataPayloadEvent(NetworkPlayerID playerID, ulong groupID, PlayerGroupMetaDataType metaDataType, List<PlayerGroupMetaDataItem> dataPayload)
			: base(playerID, groupID)
		{
			mMetaDataType = metaDataType;
			mDataPayload = dataPayload;
		}
	}
}

#endif
