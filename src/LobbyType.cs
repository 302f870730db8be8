namespace Carbon.Network
{
	/// <summary>
	///	Public lobby type indicator.
	///		Used to set/query/control "discoverability" of playergroup.
	///	</summary>
	public enum LobbyType
	{
		/// <summary>
		/// Private is the default value of the enum.
		/// </summary>
		Private,
		FriendsOnly,
		Public,
		Invisible
	}
}
