#if CARBON

using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public abstract class PlayerGroupMetaDataCollectionBase
	{
		protected const int kInvalidIndex = -1;

		protected IPlayerGroupMetaData mGroup;

		public virtual void Initialize(IPlayerGroupMetaData group)
		{
			mGroup = group;
		}

		public virtual void Shutdown()
		{
			mGroup = null;
		}

		internal void LobbyInvokeHostMigrate(NetworkPlayerID previousHostID, NetworkPlayerID newHostID)
		{
			OnHostMigrate(previousHostID, newHostID);
		}

		internal void LobbyInvokeGlobalDataUpdate(bool initialUpdate)
		{
			OnGlobalDataUpdate(initialUpdate);
		}

		internal void LobbyInvokePlayerJoin(NetworkPlayerID playerID)
		{
			OnPlayerJoin(playerID);
		}

		internal void LobbyInvokePlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
		{
			OnPlayerLeave(playerID, reason);
		}

		internal void LobbyInvokePlayerDataUpdate(NetworkPlayerID playerID)
		{
			OnPlayerDataUpdate(playerID);
		}

		protected virtual void OnHostMigrate(NetworkPlayerID previousHostID, NetworkPlayerID newHostID)
		{

		}

		protected virtual void OnGlobalDataUpdate(bool initialUpdate)
		{

		}

		protected virtual void OnPlayerJoin(NetworkPlayerID playerID)
		{

		}

		protected virtual void OnPlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
		{

		}

		protected virtual void OnPlayerDataUpdate(NetworkPlayerID playerID)
		{

		}
	}
}

#endif
