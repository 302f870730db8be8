/*
 * Types for tracking player group metadata: an item is a key and data string pair written to and
 * read from binary streams, and internally each player has a send permission plus per-key tracked
 * values marked Dirty or Propagated.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;

// Carbon framework
using Carbon.Core;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	public class PlayerGroupMetaDataItem
	{
		public string Key, Data;

		/// <summary>
		/// Read must consume fields in the same order Write emits them, key then data, or the two
		/// values swap.
		/// </summary>
		public void Write(BinaryStreamWriter writer)
		{
			writer.WriteString(Key);
			writer.WriteString(Data);
		}

		public void Read(BinaryStreamReader reader)
		{
			Key = reader.ReadString();
			Data = reader.ReadString();
		}
	}

	internal class PlayerGroupMetaDataPerPlayerInfo
	{
		internal PlayerGroupMetaDataSendPermission Permission;
		internal Dictionary<string, PlayerGroupMetaDataTrackedState> DataItems;
	}

	public enum PlayerGroupMetaDataSendType
	{
		Everything,			// Send every registered global and player metadata item
		Dirty				// Send only the dirty global and player metadata items
	}

	public enum PlayerGroupMetaDataType
	{
		Global,
		Player
	}

	public enum PlayerGroupMetaDataSendPermission
	{
		Allowed,
		Locked
	}

	public enum PlayerGroupMetaDataState
	{
		Propagated,
		Dirty
	}

	internal class PlayerGroupMetaDataTrackedState
	{
		internal PlayerGroupMetaDataState State;
		internal string Data;
	}
}
