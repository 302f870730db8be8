// TEMPORARY: placeholder members until the connections work lands; replaced, not kept.
using System;
namespace Carbon.Network
{
    public sealed partial class CarbonConnectionStore
    {
        protected override void OnBindSuite(IProtocolSuiteAspectHooks hooks, INetworkStatusNotifier notifier) => throw new NotImplementedException();
        protected override void OnRegisterDatagramBuilders() => throw new NotImplementedException();
        public double ConnectionTimeoutS => throw new NotImplementedException();
        public double HeartbeatPeriodMS => throw new NotImplementedException();
        public int NumHeartbeatsForStall => throw new NotImplementedException();
        public int NumStallPeriodsForTimeout => throw new NotImplementedException();
        public IConnection OpenConnection(uint endpointID, long cookie, IPeerDescriptor remoteIdentity, IPeerDescriptor localIdentity) => throw new NotImplementedException();
        public void CloseConnection(IConnection connection) => throw new NotImplementedException();
        public void SetConnectionTimeoutValues(double connectionTimeoutS, double heartbeatPeriodMS, int numHeartbeatsForStall, int numStallsForTimeout) => throw new NotImplementedException();
    }
    internal sealed partial class UDPConnection
    {
        public uint EndpointID => throw new NotImplementedException();
        public IPeerDescriptor RemoteIdentity => throw new NotImplementedException();
        public bool Connected => throw new NotImplementedException();
        public double AverageLatencySeconds => throw new NotImplementedException();
        public double AverageLossProbability => throw new NotImplementedException();
        public bool Send(Datagram msg) => throw new NotImplementedException();
        public bool Equals(IConnection other) => throw new NotImplementedException();
    }
}
