/*
 * Base for network events tied to one player. It adds a PlayerID to the group-addressed
 * NetworkEventBase.
 */
namespace Carbon.Network
{
	using System.Runtime.CompilerServices;

	public abstract class NetworkPlayerEventBase : NetworkEventBase
	{
		#region Properties

		public NetworkPlayerID PlayerID
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get;
			[MethodImpl(MethodImplOptions.NoInlining)]
			private set;
		}

		#endregion

		#region Constructors

		/// <summary>
		/// destinationGroupID goes to NetworkEventBase. The lobby events shown pass their lobby ID
		/// here.
		/// </summary>
		protected NetworkPlayerEventBase(NetworkPlayerID playerID, ulong destinationGroupID)
			: base(destinationGroupID)
		{
			this.PlayerID = playerID;
		}

		#endregion

		#region Methods

		/// <summary>
		/// Shows only the runtime type and PlayerID, not the destination group.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		public override string ToString()
		{
			return $"{this.GetType()} [PlayerID: {this.PlayerID}]";
		}           

		#endregion
	}
}
