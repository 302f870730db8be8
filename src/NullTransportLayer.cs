/*
 * Transport that throws data away: sends report success without delivering anything, Flush and
 * Update do nothing, and it has no peer descriptor. It never calls OnDataReceived, so DataReceived
 * subscribers receive nothing, while the player-to-peer map inherited from TransportLayerBase
 * still works as usual.
 */
namespace Carbon.Network
{
    public class NullTransportLayer : TransportLayerBase
    {
        public override IPeerDescriptor PeerDescriptor
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            get
            {
                // Callers that read PeerDescriptor from this transport get null and must handle
                // it.
                return null;
            }
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override bool SendNetworkData(byte[] data, int numBytesToSend, NetworkPlayerID playerID)
        {
            return true; // The transport layer succeeded in sending the data, it was just eaten by the void.
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Flush()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public override void Update()
        {
        }

        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public NullTransportLayer()
        {
        }
    }
}
