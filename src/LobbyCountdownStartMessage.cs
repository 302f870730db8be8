/*
 * Lobby message with no fields of its own. Its identity is the LobbyCountdownStart type, and any
 * payload comes from PlayerGroupMessageBase.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;
	using Core.IO.Streams;

	#region Usings

	#endregion

	public class LobbyCountdownStartMessage : PlayerGroupMessageBase, ILobbyMessage
	{
		#region Fields

		#endregion

		#region Properties

		public override MessageType UniqueType
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get => MessageType.LobbyCountdownStart;
		}

		#endregion

		#region Methods

		[MethodImpl(MethodImplOptions.NoInlining)]
		public new static Message ConstructMessage(BinaryStreamReader reader)
		{
			return new LobbyCountdownStartMessage();
		}

		#endregion
	}
}
