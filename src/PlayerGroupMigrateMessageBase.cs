#if CARBON

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public abstract partial class PlayerGroupMigrateMessageBase : PlayerGroupMessageBase
	{
		ulong mNewGroupID;

		public ulong NewGroupID
		{
			get
			{
				return mNewGroupID;
			}
			private set
			{
				mNewGroupID = value;
			}
		}

		public override void Write(BinaryStreamWriter writer)
		{
			base.Write(writer);

			writer.WriteUInt64(mNewGroupID);
		}

		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);

			mNewGroupID = reader.ReadUInt64();
		}
	}
}

#endif
