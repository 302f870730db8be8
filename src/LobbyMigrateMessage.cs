/*
 * Lobby message that tells members to move to another group. It appends an 8-byte NewGroupID after
 * the base payload.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	public class LobbyMigrateMessage : PlayerGroupMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => MessageType.LobbyMigrate;
		}

		public ulong NewGroupID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public LobbyMigrateMessage(ulong lobbyID, ulong newGroupID)
			: base(lobbyID)
		{
			this.NewGroupID = newGroupID;
		}

		/// <summary>
		/// Both IDs start at 0 here. Read sets the group ID from the stream, and the base Read sets
		/// the lobby ID if it reads one.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new LobbyMigrateMessage(0, 0);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			// Base fields come first, then NewGroupID. Read below must keep this order or the IDs
			// would be swapped or misread.
			base.Write(writer);
			writer.Write(this.NewGroupID);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);
			this.NewGroupID = reader.ReadUInt64();
		}

		#endregion
	}
}
