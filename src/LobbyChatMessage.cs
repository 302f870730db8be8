/*
 * Chat message sent within a lobby. Its chat fields and their serialisation come from
 * PlayerGroupChatMessageBase.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	public class LobbyChatMessage : PlayerGroupChatMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => MessageType.LobbyChat;
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public LobbyChatMessage(ulong lobbyID, PlayerChatType chatType, string chatText)
			: base(lobbyID, chatType, chatText)
		{
		}

		/// <summary>
		/// Hides the base factory. It gives lobby 0, the default chat type and empty text as
		/// placeholders for Read to fill.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new LobbyChatMessage(0, default(PlayerChatType), string.Empty);
		}

		#endregion
	}
}
