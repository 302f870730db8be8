/*
 * Lobby message with no fields of its own. Its identity is the LobbyCountdownCancel type, and any
 * payload comes from PlayerGroupMessageBase.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	public class LobbyCountdownCancelMessage : PlayerGroupMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => MessageType.LobbyCountdownCancel;
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new LobbyCountdownCancelMessage();
		}

		#endregion
	}
}
