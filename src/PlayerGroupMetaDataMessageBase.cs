#if CARBON

using System.Collections.Generic;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public abstract partial class PlayerGroupMetaDataMessageBase : PlayerGroupMessageBase
	{
		PlayerGroupMetaDataType mMetaDataType;

		public List<PlayerGroupMetaDataItem> DataPayload;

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

		protected PlayerGroupMetaDataMessageBase(ulong destinationGroupID, PlayerGroupMetaDataType metaDataType)
			: base(destinationGroupID)
		{
			mMetaDataType = metaDataType;
		}

		public override void Write(BinaryStreamWriter writer)
		{
			base.Write(writer);

			writer.WriteInt32((int)mMetaDataType);
			writer.WriteInt32(DataPayload.Count);

			foreach (PlayerGroupMetaDataItem item in DataPayload)
			{
				item.Write(writer);
			}
		}

		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);

			mMetaDataType = (PlayerGroupMetaDataType)reader.ReadInt32();
			DataPayload = new List<PlayerGroupMetaDataItem>();

			int itemCount = reader.ReadInt32();

			for (int i = 0; i < itemCount; i++)
			{
				PlayerGroupMetaDataItem item = new PlayerGroupMetaDataItem();

				item.Read(reader);

				DataPayload.Add(item);
			}
		}
	}
}

#endif
