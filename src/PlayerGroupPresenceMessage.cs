/*
 * Carries a player's presence change within a group, plus an optional list of member IDs,
 * serialized after the fields of the group message base. Instances to be read come from
 * ConstructMessage with invalid IDs and Unknown status, and Read then overwrites them from the
 * stream. Write and Read keep the same field order.
 */
namespace Carbon.Network
{
    using Carbon.Core.IO.Streams;
    using Carbon.Core;
    using System;
    using System.Collections.Concurrent;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO.Compression;
    using System.Runtime.CompilerServices;

    public class PlayerGroupPresenceMessage : PlayerGroupMessageBase
    {
        /// <summary>
        /// Stored on the wire as one byte, so all four values fit.
        /// </summary>
        public enum PresenceStatus : int
        {
            Unknown,
            Join,
            Active,
            Leave,
        }

        private NetworkPlayerID                       mPlayerID;
        private PlayerGroupPresenceMessage.PresenceStatus mStatus;

        public override MessageType UniqueType
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return MessageType.PlayerGroupPresence;
            }
        }

        public NetworkPlayerID PlayerID
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.mPlayerID;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                this.mPlayerID = value;
            }
        }

        public PlayerGroupPresenceMessage.PresenceStatus Status
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                return this.mStatus;
            }
            [MethodImpl(MethodImplOptions.NoInlining)]
            private set
            {
                this.mStatus = value;
            }
        }

        /// <summary>
        /// Null and empty both go out as a count of 0, and a count of 0 reads back without creating
        /// a list, so a freshly constructed instance keeps null.
        /// </summary>
        public List<NetworkPlayerID> GroupMembers = null;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public PlayerGroupPresenceMessage(NetworkPlayerID playerID, PlayerGroupPresenceMessage.PresenceStatus status, ulong groupID)
            : base(groupID)
        {
            this.mPlayerID = playerID;
            this.mStatus = status;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static Message ConstructMessage(BinaryStreamReader reader)
        {
            // The reader is not used here; Read replaces the placeholder values afterwards.
            return new PlayerGroupPresenceMessage(NetworkPlayerID.kInvalidID, PresenceStatus.Unknown, PlayerGroupBase.kInvalidID);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Write(BinaryStreamWriter writer)
        {
            base.Write(writer);

            writer.WritePlayerID(this.mPlayerID);
            writer.Write((byte)this.mStatus);

            if(this.GroupMembers == null)
            {
                // The literal 0 is an int, so it goes through the same overload as the Count
                // written below, matching Read's ReadInt32.
                writer.Write(0);
                return;
            }

            // Example: two members write a count of 2 followed by two player IDs.
            writer.Write(this.GroupMembers.Count);
            foreach(NetworkPlayerID memberID in this.GroupMembers)
            {
                writer.WritePlayerID(memberID);
            }
            return;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Read(BinaryStreamReader reader)
        {
            base.Read(reader);

            this.mPlayerID = reader.ReadPlayerID();
            this.mStatus = (PlayerGroupPresenceMessage.PresenceStatus)reader.ReadByte();

            int numMembers = reader.ReadInt32();
            // A zero or negative count reads no IDs and leaves GroupMembers as it was.
            if(numMembers > 0)
            {
                this.GroupMembers = new List<NetworkPlayerID>();
                for(int member = 0;
                    member < numMembers;
                    member++)
                {
                    NetworkPlayerID memberID = reader.ReadPlayerID();
                    this.GroupMembers.Add(memberID);
                }
            }
            return;
        }
    }
}
