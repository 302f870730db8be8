/*
 * Abstract base exposing a topology's host descriptor and its peer descriptors.
 */
using Carbon.Core;

namespace Carbon.Network
{
	public abstract class TopologyManagerBase
	{
		public abstract IPeerDescriptor Host { get; }
		public abstract IPeerDescriptor[] Peers { get; }
	}
}
