using Carbon.Core;
using Carbon.Core.IO;
using Carbon.Core.IO.Streams;
using System;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Carbon.Network
{
    internal static class SocketExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CarbonExtDisableICMPUnreachableException(this Socket sock)
        {
            const int SIO_UDP_CONNRESET = -1744830452;

            byte[] byteTrue = BitConverter.GetBytes(true);
            sock.IOControl(SIO_UDP_CONNRESET, byteTrue, null);
        }
    }
}
