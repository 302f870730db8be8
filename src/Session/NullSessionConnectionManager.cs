/*
 * ISessionConnectionManager that does no network work. Initialize, Update, Shutdown, the open,
 * disconnect and QoS calls all return at once. Nothing here raises any of the declared events.
 * IsConnected is false for every player, yet SendMessage reports success.
 */
using Carbon.Core;
using Carbon.Core.Collections;
using Carbon.Core.IO.Streams;

namespace Carbon.Network.Session
{
    public class NullSessionConnectionManager : ISessionConnectionManager
    {
        #region ISessionConnectionManager events

        /// <summary>
        /// These events are declared to satisfy the interface only, so subscribers are never
        /// called.
        /// </summary>
        public event SessionConnectionHandler OnConnectionFailed;
        public event SessionConnectionHandler OnConnectionOpened;
        public event SessionConnectionHandler OnConnectionClosed;
        public event SessionConnectionMessageHandler OnMessageReceived;
        public event SessionConnectionQoSProbeHandler OnQoSProbeStarted;
        public event SessionConnectionQoSFinishHandler OnQoSProbeFinished;
        public event SesssionPeerDescriptorChangeHandler OnPeerDescriptorChanged;

        #endregion

        #region ISessionConnectionManager properties

        /// <summary>
        /// A get-only auto-property with no initializer, so it stays 0.
        /// </summary>
        public int HighestLatencyMS { get; }

        /// <summary>
        /// Offline there is no local peer, so there is no descriptor.
        /// </summary>
        public IPeerDescriptor LocalPeerDescriptor => null;

        #endregion

        #region ISessionConnectionManager methods
        /// <summary>
        /// The arguments are discarded and no state is kept, so calling Update or Shutdown before
        /// this changes nothing.
        /// </summary>
        public void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer)
        {
        }

        public void Update()
        {
        }

        public void Shutdown()
        {
        }

        /// <summary>
        /// Offline the descriptor never changes.
        /// </summary>
        public bool EvaluatePeerDescriptor()
        {
            return false;
        }

        public void OpenConnection(NetworkPlayerID playerID, CarbonPeerDescriptor peerDescriptor)
        {
        }

        public void DisconnectFromPlayer(NetworkPlayerID playerID)
        {
        }

        public void DisconnectFromAllPlayers()
        {
        }

        /// <summary>
        /// Every player reads as not connected.
        /// </summary>
        public bool IsConnected(NetworkPlayerID playerID)
        {
            return false;
        }

        public void PerformQoS(NetworkPlayerID player)
        {
        }

        /// <summary>
        /// The message is dropped, but the call reports it as sent.
        /// </summary>
        public bool SendMessage(NetworkPlayerID playerID, Message message)
        {
            return true;
        }

        #endregion ISessionConnectionManager methods
    }
}
