/*
 * Interface for a packet simulation layer: SimulateSend and SimulateReceive take a buffer and its
 * used size, and released packets are reported through OnSimulatedSend and OnSimulatedRecv.
 */
namespace Carbon.Network
{
	public delegate void SimulatedNetworkPacketReleasedDelegate(IEndpoint dst, byte[] msg, int msgSize);

	public interface IOSIModelSimulation
	{
		bool				SimulateSend(IEndpoint dst, byte[] msg, int msgSize);

		bool				SimulateReceive(IEndpoint src, byte[] msg, int msgSize);

		event SimulatedNetworkPacketReleasedDelegate			OnSimulatedSend;
		event SimulatedNetworkPacketReleasedDelegate			OnSimulatedRecv;

		void				Send();
		void				Receive();
		void				Flush();
	}
}
