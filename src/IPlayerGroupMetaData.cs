/*
 * Extends a player group with key/value metadata: global items shared by the whole group and
 * per-player items, organized through registered metadata collections. Typed setters and getters
 * cover strings, bools, ints, 64-bit values, enums and arbitrary structs, and each getter takes a
 * default value. GlobalMetaDataUpdate and PlayerMetaDataUpdate report changes, and MigrateGroup
 * moves the group to a new group ID.
 */
using System;
using System.Collections.Generic;

namespace Carbon.Network
{
	public delegate void PlayerGroupMigrateHandler(ulong newGroupID);

	public interface IPlayerGroupMetaData : IPlayerGroup
	{
		event PlayerGroupMigrateHandler GroupMigrate;
		event PlayerGroupGlobalMetaDataUpdateHandler GlobalMetaDataUpdate;
		event PlayerGroupPlayerMetaDataUpdateHandler PlayerMetaDataUpdate;

		/// <summary>
		/// Joinable is write-only; nothing in this interface reads it back.
		/// </summary>
		bool Joinable { set; }

		bool HasReceivedGlobalUpdate { get; }

		void MigrateGroup(ulong newGroupID);

		void RegisterMetaDataCollection(PlayerGroupMetaDataCollectionBase collection);
		void DeregisterMetaDataCollection(PlayerGroupMetaDataCollectionBase collection);

		IEnumerable<PlayerGroupMetaDataItem> GetGlobalMetaDataItems();
		string GlobalMetaDataItemsToString();
		string PlayerMetaDataItemsToString();

		void SetGlobalStringData(string key, string data);
		string GetGlobalStringData(string key, string defaultValue);

		void SetGlobalBoolData(string key, bool value);
		bool GetGlobalBoolData(string key, bool defaultValue);

		void SetGlobalIntData(string key, int value);
		int GetGlobalIntData(string key, int defaultData);

		void SetGlobalUInt64Data(string key, ulong value);
		ulong GetGlobalUInt64Data(string key, ulong defaultData);

		/// <summary>
		/// These constraints are met by every enum type, but also by other structs implementing the
		/// same interfaces, such as int.
		/// </summary>
		void SetGlobalEnumData<TEnum>(string key, TEnum value) where TEnum : struct, IConvertible, IFormattable, IComparable;
		TEnum GetGlobalEnumData<TEnum>(string key, TEnum defaultValue) where TEnum : struct, IConvertible, IFormattable, IComparable;

		void SetGlobalDataStruct<T>(string key, T value);
		T GetGlobalDataStruct<T>(string key, T defaultValue);

		IEnumerable<PlayerGroupMetaDataItem> GetPlayerMetaDataItems(NetworkPlayerID playerID);

		/// <summary>
		/// Player setters write only the local player's items, while the getters take a
		/// NetworkPlayerID and can read any member's items.
		/// </summary>
		void SetLocalPlayerStringData(string key, string data);
		string GetPlayerStringData(NetworkPlayerID playerID, string key, string defaultData);

		void SetLocalPlayerBoolData(string key, bool value);
		bool GetPlayerBoolData(NetworkPlayerID playerID, string key, bool defaultValue);

		void SetLocalPlayerIntData(string key, int value);
		int GetPlayerIntData(NetworkPlayerID playerID, string key, int defaultValue);

		void SetLocalPlayerDataStruct<T>(string key, T value);
		T GetPlayerDataStruct<T>(NetworkPlayerID playerID, string key, T defaultValue);
	}
}
