/*
 * Socket helpers for UDP use. One turns off reset reporting of ICMP unreachable replies. The other
 * two wrap ReceiveFrom and SendTo, so a SocketException becomes a returned code instead of
 * propagating.
 */
using Carbon.Core;
using Carbon.Core.IO;
using Carbon.Core.IO.Streams;
using System;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;

namespace Carbon.Network
{
    internal static class SocketExtensions
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void CarbonExtDisableICMPUnreachableException(this Socket sock)
        {
            // The SIO_UDP_CONNRESET control code: passing false stops a later ReceiveFrom from
            // failing with ConnectionReset after an ICMP port unreachable reply to an earlier
            // send.
            const int SIO_UDP_CONNRESET = -1744830452;

            byte[] byteFalse = BitConverter.GetBytes(false);
            sock.IOControl(SIO_UDP_CONNRESET, byteFalse, null);
        }

        /// <summary>
        /// Receives one datagram; returns its size, or -1 with the socket's error in status.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int ReceiveFromGuarded(this Socket sock, byte[] buffer, SocketFlags flags, ref EndPoint remoteEP, out SocketError status)
        {
            try
            {
                status = SocketError.Success;
                // Only SocketException is caught; others, such as ObjectDisposedException, still
                // propagate.
                return sock.ReceiveFrom(buffer, flags, ref remoteEP);
            }
            catch (SocketException e)
            {
                status = e.SocketErrorCode;
                return -1;
            }
        }

        /// <summary>
        /// Sends msgSize bytes of msg; returns 0, or the socket's error code when the send fails.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static int SendToGuarded(this Socket sock, byte[] msg, int msgSize, IPEndPoint dst)
        {
            try
            {
                // Since SocketError.Success is 0, a result of 0 alone stands for success; the byte
                // count SendTo returns is not passed on.
                sock.SendTo(msg, 0, msgSize, SocketFlags.None, dst);
                return 0;
            }
            catch (SocketException e)
            {
                return (int)e.SocketErrorCode;
            }
        }
    }
}
