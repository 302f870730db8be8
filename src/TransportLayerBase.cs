/*
 * Abstract base for transports that send bytes to players identified by NetworkPlayerID. It keeps
 * a player-to-peer descriptor map shared with subclasses, declares send, flush and update for them
 * to implement, and raises DataReceived when a subclass calls OnDataReceived. Shutdown empties the
 * map.
 */
using System.Collections.Generic;
using Carbon.Core;

namespace Carbon.Network
{
    public abstract class TransportLayerBase
    {
        public delegate void DataReceivedHandler(byte[] data, int numBytesReceived, NetworkPlayerID peer);

        /// <summary>
        /// Raised only through OnDataReceived, so subclasses must call it when bytes arrive.
        /// </summary>
        public event DataReceivedHandler DataReceived;

        public abstract IPeerDescriptor PeerDescriptor { get; }

        /// <summary>
        /// Subclasses read this map directly; keys are unique per player.
        /// </summary>
        protected readonly Dictionary<NetworkPlayerID, IPeerDescriptor> mPlayerToPeerIdentity = new Dictionary<NetworkPlayerID, IPeerDescriptor>();

        #region Public API

        /// <summary>
        /// The base version does nothing, so overrides need not call it.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void Initialize(IClock clock, NetworkMessageFactory messageFactory)
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void Shutdown()
        {
            // An override that skips the base call keeps old player mappings after shutdown.
            mPlayerToPeerIdentity.Clear();
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void AddPlayerPeerIdentity(NetworkPlayerID playerID, IPeerDescriptor peerIdentity)
        {
            // Dictionary.Add throws ArgumentException for a playerID that is already mapped, so
            // remove the old entry before replacing it.
            mPlayerToPeerIdentity.Add(playerID, peerIdentity);
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual IPeerDescriptor GetPeerIdentity(NetworkPlayerID playerID)
        {
            IPeerDescriptor playerPeerIdentity = null;
            // An unregistered player yields null rather than an exception.
            mPlayerToPeerIdentity.TryGetValue(playerID, out playerPeerIdentity);

            return playerPeerIdentity;
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public virtual void RemovePlayerPeerIdentity(NetworkPlayerID playerID)
        {
            // Removing an unknown player does nothing.
            mPlayerToPeerIdentity.Remove(playerID);
        }

        /// <summary>
        /// The result reports whether the transport accepted the data; NullTransportLayer returns
        /// true without delivering anything.
        /// </summary>
        public abstract bool SendNetworkData(byte[] data, int numBytesToSend, NetworkPlayerID peer);

        public abstract void Flush();

        public abstract void Update();


        #endregion

        #region Event Handlers

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        protected virtual void OnDataReceived(byte[] data, int numBytesReceived, NetworkPlayerID peer)
        {
            // With no subscribers the data is silently ignored.
            DataReceived?.Invoke(data, numBytesReceived, peer);
        }

        #endregion Event Handlers
    }
}
