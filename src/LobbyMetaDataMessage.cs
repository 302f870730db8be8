/*
 * Lobby metadata message. The metadata kind and its serialisation come from
 * PlayerGroupMetaDataMessageBase.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	public class LobbyMetaDataMessage : PlayerGroupMetaDataMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => MessageType.LobbyMetaData;
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public LobbyMetaDataMessage(ulong lobbyID, PlayerGroupMetaDataType metaDataType)
			: base(lobbyID, metaDataType)
		{
		}

		/// <summary>
		/// Lobby 0 and the default metadata type are placeholders that the inherited Read replaces.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new LobbyMetaDataMessage(0, default(PlayerGroupMetaDataType));
		}

		#endregion
	}
}
