/*
 * Lobby message that reports a player's gameplay ID and peer descriptor. The payload follows the
 * base fields: the player ID first, then the descriptor.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	public class LobbyLoadingFinishMessage : PlayerGroupMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => MessageType.LobbyLoadingFinish;
		}

		public NetworkPlayerID GameplayPlayerID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

		public IPeerDescriptor GameplayPeerIdentity
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public LobbyLoadingFinishMessage(NetworkPlayerID gameplayPlayerID, IPeerDescriptor gameplayPeerIdentity, ulong lobbyID)
			: base(lobbyID)
		{
			this.GameplayPlayerID = gameplayPlayerID;
			this.GameplayPeerIdentity = gameplayPeerIdentity;
		}

		/// <summary>
		/// Placeholders are an invalid player ID, a null descriptor and lobby 0. Read overwrites
		/// all three.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new LobbyLoadingFinishMessage(NetworkPlayerID.kInvalidID, null, 0);
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			// Base fields are written first, and Read consumes them in the same order. Swapping
			// either side would misalign every following field.
			base.Write(writer);
			writer.WritePlayerID(this.GameplayPlayerID);
			writer.Write(this.GameplayPeerIdentity);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);
			// The player ID must be read before the descriptor to match the write order.
			this.GameplayPlayerID = reader.ReadPlayerID();
			// The descriptor is written and read as a CarbonPeerDescriptor.
			var gameplayPeerIdentity = new CarbonPeerDescriptor();
			gameplayPeerIdentity.Read(reader);
			this.GameplayPeerIdentity = gameplayPeerIdentity;
		}

		#endregion
	}
}
