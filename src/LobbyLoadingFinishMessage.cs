namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	/// <summary>
	/// Sent when a player finishes loading. After the base payload it carries the gameplay player
	/// ID and a peer descriptor.
	/// </summary>
	public class LobbyLoadingFinishMessage : PlayerGroupMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => LobbyMessageType.Lobby_LoadingFinish;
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

		/// <summary>
		/// Returns an empty instance; Read fills GameplayPlayerID and GameplayPeerIdentity.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new LobbyLoadingFinishMessage();
		}
		
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Write(BinaryStreamWriter writer)
		{
			// The field order must match Read: base payload, player ID, then peer descriptor.
			base.Write(writer);
			writer.Write(this.GameplayPlayerID);
			// This always writes the sender's local peer, not GameplayPeerIdentity.
			writer.Write((IPeerDescriptor)PlatformConfig.LocalPeer);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		public override void Read(BinaryStreamReader reader)
		{
			base.Read(reader);
			this.GameplayPlayerID = reader.ReadNetworkPlayerID();
			// The descriptor is parsed using the receiver's own platform, so both ends are taken
			// to share one descriptor format.
			this.GameplayPeerIdentity = new PlatformSpecificPeerDescriptor(reader, PlatformConfig.LocalPeer.Platform);
		}

		#endregion
	}
}
