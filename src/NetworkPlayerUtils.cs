/*
 * Returns true when each ID in either list also appears in the other, ignoring order and duplicate
 * counts; two empty lists match.
 */
using System;
using System.Collections.Generic;

namespace Carbon.Network
{
	public static class NetworkPlayerUtils
	{
		public static bool ArePlayersOnBothLists(List<NetworkPlayerID> listA, List<NetworkPlayerID> listB)
		{
			foreach (NetworkPlayerID playerID in listA)
			{
				if (!listB.Contains(playerID))
				{
					return false;
				}
			}
			foreach (NetworkPlayerID playerID in listB)
			{
				if (!listA.Contains(playerID))
				{
					return false;
				}
			}
			return true;
		}
	}
}
