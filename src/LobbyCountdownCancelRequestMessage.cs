/*
 * Lobby message with no fields of its own. Its identity is the LobbyCountdownCancelRequest type,
 * and any payload comes from PlayerGroupMessageBase.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	public class LobbyCountdownCancelRequestMessage : PlayerGroupMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => MessageType.LobbyCountdownCancelRequest;
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new LobbyCountdownCancelRequestMessage();
		}

		#endregion
	}
}
