/*
 * Keeps one process-wide manager in a settable static slot that the NetworkPlayerID extension
 * methods read. Subclasses supply the local and observing IDs, the ID lookup, display and log
 * names, and the local-player test.
 */
namespace Carbon.Network
{
	public abstract class NetworkPlayerIDManager
	{
		private static NetworkPlayerIDManager sInstance;

		public static NetworkPlayerIDManager Instance
		{
			get
			{
				return NetworkPlayerIDManager.sInstance;
			}
			set
			{
				NetworkPlayerIDManager.sInstance = value;
			}
		}

		public static bool IsInitialized
		{
			get
			{
				return NetworkPlayerIDManager.Instance != null;
			}
		}

		public abstract NetworkPlayerID LocalPlayerID
		{
			get;
		}

		public abstract NetworkPlayerID ObservingPlayerID
		{
			get;
			set;
		}

		public abstract NetworkPlayerID GetPlayerID(ulong id);

		public abstract string GetDisplayName(NetworkPlayerID playerID);

		public abstract string GetPrivacyLogName(NetworkPlayerID playerID);

		public abstract bool IsLocalPlayer(NetworkPlayerID playerID);
	}
}
