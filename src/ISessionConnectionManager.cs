/*
 * Manages per-player connections for a session. It is initialized with a clock, a message factory
 * and a transport layer, then updated regularly and shut down. Connections are opened to a player
 * ID with a peer descriptor, messages are sent per player, and QoS probes run per player, with
 * results reported as RTT and loss probability through OnQoSProbeFinished.
 */
using Carbon.Core;

namespace Carbon.Network
{
	public delegate void SessionConnectionHandler(NetworkPlayerID playerID);
	public delegate void SessionConnectionMessageHandler(NetworkPlayerID playerID, Message message);
	public delegate void SessionConnectionQoSProbeHandler(NetworkPlayerID playerID);
	public delegate void SessionConnectionQoSFinishHandler(NetworkPlayerID playerID, double rtt, double lossProb);

	public delegate void SesssionPeerDescriptorChangeHandler(IPeerDescriptor peerDescriptor);

	public interface ISessionConnectionManager
	{
		event SessionConnectionHandler OnConnectionFailed;
		event SessionConnectionHandler OnConnectionOpened;
		event SessionConnectionHandler OnConnectionClosed;
		event SessionConnectionMessageHandler OnMessageReceived;
		event SessionConnectionQoSProbeHandler OnQoSProbeStarted;
		event SessionConnectionQoSFinishHandler OnQoSProbeFinished;
		event SesssionPeerDescriptorChangeHandler OnPeerDescriptorChanged;

		IPeerDescriptor LocalPeerDescriptor { get; }

		int HighestLatencyMS { get; }

		void Initialize(IClock clock, NetworkMessageFactory messageFactory, TransportLayerBase transportLayer);
		void Update();
		void Shutdown();

		bool EvaluatePeerDescriptor();

		/// <summary>
		/// OpenConnection takes the concrete CarbonPeerDescriptor, while LocalPeerDescriptor and
		/// the change event use the IPeerDescriptor interface.
		/// </summary>
		void OpenConnection(NetworkPlayerID playerID, CarbonPeerDescriptor peerDescriptor);
		void DisconnectFromPlayer(NetworkPlayerID playerID);
		void DisconnectFromAllPlayers();

		bool IsConnected(NetworkPlayerID playerID);

		void PerformQoS(NetworkPlayerID player);

		bool SendMessage(NetworkPlayerID playerID, Message message);
	}
}
