namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	/// <summary>
	/// Lobby metadata message. Its payload comes from PlayerGroupMetaDataMessageBase.
	/// </summary>
	public class LobbyMetaDataMessage : PlayerGroupMetaDataMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => LobbyMessageType.Lobby_MetaData;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Returns an empty instance; the reader is left for the later Read call.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new LobbyMetaDataMessage();
		}

		#endregion
	}
}
