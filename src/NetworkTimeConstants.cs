/*
 * Connection timing limits in milliseconds; five 1000 ms heartbeat intervals fit in the 5000 ms
 * stall detection window.
 */
namespace Carbon.Network
{
	public static class NetworkTimeConstants
	{
		public const long kHeartbeatIntervalMS = 1000;
		public const long kConnectionStallDetectionMS = 5000;
		public const long kConnectionStartingStallTimeMS = 40000;
		public const long kOpenRequestTimeoutMS = 30000;
		public const long kDisconnectTimeoutMS = 1100;
		public const long kCloseTimeoutMS = 100;
	}
}
