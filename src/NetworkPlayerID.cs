/*
 * Wraps a 64-bit player number in a value type that compares, hashes and orders by that number
 * alone, so it can serve as a dictionary or sort key. Extension methods test validity against the
 * static kInvalidID and pass local-player and display-name questions to whichever manager is
 * installed as NetworkPlayerIDManager.Instance. The stream extensions write and read the ID as one
 * UInt64, so a reader must call ReadPlayerID at the same point where the writer called
 * WritePlayerID.
 */
using System;
using Carbon.Core;
using Carbon.Core.IO.Streams;
using static Carbon.Core.Debug;

namespace Carbon.Network
{
	public struct NetworkPlayerID : IEquatable<NetworkPlayerID>, IComparable<NetworkPlayerID>
	{
		/// <summary>
		/// This is never assigned in this library, so it holds the default value, ID 0. It is a
		/// mutable static field, so an assignment elsewhere would change IsValid and every lookup
		/// keyed on it.
		/// </summary>
		public static NetworkPlayerID kInvalidID;

		public ulong ID;

		public NetworkPlayerID(ulong id) => this.ID = id;
		public override string ToString() => this.ID.ToString();

		#region Equality Operations

		public bool Equals(NetworkPlayerID playerID) => this.ID == playerID.ID;

		// IComparable

		public int CompareTo(NetworkPlayerID other) => this.ID.CompareTo(other.ID);

		public override bool Equals(object obj)
		{
			if (!(obj is NetworkPlayerID))
			{
				return false;
			}
			NetworkPlayerID playerID = (NetworkPlayerID)obj;
			return this.ID.Equals(playerID.ID);
		}

		public override int GetHashCode() => this.ID.GetHashCode();

		public static bool operator ==(NetworkPlayerID lhs, NetworkPlayerID rhs) => lhs.ID == rhs.ID;

		public static bool operator !=(NetworkPlayerID lhs, NetworkPlayerID rhs) => lhs.ID != rhs.ID;

		#endregion
	}

	public static class NetworkPlayerIDExtensions
	{
		public static bool IsValid(this NetworkPlayerID playerID)
		{
			return playerID != NetworkPlayerID.kInvalidID;
		}

		public static bool IsLocalPlayer(this NetworkPlayerID playerID)
		{
			// Dereferences Instance directly, so a NullReferenceException is thrown if no manager
			// has been assigned; IsInitialized reports whether one has.
			return NetworkPlayerIDManager.Instance.IsLocalPlayer(playerID);
		}

		#region Displaying
		public static string GetDisplayName(this NetworkPlayerID playerID)
		{
			return NetworkPlayerIDManager.Instance.GetDisplayName(playerID);
		}
		#endregion
	}

	public static class NetworkPlayerIDStreamExtensions
	{
		public static NetworkPlayerID ReadPlayerID(this BinaryStreamReader reader)
		{
			return new NetworkPlayerID
			{
				ID = reader.ReadUInt64()
			};
		}

		public static void WritePlayerID(this BinaryStreamWriter writer, NetworkPlayerID value)
		{
			writer.WriteUInt64(value.ID);
		}
	}
}
