/*
 * Implements the manager without any outside player service: GetPlayerID wraps the number
 * unchanged, and only the single local ID fixed at construction counts as local. The observing ID
 * is stored separately and is read with a fallback to the local ID.
 */
namespace Carbon.Network
{
	public class NullNetworkPlayerIDManager : NetworkPlayerIDManager
	{
		public override NetworkPlayerID LocalPlayerID
		{
			get
			{
				return this.mLocalPlayerID;
			}
		}

		public override NetworkPlayerID ObservingPlayerID
		{
			get
			{
				// An observing ID that is unset or reset to kInvalidID reads as the local ID; with
				// local 1 and observing 0, this returns 1.
				return (!(this.mObservingPlayerID == NetworkPlayerID.kInvalidID)) ? this.mObservingPlayerID : this.mLocalPlayerID;
			}
			set
			{
				this.mObservingPlayerID = value;
			}
		}

		public NullNetworkPlayerIDManager(NetworkPlayerID localPlayerID)
		{
			this.mLocalPlayerID = localPlayerID;
		}

		public NullNetworkPlayerIDManager()
		{
			// mNextPlayerID is a per-instance field starting at 0; it is advanced first, so every
			// manager built this way gets a local ID of 1 and never kInvalidID (0).
			this.mLocalPlayerID.ID = ++this.mNextPlayerID;
		}

		public override NetworkPlayerID GetPlayerID(ulong id)
		{
			return new NetworkPlayerID(id);
		}

		public override string GetDisplayName(NetworkPlayerID playerID)
		{
			// Any non-local ID displays as its decimal number, so ID 42 gives "42".
			return (playerID != this.mLocalPlayerID) ? playerID.ID.ToString() : NullNetworkPlayerIDManager.kLocalPlayerName;
		}

		public override string GetPrivacyLogName(NetworkPlayerID playerID)
		{
			return this.GetDisplayName(playerID);
		}

		public override bool IsLocalPlayer(NetworkPlayerID playerID)
		{
			return playerID == this.mLocalPlayerID;
		}

		static NullNetworkPlayerIDManager()
		{
			NullNetworkPlayerIDManager.kLocalPlayerName = "(local player)";
		}

		private ulong mNextPlayerID;

		private NetworkPlayerID mLocalPlayerID;

		private NetworkPlayerID mObservingPlayerID;

		public static string kLocalPlayerName;
	}
}
