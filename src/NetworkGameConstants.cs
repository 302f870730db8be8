namespace Carbon.Network
{
	public static class NetworkGameConstants
	{
		/// <summary>
		/// Must equal kMaxNumberOfPlayersPerTeam times kMinNumberOfTeams: 6 x 2 = 12.
		/// </summary>
		public const int kMaxNumberOfPlayers = 12;					// 6 players PER TEAM -- 12 players TOTAL
		public const int kMaxNumberOfPlayersPerTeam = 6;			// 6 players PER TEAM -- 12 players TOTAL
		public const int kMinNumberOfTeams = 2;
		public const int kDefaultELO = 1500;
		/// <summary>
		/// Negative so it cannot clash with a real rating such as kDefaultELO 1500.
		/// </summary>
		public const int kInvalidELO = -1;
	}
}
