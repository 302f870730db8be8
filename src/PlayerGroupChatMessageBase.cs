#if CARBON

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public abstract partial class PlayerGroupChatMessageBase : PlayerGroupMessageBase, IChatMessage
	{
		string mChatText;

		PlayerChatType mChatType;

		public string ChatText
		{
			get
			{
				return mChatText;
			}
			private set
			{
				mChatText = value;
			}
		}

		public PlayerChatType ChatType
		{
			get
			{
				return mChatType;
			}
			private set
			{
				mChatType = value;
			}
		}

		protected PlayerGroupChatMessageBase(ulong destinationGroupID, PlayerChatType chatType, string chatText)
			: base(destinationGroupID)
		{
			mChatType = chatType;
			mChatText = chatText;
		}

		public override void Write(BinaryStreamWriter writer)
		{
			base.Write(writer);

			writer.WriteString(mChatText, 64);
			writer.WriteInt32((int)mChatType);
		}

		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);

			mChatText = reader.ReadString();
			mChatType = (PlayerChatType)reader.ReadInt32();
		}
	}
}

#endif
