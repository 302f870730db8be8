/*
 * Defines the session message classes and a session that does nothing. Each message reports a
 * SessionMessageType numbered 1 to 6 as its UniqueType. Each has a static ConstructMessage that
 * builds an instance, from a reader where the message has fields. The Write and Read of each class
 * must list the same fields in the same order, since the stream carries only the values.
 * NullSession is a SessionBase that refuses to create a group and whose initialization does
 * nothing.
 */
using Carbon.Core;
using Carbon.Core.IO.Streams;
using Carbon.Network;
using System.Runtime.CompilerServices;

namespace Carbon.Network
{
	/// <summary>
	/// Carries the ID of a player to kick. The setter is private, so the value can only be set
	/// inside this class.
	/// </summary>
	public class SessionKickVoteEvent : NetworkPlayerEventBase
	{
		private NetworkPlayerID mPlayerIDToKick;

		public NetworkPlayerID PlayerIDToKick
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mPlayerIDToKick;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				mPlayerIDToKick = value;
			}
		}
	}

	/// <summary>
	/// Chat text and type. The text is written with WriteString16, then the type as an Int32, and
	/// Read takes them back in that order.
	/// </summary>
	public class SessionChatMessage : SessionMessageBase, IChatMessage
	{
		private string mChatText;

		private PlayerChatType mChatType;

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				// Session message number 1; the classes here use 1 to 6, one number each.
				return new SessionMessageType(1, this);
			}
		}

		public string ChatText
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mChatText;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				mChatText = value;
			}
		}

		public PlayerChatType ChatType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mChatType;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				mChatType = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Message ConstructMessage(BinaryStreamReader reader)
		{
			// Read fills the instance, so the field order is defined in one place.
			SessionChatMessage sessionChatMessage = new SessionChatMessage();
			sessionChatMessage.Read(reader);
			return sessionChatMessage;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			writer.WriteString16(ChatText);
			writer.WriteInt32((int)ChatType);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			ChatText = reader.ReadString16();
			// The integer is cast back without checking that it names a defined PlayerChatType.
			ChatType = (PlayerChatType)reader.ReadInt32();
		}
	}

	public class SessionExitGameMessage : SessionMessageBase
	{
		private NetworkPlayerID mExitingPlayerID;

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new SessionMessageType(2, this);
			}
		}

		public NetworkPlayerID ExitingPlayerID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mExitingPlayerID;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				mExitingPlayerID = value;
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Message ConstructMessage(BinaryStreamReader reader)
		{
			SessionExitGameMessage sessionExitGameMessage = new SessionExitGameMessage();
			sessionExitGameMessage.Read(reader);
			return sessionExitGameMessage;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			// Only the player's Guid goes on the wire; Read wraps it back into a NetworkPlayerID.
			writer.WriteGuid(ExitingPlayerID.ID);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			ExitingPlayerID = new NetworkPlayerID(reader.ReadGuid());
		}
	}

	public class SessionConnectedAckMessage : SessionMessageBase
	{
		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new SessionMessageType(3, this);
			}
		}

		/// <summary>
		/// Has no payload, so the reader is not touched and Write and Read are not overridden here.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new SessionConnectedAckMessage();
		}
	}

	public class SessionConnectedMessage : SessionMessageBase
	{
		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new SessionMessageType(4, this);
			}
		}

		/// <summary>
		/// Has no payload, like the acknowledgement, so the reader is not touched.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new SessionConnectedMessage();
		}
	}

	public class SessionKickVoteMessage : SessionMessageBase
	{
		private NetworkPlayerID mPlayerIDToKick;

		public NetworkPlayerID PlayerIDToKick
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return mPlayerIDToKick;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set
			{
				mPlayerIDToKick = value;
			}
		}

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new SessionMessageType(5, this);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Message ConstructMessage(BinaryStreamReader reader)
		{
			SessionKickVoteMessage sessionKickVoteMessage = new SessionKickVoteMessage();
			sessionKickVoteMessage.Read(reader);
			return sessionKickVoteMessage;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			// The kick target is sent as its Guid only.
			writer.WriteGuid(PlayerIDToKick.ID);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			PlayerIDToKick = new NetworkPlayerID(reader.ReadGuid());
		}
	}

	public class SessionLeaveMessage : SessionMessageBase
	{
		public PlayerGroupLeaveReason Reason;

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return new SessionMessageType(6, this);
			}
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public static Message ConstructMessage(BinaryStreamReader reader)
		{
			SessionLeaveMessage sessionLeaveMessage = new SessionLeaveMessage();
			sessionLeaveMessage.Read(reader);
			return sessionLeaveMessage;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			// The reason travels as its underlying integer and is cast back on Read without a
			// range check.
			writer.WriteInt32((int)Reason);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			Reason = (PlayerGroupLeaveReason)reader.ReadInt32();
		}
	}

	/// <summary>
	/// Creating a group always fails. Initialization is skipped, so the lists that SessionBase
	/// creates there are never made.
	/// </summary>
	public sealed class NullSession : SessionBase
	{
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			return "NullSession";
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override bool CreateGroup(int memberLimit)
		{
			return false;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override void InternalInitialize()
		{
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		protected override IChatMessage CreateChatMessage(PlayerChatType chatType, string chatText, ulong destinationGroupID)
		{
			// Returns an empty chat message; the type, text and group ID arguments are not used.
			return new SessionChatMessage();
		}
	}
}
