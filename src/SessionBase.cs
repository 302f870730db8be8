/*
 * Session layer over a player group. It tracks the session state (pre-game, in-session, in-game,
 * not connected), checks remote members' latency and silence on every update, and handles boot and
 * kick-vote lobby messages. Update feeds each remote member into QoSUpdate, reports disconnects,
 * and drops pending members that stay silent past the reconnect timeout. Tick clears the
 * disconnect flag and the unreachable list that Update and readers share. StartGame records how
 * many members were present so that ExitGame can reset them afterwards. InternalInitialize must
 * run before the rest, because it creates the lists they use.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Carbon.Core;

namespace Carbon.Network
{
    public abstract class SessionBase : PlayerGroupBase, ISession
    {
        public int NumStartingPlayers
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return mNumPlayersAtStart;
            }
        }

        public bool AllPlayersConnected
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return !mDisconnectDetected;
            }
        }
        
        /// <summary>
        /// Set by Update when a disconnect is detected and cleared by Tick, so AllPlayersConnected
        /// covers the span since the last Tick.
        /// </summary>
        private bool mDisconnectDetected;
        private List<NetworkPlayerID> mUnreachablePlayers;
        public IEnumerable<NetworkPlayerID> UnreachablePlayers
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return mUnreachablePlayers;
            }
        }

        protected List<NetworkPlayerID> mUnconnectedPlayers;
        /// <summary>
        /// Players added on join whose QoS handshake has started; Update reports Success for them
        /// while they keep communicating.
        /// </summary>
        protected List<NetworkPlayerID> mPendingQoS;
        protected List<NetworkPlayerID> mObserverPlayers;

        public override string GroupType
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                return "Session";
            }
        }

        public event SessionGameMessageHandler GameMessageReceived = (playerID, msg) => { };

        /// <summary>
        /// Stays 0 until StartGame runs; ExitGame uses it to bound its walk.
        /// </summary>
        private int mNumPlayersAtStart;

        /// <summary>
        /// The largest GetLatencyMS over members other than the local player. It is 0 when there
        /// are none or none is positive; latencies of 80 and 140 give 140.
        /// </summary>
        public long WorstCaseLatencyMS
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                long worstCaseLatencyMS = 0;
                foreach (var member in mMembers)
                {
                    if (member.ID == LocalPlayerID)
                    {
                        continue;
                    }

                    long latencyMS = GetLatencyMS(member.ID);
                    if (latencyMS > worstCaseLatencyMS)
                    {
                        worstCaseLatencyMS = latencyMS;
                    }
                }

                return worstCaseLatencyMS;
            }
        }

        /// <summary>
        /// The state moves to PreGame only when the base call succeeds; on failure it is left
        /// unchanged.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool CreateGroup(int memberLimit)
        {
            if (!base.CreateGroup(memberLimit))
            {
                return false;
            }

            GroupState = SessionState.PreGame;

            return true;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool JoinGroup(ulong groupID)
        {
            if (!base.JoinGroup(groupID))
            {
                return false;
            }

            GroupState = SessionState.PreGame;

            return true;
        }

        /// <summary>
        /// NotConnected is set after the base call, whatever the reason.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void LeaveGroup(PlayerGroupLeaveReason reason)
        {
            base.LeaveGroup(reason);

            GroupState = SessionState.NotConnected;
        }

        /// <summary>
        /// A player who is not a member gets nothing, and no error is raised.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void SendChatToPlayer(NetworkPlayerID playerID, PlayerChatType chatType, string chatText)
        {
            if (!GetMemberIDs().Contains(playerID))
            {
                return;
            }

            base.SendChatToPlayer(playerID, chatType, chatText);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void SendChatToAllPlayers(PlayerChatType chatType, string chatText)
        {
            base.SendChatToAllPlayers(chatType, chatText);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void RemovePlayer(NetworkPlayerID playerID, PlayerGroupLeaveReason reason)
        {
            base.RemovePlayer(playerID, reason, true);
        }

        /// <summary>
        /// A repeat call while in game returns at once, so the starting count is not taken again.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void StartGame()
        {
            if (GroupState == SessionState.InGame)
            {
                return;
            }

            GroupState = SessionState.InGame;

            // ExitGame walks at most this many leading entries of mMembers, so members added after
            // the start are not visited there.
            mNumPlayersAtStart = GetMemberCount();
        }

        /// <summary>
        /// Moves back to InSession and walks the members counted at the start, last to first.
        /// Walking backwards keeps the lower indices valid if OnPlayerLeaveSession takes an entry
        /// out of mMembers. The Min covers a list that has shrunk since StartGame: with 5 members
        /// at the start and 3 now, indices 2 down to 0 are visited.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void ExitGame()
        {
            GroupState = SessionState.InSession;

           
            // All players that joined mid-game should be removed from the group because they haven't been in session long enough
            // to count as a player in the game
            for (int index = Math.Min(mNumPlayersAtStart, GetMemberCount()) - 1; index >= 0; --index)
            {
                var player = mMembers[index];
                // A member that never joined the session, or is stalled waiting to reconnect,
                // leaves. The others stay, with both flags cleared for the next game.
                if(!player.HasJoinedSession)
                {
                    OnPlayerLeaveSession(player.ID);
                }

                else if(player.DisconnectStallingForReconnect)
                {
                    OnPlayerLeaveSession(player.ID);
                }

                else
                {
                    player.HasJoinedSession = false;
                    player.DisconnectStallingForReconnect = false;
                }
            }
        }

        /// <summary>
        /// Uses the list created in InternalInitialize, so it must not run before initialization.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void Tick()
        {
            mDisconnectDetected = false;
            mUnreachablePlayers.Clear();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Update()
        {
            base.Update();

            // In game with no remote member connected, the group is left with Disconnect, and the
            // member checks are skipped for this update.
            if(GroupState == SessionState.InGame && AreAllRemotePlayersDisconnected())
            {
                LeaveGroup(PlayerGroupLeaveReason.Disconnect);
                return;
            }

            // Iterates a copy of the members, so the loop is not disturbed if a call below changes
            // mMembers.
            foreach (var member in mMembers.ToList())
            {
                var memberID = member.ID;
                if (memberID == LocalPlayerID)
                {
                    continue;
                }

                long latencyMS = GetLatencyMS(memberID);

                var timeSinceLastCommunication = member.TimeSinceLastCommunication;

                // Only in session does high latency fail a member. Above the cutoff it gets a QoS
                // failure, and its silence check is skipped for this update.
                if(GroupState == SessionState.InSession)
                {
                    if (latencyMS > SessionSettings.QualityOfService.CUTOFF_LATENCY_MS)
                    {
                        QoSUpdate(memberID, QoSState.Failure);
                        continue;
                    }
                }

                // A disconnect is reported only if the member is still marked connected.
                if (timeSinceLastCommunication.TotalMilliseconds > mMemberTimeoutTimeMS*1000)
                {
                    // Detected a disconnect from a member 
                    if (member.Connected)
                    {
                        mDisconnectDetected = true;
                        OnPlayerDisconnected(memberID);
                    }

                    // A silent member that has joined the session is kept. A member still pending
                    // join is removed once its time since the last reconnect reaches the pending
                    // timeout.
                    if(member.HasJoinedSession)
                    {
                        continue;
                    }

                    // Allow players to connect to pregame sessions until timeout reached
                    if(member.TimeSinceLastReconnect.TotalMilliseconds >= SessionSettings.PendingPlayerReconnectTimeoutMS)
                    {
                        OnPlayerLeaveSession(memberID);
                    }
                }
                
                else
                {
                    // Membership in mPendingQoS takes precedence over the member's own state;
                    // other members pass member.State on.
                    if (mPendingQoS.Contains(memberID))
                    {
                        QoSUpdate(memberID, QoSState.Success);
                        continue;
                    }

                    QoSUpdate(memberID, member.State);
                }
            }
        }

        /// <summary>
        /// Returns false at the first connected remote member. Otherwise it compares the
        /// disconnected count with members.Length - 1, counting the local player as one entry. With
        /// the local player and two disconnected members, 2 == 3 - 1 gives true. With the local
        /// player alone, 0 == 0 also gives true.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected bool AreAllRemotePlayersDisconnected()
        {
            int numDisconnected = 0;

            
            var members = GetMembers();
            foreach(var member in members)
            {
                if(member.ID == LocalPlayerID)
                {
                    continue;
                }

                if(!member.Connected)
                {
                    numDisconnected++;
                    continue;
                }

                return false;
            }

            if(numDisconnected == members.Length - 1)
            {
                // All our players left and we're in game. 
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Skips players rejected by ShouldSendGameMessageToPlayer and returns true whatever the
        /// per-player sends return.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SendGameMessageToAllPlayers(SessionGameMessageBase msg)
        {
            foreach (var member in mMembers)
            {
                if (ShouldSendGameMessageToPlayer(member.ID))
                {
                    SendGameMessageToPlayer(member.ID, msg);
                }
            }

            return true;
        }

        /// <summary>
        /// Returns true only when the player passes the filter and a member with that ID exists.
        /// The message is packed before the member lookup and sent reliable and ordered.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool SendGameMessageToPlayer(NetworkPlayerID playerID, SessionGameMessageBase msg)
        {
            if (ShouldSendGameMessageToPlayer(playerID))
            {
                var bytes = msg.Pack();

                var member = mMembers.Where(t => t.ID == playerID).FirstOrDefault();
                if (member != null)
                {
                    member.Send(bytes, TransportLayerSendFlags.ReliableOrdered);

                    return true;
                }
            }

            return false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnLobbyMessageReceive(NetworkPlayerID playerID, Message message)
        {
            // Boot messages go on to the base handler after being handled or refused; kick votes
            // return early and never reach it.
            switch (message.Type)
            {
                case BootMessage.MESSAGE_TYPE:
                    var bootMessage = message as BootMessage;
                    // A boot for connection failure needs no host check, and the sender itself is
                    // the player booted. For any other reason the sender must be a member and the
                    // session host, or the boot is ignored.
                    if (bootMessage.Reason != PlayerGroupLeaveReason.ConnectionFailure)
                    {
                        // Only the session host may boot other players
                        var sender = mMembers.Where(t => t.ID == playerID).FirstOrDefault();
                        if (sender == null || !sender.IsSessionHost)
                        {
                            break;
                        }
                    }
                    var memberID = bootMessage.Reason == PlayerGroupLeaveReason.ConnectionFailure ? playerID : bootMessage.Target;

                    var playerToBoot = mMembers.Where(t => t.ID == memberID).FirstOrDefault();
                    if (playerToBoot != null)
                    {
                        // Booting the host does not remove it here; it only triggers a host
                        // election.
                        if (playerToBoot.IsSessionHost)
                        {
                            // Remove the session host and force reelection
                            CheckForSessionHostElection();
                        }
                        else
                        {
                            // Session host boots the player
                            RemovePlayer(playerToBoot, bootMessage.Reason, true);
                        }
                    }
                    break;
                // Stores the sender's vote on the target, true to kick and false when withdrawn,
                // and then dispatches a SessionKickVoteEvent. A target that is not a member drops
                // the message.
                case SessionKickVoteMessage.MESSAGE_TYPE:
                    var kickVoteMessage = message as SessionKickVoteMessage;
                    var banishedMember = mMembers.Where(t => t.ID == kickVoteMessage.VotedPlayer).FirstOrDefault();
                    if (banishedMember == null)
                    {
                        return;
                    }
                    var e = new SessionKickVoteEvent();
                    e.Player = banishedMember;
                    e.PlayerVotingID = kickVoteMessage.GetSenderID();
                    if (kickVoteMessage.WithdrawVote)
                    {
                        banishedMember.KickVotes[e.PlayerVotingID] = false;
                    }
                    else
                    {
                        banishedMember.KickVotes[e.PlayerVotingID] = true;
                    }
                    mLobbyEventDispatcher.DispatchEvent(e);
                    return;
                default:
                    break;
            }

            base.OnLobbyMessageReceive(playerID, message);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnLobbyPlayerLeft(NetworkPlayerID playerID)
        {
            var playerToRemove = mMembers.Where(t => t.ID == playerID).FirstOrDefault();
            if (playerToRemove != null)
            {
                if (playerToRemove.IsSessionHost)
                {
                    // Handle reelection
                    RemovePlayer(playerToRemove, PlayerGroupLeaveReason.HostExited, false);
                    CheckForSessionHostElection();
                }
                else
                {
                    // Player is not session host. Has left lobby for their own reasons
                    RemovePlayer(playerToRemove, PlayerGroupLeaveReason.Unknown, true);
                }
            }
        }

        /// <summary>
        /// After the base handles the join, a member with the new ID is marked as not joined and
        /// not stalling, added to mPendingQoS and sent into the QoS handshake. A join with no
        /// matching member changes nothing here.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void OnPlayerJoin(PlayerJoinEvent e)
        {
            base.OnPlayerJoin(e);

            var newMember = mMembers.Where(t => t.ID == e.ID).FirstOrDefault();
            if (newMember != null)
            {
                newMember.HasJoinedSession = false;

                mPendingQoS.Add(e.ID);
                QoSInitiateHandshake(e.ID);

                newMember.DisconnectStallingForReconnect = false;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void OnSessionKickVote(SessionKickVoteEvent e)
        {
            if (!e.Player.KickVotes.ContainsKey(e.PlayerVotingID))
            {
                e.Player.KickVotes.Add(e.PlayerVotingID, false);
            }

            e.Player.KickVotes[e.PlayerVotingID] = true;

            if (!mVoters.ContainsKey(e.PlayerVotingID))
            {
                mVoters.Add(e.PlayerVotingID, e.Player.ID);
            }
            else
            {
                var votedPlayer = (NetworkPlayerID)mVoters[e.PlayerVotingID];
                var votedMember = mMembers.Where(t => t.ID == votedPlayer).FirstOrDefault();
                if (votedMember != null && votedPlayer != e.Player.ID)
                {
                    votedMember.KickVotes[e.PlayerVotingID] = false;
                }
                mVoters[e.PlayerVotingID] = e.Player.ID;
            }
        }

        /// <summary>
        /// Clears the reconnect stall before OnPlayerConnected runs; an ID that is not a member is
        /// ignored.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void SetFullyConnectedToPlayer(NetworkPlayerID player)
        {
            var playerMember = mMembers.Where(t => t.ID == player).FirstOrDefault();
            if (playerMember != null)
            {
                playerMember.DisconnectStallingForReconnect = false;
                OnPlayerConnected(player);
            }
            
        }


        /// <summary>
        /// The base initialization runs first; this then registers the game message handler and
        /// creates the session's lists and counters.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void InternalInitialize()
        {
            base.InternalInitialize();

            mMessageHandlers[MessageTypes.GameMessage] = OnGameMessageReceived;

            mNumPlayersAtStart = 0;
            mUnreachablePlayers = new List<NetworkPlayerID>();
            mUnconnectedPlayers = new List<NetworkPlayerID>();
            mPendingQoS = new List<NetworkPlayerID>();
            mObserverPlayers = new List<NetworkPlayerID>();
            mDisconnectDetected = false;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override void InternalShutdown()
        {
            base.InternalShutdown();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected override IChatMessage CreateChatMessage(PlayerChatType chatType, string chatText, ulong destinationGroupID)
        {
            // The message is addressed by session ID and forced reliable, with the local player as
            // DestinationID.
            var chatMessage = new SessionChatMessage();

            chatMessage.SessionID = destinationGroupID;
            chatMessage.DestinationID = LocalPlayerID;
            chatMessage.ForceReliable = true;

            chatMessage.ChatText = chatText;

            return chatMessage;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        private void InternalJoinHelper()
        {
        }
    }

}
