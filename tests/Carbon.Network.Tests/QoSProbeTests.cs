/*
 * Tests the QoS probe manager in two ways. QoSProbeTests starts real NetworkManagers on fixed
 * loopback ports. It checks that a probe between two peers completes once with small round-trip,
 * jitter and loss figures, and that a probe towards a port nobody answers completes once after its
 * expiry with a zero round trip. QoSProbeRuleTests binds a QoSProbeManager to TestSuite, which
 * records every outgoing datagram, accepts injected received ones and leaves updates to the test,
 * to check loss accounting and the concurrency limit.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Xunit;
using static Carbon.Network.Tests.Peers;

namespace Carbon.Network.Tests
{
    public class QoSProbeTests
    {
        /// <summary>
        /// Same setup for every peer: loopback only, room for four peers, and the network started
        /// before returning.
        /// </summary>
        private static NetworkManager StartPeer(ushort port)
        {
            var manager = new NetworkManager();
            manager.InitializeCarbonSuite(new NetworkManager.CarbonSuiteSettings { GamePort = port, MaxPeers = 4, LocalPlayOnly = true });
            manager.StartNetwork();
            return manager;
        }

        /// <summary>
        /// Registers the endpoint for another local port and returns it as the key the probe calls
        /// use; the store's endpoint ID is discarded.
        /// </summary>
        private static IEndpoint RegisterPeer(NetworkManager manager, ushort peerPort)
        {
            IProtocolSuite suite = manager.GetProtocolSuite(manager.CarbonSuite);
            CarbonEndpoint peer = suite.CreateEndpoint<string, CarbonEndpoint>($"ipv4://127.0.0.1:{peerPort}");
            Assert.True(suite.EndpointStore.RegisterPeer(peer, out _));
            return peer;
        }

        [Fact]
        public void ProbeBetweenTwoPeersMeasuresTheLink()
        {
            NetworkManager a = StartPeer(22001), b = StartPeer(22002);
            try
            {
                IEndpoint bAtA = RegisterPeer(a, 22002), aAtB = RegisterPeer(b, 22001);
                IQoSProbeManager qosA = a.GetProtocolSuite(a.CarbonSuite).QoS;
                int completions = 0;
                // A probe request is accepted by a peer that probes back.
                qosA.RequestProbe(bAtA, QoSProbeRequestDescriptor.LinkQualityTests, endpoint => { Assert.Same(bAtA, endpoint); completions++; });
                // B also asks to probe A, with a callback that does nothing; only the completions
                // of A's probe are counted.
                b.GetProtocolSuite(b.CarbonSuite).QoS.RequestProbe(aAtB, QoSProbeRequestDescriptor.LinkQualityTests, endpoint => { });

                Pump(() => completions > 0, 15000, a, b);
                // Keeps both peers pumping a little longer, so a second completion of A's probe
                // would show in the count below.
                Pump(() => false, 200, a, b);

                Assert.Equal(1, completions);
                qosA.RetrieveProbeResults(bAtA, out QosProbeResults results);
                // A lower bound above zero shows that a round trip was measured, unlike the
                // unanswered case, where it stays zero.
                Assert.InRange(results.rttSeconds, 1e-6, 0.5);
                Assert.InRange(results.jitterSeconds, 0.0, 0.5);
                Assert.InRange(results.lossProportion, 0.0, 0.05);
            }
            finally
            {
                a.StopNetwork();
                b.StopNetwork();
            }
        }

        [Fact]
        public void ProbeTowardsAPeerThatNeverAnswersEndsAtItsExpiry()
        {
            NetworkManager a = StartPeer(22011);
            try
            {
                // No peer is started on port 22012, so nothing answers the probe.
                IEndpoint silent = RegisterPeer(a, 22012);
                IQoSProbeManager qos = a.GetProtocolSuite(a.CarbonSuite).QoS;
                int completions = 0;
                var clock = Stopwatch.StartNew();
                qos.RequestProbe(silent, QoSProbeRequestDescriptor.LinkQualityTests, endpoint => completions++);

                Pump(() => completions > 0, 6000, a);

                Assert.Equal(1, completions);
                // The callback must fire once, no sooner than about 2.4 seconds after the request
                // and within the pump's limit.
                Assert.InRange(clock.ElapsedMilliseconds, 2400, 6000);
                qos.RetrieveProbeResults(silent, out QosProbeResults results);
                Assert.Equal(0.0, results.rttSeconds);
            }
            finally
            {
                a.StopNetwork();
            }
        }
    }
}

namespace Carbon.Network.Tests
{
    using System.Collections.Generic;
    using Xunit;

    /// <summary>
    /// The probe manager's rules, driven through a suite whose transport the test plays.
    /// </summary>
    public class QoSProbeRuleTests
    {
        /// <summary>
        /// Acts as suite, aspect hooks and transport at once. SendTo records each datagram and
        /// reports success, Receive raises OnDatagramReceived as if the datagram came from the
        /// network, and Update raises OnUpdateSuite directly, so the test sets the pace of every
        /// step.
        /// </summary>
        private sealed class TestSuite : IProtocolSuite, IProtocolSuiteAspectHooks, ITransportManager
        {
            public readonly List<KeyValuePair<IEndpoint, Datagram>> Sent = new List<KeyValuePair<IEndpoint, Datagram>>();

            public DatagramFactory Factory { get; set; }
            public ITransportManager Transport => this;
            public IQoSProbeManager QoS => null;
            public IEndpointStore EndpointStore => null;
            public IConnectionStore ConnectionStore => null;

            public event ProtocolSuiteStartDelegate OnStartSuite;
            public event ProtocolSuiteStopDelegate OnStopSuite;
            public event ProtocolSuiteUpdateDelegate OnUpdateSuite;
            public event ProtocolSuitePreUpdateDelegate OnPreUpdate;
            public event ProtocolSuitePostUpdateDelegate OnPostUpdate;
            public event LocalPeerDescriptorUpdateDelegate OnLocalPeerDescriptorUpdated;
            public event DatagramReceivedDelegate OnDatagramReceived;

            public void Update() => OnUpdateSuite();
            public void Receive(IEndpoint from, Datagram datagram) => OnDatagramReceived(from, datagram);
            public bool SendTo(IEndpoint endpoint, Datagram datagram) { Sent.Add(new KeyValuePair<IEndpoint, Datagram>(endpoint, datagram)); return true; }

            public void BindSuite(uint endpointStoreId, uint endpointStoreMask) { }
            public void AddEndpointBuilder<BasisType, ConcreteType, BaseType>(Func<BasisType, BaseType> builderFn) where ConcreteType : BaseType where BaseType : class, IEndpoint { }
            public EndpointType CreateEndpoint<BasisType, EndpointType>(BasisType basis) where EndpointType : class, IEndpoint => null;
            public void Start() { }
            public void Stop() { }
            public IDisposable BeginProfilingScope(string scopeName) => null;
            public void AttachProfilingHooks(Action<string> onScopeEnter, Action<string> onScopeLeave) { }
            public void DetachProfilingHooks() { }
            public void AddRef(IEndpoint endpoint) { }
            public void DelRef(IEndpoint endpoint) { }
            public void Flush(IEndpoint endpoint) { }
            public void FlushAll() { }
            public void QueryStatus(IEndpoint endpoint, out bool isKnown, out int mtu, out int nSentDgrams, out int nReceivedDgrams) { isKnown = false; mtu = nSentDgrams = nReceivedDgrams = 0; }
        }

        private static (TestSuite, QoSProbeManager) Bind(int maxConcurrentProbes)
        {
            // The factory is initialized before binding, and the same object is passed as both
            // suite and hooks; the third binding argument is null.
            var suite = new TestSuite { Factory = new DatagramFactory() };
            suite.Factory.Initialize();
            var qos = new QoSProbeManager(new QoSProbeManager.Settings { MaxConcurrentProbes = maxConcurrentProbes });
            qos.BindSuite(suite, suite, null);
            return (suite, qos);
        }

        [Fact]
        public void UnansweredEchoesCountAsLossAndStayOutOfTheRoundTrip()
        {
            var (suite, qos) = Bind(1);
            IEndpoint peer = IPv4EndpointFactory.Create("ipv4://127.0.0.1:22021");
            bool complete = false;
            qos.RequestProbe(peer, QoSProbeRequestDescriptor.LinkQualityTests, endpoint => complete = true);
            // The first update sends only the probe request; echoes start after the accepting
            // acknowledgement arrives.
            suite.Update();
            Assert.IsType<QoSProbeRequest>(Assert.Single(suite.Sent).Value);
            suite.Receive(peer, new QoSProbeRequestAck { mRequestAccepted = true });

            // Every fourth echo goes unanswered; the others come back at once.
            int echoes = 0, dropped = 0;
            var clock = Stopwatch.StartNew();
            while (!complete && clock.ElapsedMilliseconds < 15000)
            {
                // Sent is cleared on each pass so that only this update's datagrams are examined.
                suite.Sent.Clear();
                suite.Update();
                foreach (var sent in suite.Sent)
                {
                    // echoes is tested before it grows, so echoes 0, 1 and 2 are answered and 3 is
                    // dropped, then 7, 11 and so on; 40 echoes give 10 dropped and an expected
                    // loss of 0.25. Each answer copies the echo's series and action IDs.
                    if (sent.Value is QoSEcho echo && echoes++ % 4 != 3)
                        suite.Receive(peer, new QoSEchoResponse { mTestSeriesID = echo.mTestSeriesID, mTestActionID = echo.mTestActionID });
                    else if (sent.Value is QoSEcho)
                        dropped++;
                }
                // A short sleep lets clock time pass between updates; the loop gives up after 15
                // seconds.
                System.Threading.Thread.Sleep(1);
            }

            Assert.True(complete);
            qos.RetrieveProbeResults(peer, out QosProbeResults results);
            // Loss must match the dropped share to three decimal places, while the round trip,
            // measured only from immediate answers, stays within 0.1 seconds.
            Assert.Equal((double)dropped / echoes, results.lossProportion, 3);
            Assert.InRange(results.rttSeconds, 0.0, 0.1);
        }

        [Fact]
        public void ProbesBeyondTheConcurrencyLimitWait()
        {
            var (suite, qos) = Bind(1);
            IEndpoint first = IPv4EndpointFactory.Create("ipv4://127.0.0.1:22031"), second = IPv4EndpointFactory.Create("ipv4://127.0.0.1:22032");
            qos.RequestProbe(first, QoSProbeRequestDescriptor.LinkQualityTests, endpoint => { });
            qos.RequestProbe(second, QoSProbeRequestDescriptor.LinkQualityTests, endpoint => { });

            suite.Update();
            suite.Update();

            // With a limit of one, two updates send only the first endpoint's request. Sent isn't
            // cleared between them, so Single covers both updates.
            Assert.Same(first, Assert.Single(suite.Sent).Key);
        }
    }
}
