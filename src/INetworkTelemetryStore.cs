/*
 * Collects per-endpoint traffic telemetry: sent, resent and received byte counts, split by
 * reliable or not, plus RTT and loss samples, with an event raised when a datapoint is ready.
 */
namespace Carbon.Network
{
	public interface INetworkTelemetryStore
	{
		event EndpointTelemetryDatapointDelegate						OnEndpointTelemetryDatapointReady;

		void															RecordSend(IPeerDescriptor endpoint, uint bytesSent, bool viaReliableProto);
		void															RecordResend(IPeerDescriptor endpoint, uint bytesResent);
		void															RecordRecv(IPeerDescriptor endpoint, uint bytesReceived, bool viaReliableProto);

		void															RecordRTTDatapoint(IPeerDescriptor endpoint, float RTT);
		void															RecordLossDatapoint(IPeerDescriptor endpoint);
	}
}
