/*
 * Lobby message naming a player to remove from the lobby. TargetPlayerID follows the base payload
 * on the wire.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	public class LobbyPlayerKickMessage : PlayerGroupMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => MessageType.LobbyKickPlayer;
		}

		public NetworkPlayerID TargetPlayerID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public LobbyPlayerKickMessage(NetworkPlayerID targetPlayerID, ulong lobbyID)
			: base(lobbyID)
		{
			this.TargetPlayerID = targetPlayerID;
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			// An invalid player ID and lobby 0 are placeholders until Read runs.
			return new LobbyPlayerKickMessage(NetworkPlayerID.kInvalidID, 0);
		}

		/// <summary>
		/// Declared before Write, but both handle the base fields first and the target ID last, so
		/// the wire order matches.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);
			this.TargetPlayerID = reader.ReadPlayerID();
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			base.Write(writer);
			writer.WritePlayerID(this.TargetPlayerID);
		}
		
		#endregion
	}
}
