using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	/// <summary>
	/// Holds the group-wide and per-player metadata trackers for one player group, sends changed
	/// values out, applies payloads that arrive, and raises update events once per Update.
	/// </summary>
	public abstract class PlayerGroupMetaDataBase : PlayerGroupBase, IPlayerGroupMetaData
	{
		//	Presentation of the Player Group MetaData behaviors, abstracting away the exposed
		//	message protocols and interfaces

		//	BEHAVIOR:
		//		GLOBAL
		//		- Exposes the recorded Global GroupMetaData for use in the Game
		//		- Exposes a push update to Clients, to refresh their Global MetaData
		//		- Exposes a callback upon Client-side updates of Global MetaData
		//
		//		PLAYER
		//		- Exposes the recorded Per Player GroupMetaData, for use in Game
		//		- Exposes a push update to Clients and/or the Host, to refresh Client-side or
		//			Host-side data being tracked for players
		//		- Exposes a callback upon either Client-side or Host-side updates of data
		//			received for a specific player's PlayerGroupMetaData

		protected enum LobbyMigrationState
		{
			NotMigrating,
			Migrating
		}

		//	global gmd tracking
		private readonly Dictionary<string, PlayerGroupMetaDataTrackedState> mGlobalMetadata;
		/// <summary>
		/// Set when a remote payload carries global items. It is read and cleared in
		/// ProcessDataUpdates, so global listeners fire at most once per Update.
		/// </summary>
		private bool mGlobalMetaDataChangedThisUpdate = false;

		//	per player gmd tracking
		private readonly Dictionary<NetworkPlayerID, PlayerGroupMetaDataPerPlayerInfo> mPerPlayerMetaData;
		/// <summary>
		/// Replaced with a new list on every ProcessDataUpdates rather than cleared.
		/// </summary>
		private List<NetworkPlayerID> mPerPlayerMetaDataChangedThisUpdate = new List<NetworkPlayerID>();

		/// <summary>
		/// Becomes true after the first remote payload has been applied, even if that payload held
		/// no items.
		/// </summary>
		private bool mReceivedFirstGlobalMetaDataUpdate = false;

		protected LobbyMigrationState mLobbyMigrationState
			= PlayerGroupMetaDataBase.LobbyMigrationState.NotMigrating;

		abstract public bool Joinable { set; }
		abstract public void MigrateGroup(ulong newGroupID);

		abstract public NetworkPlayerID GetPlayerByIndex(int playerIndex);

		#region Events

		//	internal events
		private event PlayerGroupHostMigrateHandler MetaDataCollectionHostMigrate;
		private event PlayerGroupGlobalMetaDataUpdateHandler MetaDataCollectionGlobalDataUpdate;
		private event PlayerGroupPlayerJoinHandler MetaDataCollectionPlayerJoin;
		private event PlayerGroupPlayerLeaveHandler MetaDataCollectionPlayerLeave;
		private event PlayerGroupPlayerMetaDataUpdateHandler MetaDataCollectionPlayerDataUpdate;

		//	public events
		public event PlayerGroupGlobalMetaDataUpdateHandler GlobalMetaDataUpdate;
		public event PlayerGroupPlayerMetaDataUpdateHandler PlayerMetaDataUpdate;

		#endregion

		public bool HasReceivedGlobalUpdate => this.mReceivedFirstGlobalMetaDataUpdate;

		/// <summary>
		/// Register and Deregister must be paired for the same collection. A collection registered
		/// twice gets every event twice until it is deregistered twice.
		/// </summary>
		public void RegisterMetaDataCollection(PlayerGroupMetaDataCollectionBase collection)
		{
			this.MetaDataCollectionHostMigrate += collection.OnHostMigrate;
			this.MetaDataCollectionGlobalDataUpdate += collection.OnGlobalDataUpdate;
			this.MetaDataCollectionPlayerJoin += collection.OnPlayerJoin;
			this.MetaDataCollectionPlayerLeave += collection.OnPlayerLeave;
			this.MetaDataCollectionPlayerDataUpdate += collection.OnPlayerDataUpdate;
		}

		public void DeregisterMetaDataCollection(PlayerGroupMetaDataCollectionBase collection)
		{
			this.MetaDataCollectionHostMigrate -= collection.OnHostMigrate;
			this.MetaDataCollectionGlobalDataUpdate -= collection.OnGlobalDataUpdate;
			this.MetaDataCollectionPlayerJoin -= collection.OnPlayerJoin;
			this.MetaDataCollectionPlayerLeave -= collection.OnPlayerLeave;
			this.MetaDataCollectionPlayerDataUpdate -= collection.OnPlayerDataUpdate;
		}

		/// <summary>
		/// The base update runs first, so events are raised after the base has done its own
		/// processing for this frame.
		/// </summary>
		public override void Update()
		{
			base.Update();
			this.ProcessDataUpdates();
		}

		//	NOTE: Returns a list of updated META (timestamps, not changedData)
		//	GLOBAL METADATA
		public IEnumerable<PlayerGroupMetaDataItem> GetGlobalMetaDataItems()
		{
			// Returns a snapshot list, so callers may change the dictionary while they hold the
			// result.
			var items = new List<PlayerGroupMetaDataItem>();
			foreach (var pair in this.mGlobalMetadata)
			{
				items.Add(new PlayerGroupMetaDataItem(pair.Key, pair.Value.Data, pair.Value.ChangedSinceLastUpdateSent || pair.Value.ChangedSinceLastUpdateReceived, pair.Value.LastUpdateDateTimeUTC));
			}
			return items;
		}

		public string GlobalMetaDataItemsToString()
		{
			var builder = new StringBuilder();
			foreach (var pair in this.mGlobalMetadata)
			{
				builder.AppendLine($"{pair.Key} = {pair.Value.Data}");
			}
			return builder.ToString();
		}

		//	NOTE: Set is atomic per key, not value
		public void SetGlobalStringData(string key, string data)
		{
			// The indexer throws KeyNotFoundException for a key that was never seeded. Setters
			// only change existing keys and never add new ones.
			var info = this.mGlobalMetadata[key];
			info.Data = data;
			// This flag is what makes PayloadSendHelper send at all. The timestamp is local UTC
			// and is later compared with remote timestamps.
			info.ChangedSinceLastUpdateSent = true;
			info.LastUpdateDateTimeUTC = DateTime.UtcNow;
		}

		/// <summary>
		/// Data that is not a string, such as an encoded struct, also yields defaultValue. A
		/// missing key still throws.
		/// </summary>
		public string GetGlobalStringData(string key, string defaultValue) => this.mGlobalMetadata[key].Data as string ?? defaultValue;
		/// <summary>
		/// Values are stored as text. For example, true is stored as "True", which bool.TryParse
		/// reads back. Text that cannot be parsed gives the default value.
		/// </summary>
		public void SetGlobalBoolData(string key, bool value) => this.SetGlobalStringData(key, value.ToString());
		public bool GetGlobalBoolData(string key, bool defaultValue) => bool.TryParse(this.GetGlobalStringData(key, null), out var output) ? output : defaultValue;
		public void SetGlobalIntData(string key, int value) => this.SetGlobalStringData(key, value.ToString());
		/// <summary>
		/// Parsing failure, for example "abc" or a value above int.MaxValue, gives defaultData
		/// rather than throwing.
		/// </summary>
		public int GetGlobalIntData(string key, int defaultData) => int.TryParse(this.GetGlobalStringData(key, null), out var output) ? output : defaultData;
		public void SetGlobalUInt64Data(string key, ulong value) => this.SetGlobalStringData(key, value.ToString());
		public ulong GetGlobalUInt64Data(string key, ulong defaultData) => ulong.TryParse(this.GetGlobalStringData(key, null), out var output) ? output : defaultData;

		//	Convert user data: enums to string
		public void SetGlobalEnumData<TEnum>(string key, TEnum value)
			where TEnum : struct, IConvertible, IFormattable, IComparable
			=> this.SetGlobalStringData(key, value.ToString());

		//	Convert user data: string to enums
		public TEnum GetGlobalEnumData<TEnum>(string key, TEnum defaultValue)
			where TEnum : struct, IConvertible, IFormattable, IComparable
			=> Enum.TryParse(this.GetGlobalStringData(key, null), out TEnum output) ? output : defaultValue;

		//	Structs need to be handled differently because all values must be serialized and deserialized!
		public void SetGlobalDataStruct<T>(string key, T value)
			=> this.mGlobalMetadata[key].EncodeSerializableIntoData(value);
		/// <summary>
		/// Goes through the tracker's own serialization, so it must read back the same T that
		/// SetGlobalDataStruct wrote.
		/// </summary>
		public T GetGlobalDataStruct<T>(string key, T defaultValue)
			=> this.mGlobalMetadata[key].DecodeSerializableFromData(defaultValue);

		private IDictionary<NetworkPlayerID, PlayerGroupMetaDataPerPlayerInfo> GetPlayerMetaDataItems()
			=> this.mPerPlayerMetaData;

		public string PlayerMetaDataItemsToString()
		{
			var builder = new StringBuilder();
			foreach (var playerPair in this.mPerPlayerMetaData)
			{
				builder.AppendLine($"PLAYER - {playerPair.Key}");

				var data = playerPair.Value.Data;
				foreach (var dataPair in data)
				{
					builder.AppendLine($"{dataPair.Key} = {dataPair.Value.Data}");
				}
			}
			return builder.ToString();
		}

		//	NOTE: Returns collection of changed items, as a timestamp comparison and not as logically changedData
		//	NOTE: Called last on a time interval (outgoing packets), with all other processing having been done already!
		public IEnumerable<PlayerGroupMetaDataItem> GetPlayerMetaDataItems(NetworkPlayerID playerID)
		{
			// Returns null, not an empty list, for an unknown player. Callers must check for null.
			if (this.mPerPlayerMetaData.TryGetValue(playerID, out var info))
			{
				var items = new List<PlayerGroupMetaDataItem>();
				foreach (var pair in info.Data)
				{
					items.Add(new PlayerGroupMetaDataItem(pair.Key, pair.Value.Data, pair.Value.ChangedSinceLastUpdateReceived, pair.Value.LastUpdateDateTimeUTC));
				}
				return items;
			}
			return null;
		}

		//	Local player Data
		public void SetLocalPlayerStringData(string key, string data)
		{
			var tracker = new PlayerGroupMetaDataTrackedState(data);
			// The local player's own data is always kept under kInvalidID, not under
			// LocalPlayerID. Both send paths read it from that key.
			if (this.mPerPlayerMetaData.TryGetValue(NetworkPlayerID.kInvalidID, out var localPlayerInfo))
			{
				// The whole tracker is replaced, so its flags and timestamp come from the new
				// tracker and not from the previous value.
				localPlayerInfo.Data[key] = tracker;
			}
			else
			{
				// On the first local write, the entry is created. It also includes the two
				// entitlement trackers taken from the global metadata, and both must already exist
				// there or the indexer throws.
				this.mPerPlayerMetaData.Add(NetworkPlayerID.kInvalidID, new PlayerGroupMetaDataPerPlayerInfo(
					new Dictionary<string, PlayerGroupMetaDataTrackedState> {
						{key, tracker },
						{ Implementation.OpenSLGOnlineEntitlementKey, this.mGlobalMetadata[Implementation.OpenSLGOnlineEntitlementKey]},
						{ Implementation.LegacyOpenSLGOnlineSubscriberLevelKey, this.mGlobalMetadata[Implementation.LegacyOpenSLGOnlineSubscriberLevelKey]}
					},
					this.LocalPlayerID,
					tracker.LastUpdateDateTimeUTC));
			}
		}
		/// <summary>
		/// Throws if either the player or the key is missing. A null tracker or non-string data
		/// gives defaultData.
		/// </summary>
		public string GetPlayerStringData(NetworkPlayerID playerID, string key, string defaultData)
			=> this.mPerPlayerMetaData[playerID].Data[key]?.Data as string ?? defaultData;

		public void SetLocalPlayerBoolData(string key, bool value) => this.SetLocalPlayerStringData(key, value.ToString());
		public bool GetPlayerBoolData(NetworkPlayerID playerID, string key, bool defaultValue) => bool.TryParse(this.GetPlayerStringData(playerID, key, null), out var output) ? output : defaultValue;
		public void SetLocalPlayerIntData(string key, int value) => this.SetLocalPlayerStringData(key, value.ToString());
		public int GetPlayerIntData(NetworkPlayerID playerID, string key, int defaultValue) => int.TryParse(this.GetPlayerStringData(playerID, key, null), out var output) ? output : defaultValue;

		/// <summary>
		/// Same keying rules as SetLocalPlayerStringData, but the value is stored in serialized
		/// form. Read it back only through GetPlayerDataStruct.
		/// </summary>
		public void SetLocalPlayerDataStruct<T>(string key, T value)
		{
			var tracker = new PlayerGroupMetaDataTrackedState();
			tracker.EncodeSerializableIntoData(value);
			if (this.mPerPlayerMetaData.TryGetValue(NetworkPlayerID.kInvalidID, out var localPlayerInfo))
			{
				localPlayerInfo.Data[key] = tracker;
			}
			else
			{
				this.mPerPlayerMetaData.Add(NetworkPlayerID.kInvalidID, new PlayerGroupMetaDataPerPlayerInfo(
					new Dictionary<string, PlayerGroupMetaDataTrackedState>()
					{
						{ key, tracker },
						{ Implementation.OpenSLGOnlineEntitlementKey, this.mGlobalMetadata[Implementation.OpenSLGOnlineEntitlementKey]},
						{ Implementation.LegacyOpenSLGOnlineSubscriberLevelKey, this.mGlobalMetadata[Implementation.LegacyOpenSLGOnlineSubscriberLevelKey]}
					},
					this.LocalPlayerID,
					DateTime.UtcNow));
			}
		}
		public T GetPlayerDataStruct<T>(NetworkPlayerID playerID, string key, T defaultValue) => this.mPerPlayerMetaData[playerID].Data[key].DecodeSerializableFromData(defaultValue);

		#region Event Handlers

		protected override void OnGroupEnter(GroupEnterEvent e)
		{
			base.OnGroupEnter(e);

			//	Update per player meta data to include all existing players, to ensure everyone has meta data
			foreach (var playerID in this.GetPlayerIDs())
			{
				// Dictionary.Add throws if an ID is already tracked, so this relies on the
				// dictionary holding none of the group's IDs on entry.
				this.mPerPlayerMetaData.Add(playerID, new PlayerGroupMetaDataPerPlayerInfo(playerID, DateTime.UtcNow));
			}
		}

		//	Global Data Update
		protected void OnGlobalDataUpdate(GlobalDataUpdateEvent e) => this.InvokeOnGlobalDataUpdate();

		//	PlayerData Update
		protected void OnPlayerDataUpdate(PlayerDataUpdateEvent e) => this.InvokeOnPlayerDataUpdate(e.PlayerID);

		/// <summary>
		/// Applies an incoming payload. Global items overwrite local values without any timestamp
		/// check. Per-player items are merged key by key into the existing entry.
		/// </summary>
		protected void OnRemoteDataPayload(RemoteMetaDataPayloadEvent e)
		{
			//	GLOBAL: Update the Local tracked global meta data
			foreach (var remoteItem in e.GlobalMetaData)
			{
				//	AS this global data could have been sent at a later point after its last update, its timestamp was checked for it to be included in the payload
				//	therefore a global data update is assumed here

				if (this.mGlobalMetadata.ContainsKey(remoteItem.Key) == false)
				{
					var desc = $"{remoteItem.Key} = {remoteItem.Data}";
					throw new KeyNotFoundException($"{desc} ({remoteItem.Changed}/{remoteItem.LastUpdatedDateTime}) Not found in Global MetaData! Count = {this.mGlobalMetadata.Count}");
				}

				var localGlobalMetaData = this.mGlobalMetadata[remoteItem.Key];
				localGlobalMetaData.Data = remoteItem.Data;
				localGlobalMetaData.ChangedSinceLastUpdateReceived = remoteItem.Changed;
				localGlobalMetaData.LastUpdateDateTimeUTC = remoteItem.LastUpdatedDateTime;

				this.mGlobalMetaDataChangedThisUpdate = true;
			}

			//	PER-PLAYER: Update the local tracked player meta data
			foreach (var remoteItem in e.RemotePlayerMetaData)
			{
				if (this.mPerPlayerMetaData.TryGetValue(remoteItem.Key, out var remotePlayerInfo) == true)
				{
					//Player ID should not be invalid!
					System.Diagnostics.Debug.Assert(
						remoteItem.Key != NetworkPlayerID.kInvalidID,
						"Send a meta data to invalid player id");

					//	NOTE: As this update comes from a remote source, we accept a data update if it's newer than the one we last recorded
					if (remotePlayerInfo.LastMetaDataUpdateDateTimeUTC < remoteItem.Value.LastMetaDataUpdateDateTimeUTC)
					{
						var localPlayerInfo = this.mPerPlayerMetaData[remoteItem.Key];
						localPlayerInfo.LastMetaDataUpdateDateTimeUTC = remoteItem.Value.LastMetaDataUpdateDateTimeUTC;
						this.mPerPlayerMetaDataChangedThisUpdate.Add(remoteItem.Key);
						foreach (var item in remoteItem.Value.Data)
						{
							// Keys not yet known for this player are created, so remote per-player
							// data can add keys, unlike global data.
							if (localPlayerInfo.Data.TryGetValue(item.Key, out var tracker) == false)
							{
								tracker = new PlayerGroupMetaDataTrackedState();
								localPlayerInfo.Data[item.Key] = tracker;
							}

							tracker.Data = item.Value.Data;
							tracker.Changed = item.Value.Changed;
							tracker.LastUpdateDateTimeUTC = item.Value.LastUpdateDateTimeUTC;
						}
					}
				}
				else
				{
					// A payload for a player this group does not track throws. Any items after it
					// in the payload are left unapplied.
					string dbg = null;
					foreach (var pair in remoteItem.Value.Data)
					{
						dbg += $"{pair.Key} : {pair.Value.Data} : {pair.Value.LastUpdateDateTimeUTC}\n";
					}
					throw new Exception($"KeyNotFoundException: {remoteItem.Key}\nData:\n{dbg}");
				}
			}

			this.mReceivedFirstGlobalMetaDataUpdate = true;
		}

		#endregion
		#region Internal Overrides

		protected override void InternalInitialize()
		{
		}

		protected override void InternalShutdown()
		{
		}

		/// <summary>
		/// Clears both the internal collection events and the public events, which drops every
		/// registered collection as well.
		/// </summary>
		protected override void InternalClearEventHandlers()
		{
			this.MetaDataCollectionHostMigrate = null;
			this.MetaDataCollectionGlobalDataUpdate = null;
			this.MetaDataCollectionPlayerJoin = null;
			this.MetaDataCollectionPlayerLeave = null;
			this.MetaDataCollectionPlayerDataUpdate = null;

			this.GlobalMetaDataUpdate = null;
			this.PlayerMetaDataUpdate = null;
		}

		// OVERRIDDABLE
		protected override void InternalAddPlayerIDToGroup(NetworkPlayerID playerID)
			=> this.mPerPlayerMetaData.Add(playerID, new PlayerGroupMetaDataPerPlayerInfo(playerID, DateTime.UtcNow));

		protected override void InternalRemovePlayerIDFromGroup(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
			=> this.mPerPlayerMetaData.Remove(playerID);

		/// <summary>		
		///		Broadcasts and Updates...
		/// </summary>
		protected override void InvokeOnHostMigrate(NetworkPlayerID previousHostID, NetworkPlayerID newHostID)
			=> this.MetaDataCollectionHostMigrate?.Invoke(new HostMigrationEvent(this, previousHostID, newHostID));

		protected void InvokeOnGlobalDataUpdate()
			=> this.MetaDataCollectionGlobalDataUpdate?.Invoke(new GlobalDataUpdateEvent(this));

		protected override void InvokeOnPlayerJoin(NetworkPlayerID playerID)
			=> this.MetaDataCollectionPlayerJoin?.Invoke(new PlayerJoinEvent(this, playerID, this.IsHost ? this.hostID : playerID));

		protected override void InvokeOnPlayerLeave(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
			=> this.MetaDataCollectionPlayerLeave?.Invoke(new PlayerLeaveEvent(this, playerID, reason, this.IsHost ? this.hostID : playerID));

		protected void InvokeOnPlayerDataUpdate(NetworkPlayerID playerID)
			=> this.MetaDataCollectionPlayerDataUpdate?.Invoke(new PlayerDataUpdateEvent(this, playerID));

		// **********************************************************
		// *						Base Messages					*
		// **********************************************************

		/// <summary>
		/// Simply sends the Cached Global Meta Data
		/// </summary>
		/// <param name="sendType"></param>
		/// <param name="receipients"></param>
		protected void SendGlobalMetaDataToSpecifiedClients(PlayerGroupMetaDataSendType sendType, List<NetworkPlayerID> receipients)
		{
			this.PayloadSendHelper(this.mGlobalMetadata,
				PlayerGroupMetaDataType.GlobalMetaDataOnly,
				sendType,
				receipients);
		}

		//	NOTE: Exposed for changes to Local Player info
		protected void SendLocalPlayerMetaDataToHost(PlayerGroupMetaDataSendType sendType)
		{
			this.InternalPropagateLocalPlayerData(sendType);
		}

		//	NOTE: Loops through specified items to send
		//		ALSO only sends changed items
		private void PayloadSendHelper(
			Dictionary<string, PlayerGroupMetaDataTrackedState> data,
			PlayerGroupMetaDataType type,
			PlayerGroupMetaDataSendType sendType,
			List<NetworkPlayerID> receipients)
		{
			// Avoid sending empty stuff
			bool needToSend = false;
			foreach (var item in data)
			{
				if (item.Value.ChangedSinceLastUpdateSent)
				{
					needToSend = true;
					break;
				}
			}
			if (!needToSend)
			{
				return;
			}

			// Every global item is included in the message, changed or not.
			var payload = this.CreateMetaDataBaseMesage(type, this.GroupID);
			var metaData = this.GetGlobalMetaDataItems();
			foreach (var item in metaData)
				payload.GlobalMetaData.Add(item);

			//	PER-PLAYER META DATA
			//	Payload this DIRECTLY into specified receipients, instead!
			//	NOTE: This avoids duplicate messages, by having a global payload while simultaneously
			//		containing the subdata within this for specific clients
			//	Local Players and Invalid player IDs will be ignored, as the local player should already
			//	know their information (REGARDLESS!), and so there is no need to send the info BACK!
			//	NOTE: Forcing meta data payloads through to host potentially resulted in the loss of meta data
			//		due to the fact that Valid PlayerIDs is expected at the Host, and all incoming ids are locally validated
			//		Mitigation: This way, the data always gets through, but just to the host
			if (sendType == PlayerGroupMetaDataSendType.SendToHost)
			{
				this.mPerPlayerMetaData.TryGetValue(NetworkPlayerID.kInvalidID, out var info);
				var items = info?.GetDataItems();
				if (items != null)
				{
					foreach (var item in items)
						payload.RemotePlayerMetaData.Add(item);
				}
			}
			else
			{
				foreach (var pair in this.GetPlayerMetaDataItems())
				{
					// These entries are skipped because the receiver either cannot accept an
					// invalid ID or already owns its own data.
					if (pair.Key == NetworkPlayerID.kInvalidID || pair.Key.IsLocalPlayer() == true)
					{
						continue;
					}

					payload.RemotePlayerMetaData.Add(pair.Key, pair.Value);
				}
			}

			//	Set Receipients and send
			payload.Receipients.AddRange(receipients);
			this.SendMessage(payload);

			//	UPDATE: This change will go through both cases of AllClients!
			foreach (var tracker in this.mGlobalMetadata.Values)
			{
				tracker.ChangedSinceLastUpdateSent = false;
			}

			//	PLAYER		
			foreach (var pair in this.mPerPlayerMetaData)
			{
				foreach (var kvp in pair.Value.Data)
				{
					kvp.Value.ChangedSinceLastUpdateSent = false;
				}
			}
		}

		protected abstract PlayerGroupMetaDataMessageBase CreateMetaDataBaseMesage(PlayerGroupMetaDataType type, ulong destinationGroupID);

		/// <summary>
		/// The host broadcasts the local entry to every group ID, while a client sends it only to
		/// the host. Nothing is sent when no local data has been set yet.
		/// </summary>
		private void InternalPropagateLocalPlayerData(PlayerGroupMetaDataSendType sendType)
		{
			//	Host only?
			if (this.IsHost)
			{
				//	local player data --> broadcast to all participants
				if (this.mPerPlayerMetaData.TryGetValue(NetworkPlayerID.kInvalidID, out var info) == true)
				{
					var data = info.GetDataItems();
					var payload = this.CreateMetaDataBaseMesage(PlayerGroupMetaDataType.PlayerMetaDataOnly, this.GroupID);
					foreach (var item in data)
						payload.RemotePlayerMetaData.Add(item);

					// On a host send of type SendToHost, the global items are added too. This way
					// the message the host sends to itself also carries the current global values.
					if (sendType == PlayerGroupMetaDataSendType.SendToHost)
					{
						//	Hack: For loopback, make sure message gets freshest data
						var globaldata = this.GetGlobalMetaDataItems();
						foreach (var item in globaldata)
						{
							payload.GlobalMetaData.Add(item);
						}
					}

					//	Set Receipients and send
					payload.Receipients.AddRange(this.GetPlayerIDs());
					this.SendMessage(payload);
				}
			}
			else
			{
				//	Host host will take care of that!
				if (this.mPerPlayerMetaData.TryGetValue(NetworkPlayerID.kInvalidID, out var info) == true)
				{
					var data = info.GetDataItems();
					var payload = this.CreateMetaDataBaseMesage(PlayerGroupMetaDataType.PlayerMetaDataOnly, this.GroupID);
					foreach (var item in data)
						payload.RemotePlayerMetaData.Add(item);

					payload.Receipients.Add(this.hostID);
					this.SendMessage(payload);
				}
			}

			//	PER-PLAYER - Only sends what has changed
			//	NOTE: Statistically speaking, local player is not going to be the sole proprietor of a meta data change, most likely
			//		values will be set at the start of an online transaction involving the simulation (between both players, of course), therefore
			//		this chunky data implementation will not likely be a problem, as it would be sending this information either way
			this.mPerPlayerMetaData.TryGetValue(NetworkPlayerID.kInvalidID, out var localPlayerInfo);
			var items = localPlayerInfo?.Data;
			if ((items != null) && (items.Values.Any(tracker => tracker.ChangedSinceLastUpdateSent) == true))
			{
				foreach (var tracker in localPlayerInfo.Data.Values)
				{
					tracker.ChangedSinceLastUpdateSent = false;
				}
			}
		}

		/// <summary>
		/// Listeners are invoked before the Received flags are cleared, so during the callback they
		/// can still read which items changed. If the order is swapped, every item reads as
		/// unchanged.
		/// </summary>
		private void ProcessDataUpdates()
		{
			//	NOTE: See design issues of how easy it was to call on update events twice
			//	(effects confusions for systems to parse what has changed)
			//	Update GLOBAL listeners only once per packet
			if (this.mGlobalMetaDataChangedThisUpdate)
			{
				this.InvokeOnGlobalDataUpdate();
			}

			//	Update PLAYER listeners only once per player, per packet
			foreach (var playerID in this.mPerPlayerMetaDataChangedThisUpdate)
			{
				this.InvokeOnPlayerDataUpdate(playerID);
			}

			//	Reset update changed tracking, for next time...
			this.mGlobalMetaDataChangedThisUpdate = false;
			this.mPerPlayerMetaDataChangedThisUpdate = new List<NetworkPlayerID>();

			//	Now reset the 'Changed' state now that updates have processed
			foreach (var kvp in this.mGlobalMetadata)
			{
				kvp.Value.ChangedSinceLastUpdateReceived = false;
			}
			foreach (var kvp in this.mPerPlayerMetaData)
			{
				foreach (var describedPlayerGmd in kvp.Value.Data)
				{
					describedPlayerGmd.Value.ChangedSinceLastUpdateReceived = false;
				}
			}
		}

		#endregion
	}
}
