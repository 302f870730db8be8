/*
 * Lifecycle states of a UDP connection, from Inactive through Opening, Open and Stalled to Closed,
 * plus a delegate reporting status changes.
 */
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Timers;

using Carbon.Core;
using Carbon.Core.Events;
using Carbon.Core.Logging;
using Carbon.Core.IO.Streams;

namespace Carbon.Network
{
	internal delegate void UDPConnectionStatusChangedDelegate(UDPConnection connection, UDPConnectionStatus status);

	internal enum UDPConnectionStatus
	{
		Inactive,

		Opening,
		Open,
		Stalled,

		Closed,
	}
}
